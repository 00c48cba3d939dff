namespace Privabex.App.Services;

using System;
using System.Collections.Generic;

/// <summary>
/// A pure screen rectangle — in whatever coordinate space the caller and the saved values
/// share; nothing here interprets units.
/// </summary>
public readonly record struct ScreenRect(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;
    /// <summary>
    /// A negative width or height counts as zero area.
    /// </summary>
    public double Area => Math.Max(0, Width) * Math.Max(0, Height);

    /// <summary>The intersection's area — 0 when the rectangles merely touch or miss entirely.</summary>
    public double OverlapArea(ScreenRect other)
    {
        // Example: a window spanning 0..1000 and a work area spanning 800..1920 overlap by a width
        // of 200.
        var w = Math.Min(Right, other.Right) - Math.Max(Left, other.Left);
        var h = Math.Min(Bottom, other.Bottom) - Math.Max(Top, other.Top);
        // Both extents must be positive. A single non-positive extent makes the area zero, however
        // large the other one is.
        return w <= 0 || h <= 0 ? 0 : w * h;
    }
}

/// <summary>
/// The last known window state, shaped for platform-agnostic comparisons: bounds plus the
/// maximized flag. The Avalonia adapter copies these fields onto its window object — in
/// NORMAL bounds even while maximized (Avalonia reports <c>RestoreBounds</c> the same way,
/// which makes the handoff a plain copy of exactly these fields). <see langword="null"/>
/// until the first resize/move/maximize commit (composition root's store).
/// </summary>
public sealed record SavedWindow(double Left, double Top, double Width, double Height, bool Maximized);

/// <summary>
/// <see cref="WindowPlacement.Restore"/>'s answer — the normal-state bounds to open with, and
/// whether to open maximized (only when <see cref="UsedSaved"/>; the default placement is
/// always a normal window).
/// </summary>
public sealed record WindowPlacementResult(ScreenRect Bounds, bool Maximized, bool UsedSaved);

/// <summary>
/// The composition root's startup restore rule for the desktop window — pure, so the
/// monitor-day arithmetic is unit-testable without a screen. Every saved size clamps to the
/// window's enforced minimums (900×560) before any layout math sees it.
/// </summary>
public static class WindowPlacement
{
    public const double DefaultWidth = 1140d;
    public const double DefaultHeight = 740d;
    public const double MinWidth = 900d;
    public const double MinHeight = 560d;

    /// <summary>
    /// Validated restore. One unconditional clamp rule, then the physical-grabability floor
    /// (half the window's area must overlap the work areas):
    /// 
    /// 1. No saved data → centered default on the primary work area, normal.
    /// 2. Saved data that is unusable in itself (non-finite values, or non-positive
    ///    width/height — corrupt ceilings) → centered default on the primary
    ///    work area, carrying the saved maximized flag. The clamp is a size FLOOR, so a
    ///    stored 0×0 normal window would otherwise open as a 900×560 sliver in the
    ///    monitor's corner; a fully-ungrabbable rect cannot be restored by replaying it.
    /// 3. <see cref="MinWidth"/>/<see cref="MinHeight"/> win over every saved width and pose:
    ///    a window shrunk at higher DPI (200% → 900×560 effective) reopens at 900×560 at the
    ///    previous top-left, maximized still restored — the maximize surface never snaps it
    ///    back, so the clamp is visible, not transient.
    /// 4. Grabbable check against the whole work-area set: if LESS THAN HALF of the clamped
    ///    window overlaps the work areas combined, fall back to step 2's branch — centered
    ///    default on the first work area, saved maximized flag carried; else the clamped
    ///    window restores with its maximized flag.
    /// 
    /// <paramref name="workAreas"/> is the composition root's snapshot of every display's
    /// work area (the same ScreenRect shape the placement math consumes); empty = the surface
    /// reported no screens, so every saved window falls back to the default — a dead
    /// display's saved position never restores ungrabbable. Architectural bound: a window
    /// that overlaps every delivered work area yet is pointer-unreachable (cursor clamping,
    /// SDL desync) cannot be detected here; the work-area SET is the surface proxy.
    /// </summary>
    public static WindowPlacementResult Restore(
        SavedWindow saved,
        IReadOnlyList<ScreenRect> workAreas)
    {
        ArgumentNullException.ThrowIfNull(workAreas);
        // With no screens, a default-sized rect at the origin stands in for the primary, so the
        // fallback still has an area to centre on. The overlap sum stays 0 in that case, so saved
        // bounds are never used.
        var primary = workAreas.Count > 0 ? workAreas[0] : new ScreenRect(0, 0, DefaultWidth, DefaultHeight);

        if (saved is not null && IsUsable(saved))
        {
            // Only the size is clamped and the position is kept. A saved 800×500 window at (-100,
            // 50) becomes 900×560 at (-100, 50).
            var bounds = new ScreenRect(
                saved.Left,
                saved.Top,
                Math.Max(MinWidth, saved.Width),
                Math.Max(MinHeight, saved.Height));
            var overlap = 0d;
            // Overlaps are summed per work area. Work areas that overlap each other each
            // contribute their own share.
            foreach (var area in workAreas)
            {
                overlap += bounds.OverlapArea(area);
            }
            // This is the half-area test. A 1000×600 window needs at least 300,000 square units on
            // screen, so one hanging 60% off the right edge (240,000 on screen) falls back.
            if (bounds.Area > 0 && overlap >= bounds.Area / 2)
            {
                return new WindowPlacementResult(bounds, saved.Maximized, true);
            }
        }

        // Default placement is always a NORMAL window; the saved maximized flag (if any) rides along.
        return new WindowPlacementResult(DefaultOn(primary), saved?.Maximized ?? false, false);
    }

    /// <summary>
    /// The centered-default window on a work area: the enforced default size, clamped to the
    /// work area so a tiny display still gets a fully on-screen window.
    /// </summary>
    public static ScreenRect DefaultOn(ScreenRect workArea)
    {
        // The default size only shrinks to fit the work area. A 1024×700 work area gets a 1024×700
        // window at its own top-left.
        var width = Math.Min(DefaultWidth, workArea.Width);
        var height = Math.Min(DefaultHeight, workArea.Height);
        return new ScreenRect(
            workArea.Left + Math.Max(0, (workArea.Width - width) / 2),
            workArea.Top + Math.Max(0, (workArea.Height - height) / 2),
            width,
            height);
    }

    /// <summary>
    /// NaN and both infinities are rejected. A finite but huge value still passes.
    /// </summary>
    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// The clamp rule's grabbable floor on SAVED data itself: non-finite values, or
    /// non-positive width/height (corrupt ceilings) — the size clamp is a
    /// floor, so such a saved window would otherwise "restore" as a 900×560 sliver in the
    /// monitor's top-left corner. Position freedom stays unconstrained: negative left/top,
    /// multi-monitor, and work-area edges all remain legal.
    /// </summary>
    private static bool IsUsable(SavedWindow saved) =>
        IsFinite(saved.Left)
        && IsFinite(saved.Top)
        && IsFinite(saved.Width)
        && IsFinite(saved.Height)
        && saved.Width > 0
        && saved.Height > 0;
}
