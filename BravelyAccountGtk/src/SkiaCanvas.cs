using SkiaSharp;

namespace BravelyAccountGtk;

/// <summary>
/// A drawing area painted with Skia. Each frame is rendered into a Skia bitmap of the widget's
/// size and copied into a Cairo image surface, which GTK then paints.
/// </summary>
public class SkiaCanvas : Gtk.DrawingArea
{
    public SkiaCanvas() : base(GtkUi.NoArgs)
    {
        SetDrawFunc(Draw);
    }

    /// <summary>Paints one frame: the canvas, then the width and height in pixels.</summary>
    public Action<SKCanvas, int, int>? RenderFrame { get; set; }

    /// <summary>Asks GTK for a new frame; RenderFrame runs again on the next draw.</summary>
    public void QueueRender() => QueueDraw();

    private void Draw(Gtk.DrawingArea area, Cairo.Context cr, int width, int height)
    {
        if (RenderFrame is not { } render || width <= 0 || height <= 0) return;

        // Skia's Bgra8888 premultiplied is the byte layout of Cairo's Argb32 on little-endian
        // machines, so the rows copy over as they are.
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var bitmap = new SKBitmap(info);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            render(canvas, width, height);
            canvas.Flush();
        }

        using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, width, height);
        surface.Flush();
        int stride = surface.Stride;
        var target = surface.GetData();
        var source = bitmap.GetPixelSpan();
        // Cairo may pad its rows, so each row is copied on its own.
        for (int y = 0; y < height; y++)
            source.Slice(y * bitmap.RowBytes, width * 4).CopyTo(target.Slice(y * stride, width * 4));
        surface.MarkDirty();

        cr.SetSourceSurface(surface, 0, 0);
        cr.Paint();
    }
}
