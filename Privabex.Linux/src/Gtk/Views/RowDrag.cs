using System;
using Gdk;
using Gtk;
using Privabex.App.Services;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// Gestures shared by the list rows: a <see cref="DragSource"/> carrying a
/// task's id so any row can be dropped onto any section, plus the helpers
/// that keep a drag from doubling as a tap.
/// </summary>
internal static class RowDrag
{
    /// <summary>A plain string drag source carrying the id string.</summary>
    public static DragSource Source(Func<string> id)
    {
        var source = DragSource.New();
        source.SetActions(DragAction.Move);
        source.OnPrepare += (_, _) =>
            ContentProvider.NewForValue(new GObject.Value(id()));
        // Once a drag really begins the press can no longer read as a tap;
        // the end signal lifts that again.
        source.OnDragBegin += (_, _) => DragActivationGate.Shared.DragBegan();
        // DragEnded lifts the veto on every drag end, whether the drop was accepted or cancelled.
        source.OnDragEnd += (_, _) => DragActivationGate.Shared.DragEnded();
        return source;
    }

    /// <summary>
    /// True when a tap may legitimately open the row's editor.
    /// </summary>
    public static bool MayOpen => DragActivationGate.Shared.AllowsActivation;

    /// <summary>
    /// Arm a fresh drag attempt: the row's button press clears any veto
    /// left from an earlier drag before the new attempt can go anywhere.
    /// </summary>
    public static void Pressed() => DragActivationGate.Shared.PointerPressed();

}
