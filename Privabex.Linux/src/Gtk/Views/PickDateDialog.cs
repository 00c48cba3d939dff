/*
 * Shows a modal calendar window whose labels and day buttons are all redrawn from a PickDateModel
 * whenever that model raises PropertyChanged. Clicks only call model methods such as Select,
 * ShowNextMonth or GoToToday. The model then notifies, and the local refresh function rebuilds the
 * view. The caller learns the outcome only through onSet, which receives model.Selected, or
 * through onRemove; each is followed by closing the window. Cancel and Escape close the window
 * without calling either.
 */
using System.Globalization;
using BravelyAccountGtk;
using Gtk;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

/// <summary>
/// The "Pick a Date" calendar dialog: a month grid driven by
/// <see cref="PickDateModel"/>. Set Date / Remove Date report through the
/// callbacks; Escape / Cancel set nothing.
/// </summary>
internal static class PickDateDialog
{
    public static void Show(Widget owner, DateTime? currentlyDue, Action<DateTime> onSet, Action onRemove)
    {
        // All view state lives in this model, built from the caller's current due date, and every
        // widget below reads from it inside refresh.
        var model = new PickDateModel(currentlyDue);
        var dialog = ViewsDialog.Window(owner, "Pick a Date", 380);

        var body = ViewsDialog.Body();
        body.Append(ViewsDialog.Heading("Pick a Date"));
        var selectedTitle = ViewsDialog.Text("SELECTED", muted: true);
        body.Append(selectedTitle);
        var selection = ViewsDialog.Text("");
        body.Append(selection);

        var monthButtons = GtkUi.Box(Orientation.Horizontal, 8);
        var back = ViewsDialog.Button("Back to today", "td-ghost", model.GoToToday);
        // Its label starts empty; refresh sets it to the model's CurrentlyDueLabel with a
        // return-arrow prefix and shows it only when ShowsCurrentlyDue is true.
        var current = ViewsDialog.Button("", "td-ghost", model.GoToCurrentlyDue);
        monthButtons.Append(back);
        monthButtons.Append(current);
        body.Append(monthButtons);

        var navigation = GtkUi.Box(Orientation.Horizontal, 6);
        navigation.Append(ViewsDialog.Button("‹", "td-flat", model.ShowPreviousMonth));
        var monthTitle = Button.NewWithLabel("");
        monthTitle.AddCssClass("td-flat");
        monthTitle.Hexpand = true;
        monthTitle.OnClicked += (_, _) => model.GoToToday();  // jump back to this month
        navigation.Append(monthTitle);
        navigation.Append(ViewsDialog.Button("›", "td-flat", model.ShowNextMonth));
        navigation.Append(ViewsDialog.Button("Today", "td-ghost", model.GoToToday));
        body.Append(navigation);

        var grid = Grid.New();
        grid.ColumnSpacing = 2;
        grid.RowSpacing = 2;
        grid.ColumnHomogeneous = true;
        body.Append(grid);

        // This is checked once, when the window is built, so Remove Date is offered only if a date
        // was already due; refresh never adds or removes this button.
        if (model.CurrentlyDue is not null)
        {
            var remove = ViewsDialog.Button("Remove Date", "td-flat", () => { onRemove(); dialog.Close(); });
            remove.AddCssClass("td-danger");
            remove.Halign = Align.Start;
            body.Append(remove);
        }

        var keyboard = GtkUi.Box(Orientation.Horizontal, 8);
        var hint = ViewsDialog.Text("D saves this date", muted: true);
        hint.Hexpand = true;
        keyboard.Append(hint);
        keyboard.Append(ViewsDialog.Button("Cancel", "td-flat", () => dialog.Close()));
        // Set Date passes whatever the model has selected at click time and then closes the
        // window; it is also made the window's default widget below.
        var set = ViewsDialog.Button("Set Date", "td-cta", () => { onSet(model.Selected); dialog.Close(); });
        keyboard.Append(set);
        body.Append(keyboard);

        var keys = global::Gtk.EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Plain D, Shift+D (KEY_D) and Return save the selection, while any Control, Alt or
            // Super modifier lets the key pass on, so a shortcut such as Ctrl+D is not taken here.
            // Returning true consumes the key.
            if ((e.State & (Gdk.ModifierType.ControlMask | Gdk.ModifierType.AltMask | Gdk.ModifierType.SuperMask)) == 0 &&
                (e.Keyval is Gdk.Constants.KEY_d or Gdk.Constants.KEY_D or Gdk.Constants.KEY_Return))
            {
                onSet(model.Selected);
                dialog.Close();
                return true;
            }
            return false;
        };
        dialog.AddController(keys);

        void refresh()
        {
            selection.SetText(model.SelectionLabel);
            back.Visible = model.ShowsBackToToday;
            current.SetLabel("↶ " + model.CurrentlyDueLabel);
            current.Visible = model.ShowsCurrentlyDue;
            monthTitle.SetLabel(model.MonthTitle);

            // Every child is removed before anything is re-added, because refresh runs on each
            // model change and would otherwise attach new buttons on top of the old ones.
            for (; grid.GetFirstChild() is { } child;)
                grid.Remove(child);
            for (var column = 0; column < 7; column++)
            {
                var weekday = Label.New(model.WeekdayHeaders[column]);
                weekday.AddCssClass("td-muted");
                grid.Attach(weekday, column, 0, 1, 1);
            }
            var cells = model.Cells;
            // Cells fill the grid row by row below the weekday row: cell i goes to column i % 7
            // and row 1 + i / 7, so cell 9 lands at column 2, row 2.
            for (var i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                var day = cell.Date;
                var button = global::Gtk.Button.NewWithLabel(day.Day.ToString(CultureInfo.CurrentCulture));
                button.AddCssClass("td-flat");
                button.AddCssClass("td-daycell");
                if (model.IsToday(day))
                    button.AddCssClass("td-daycell-today");
                if (model.IsSelected(day))
                    button.AddCssClass("td-daycell-selected");
                if (!cell.InMonth)
                    button.AddCssClass("td-daycell-dim");
                button.TooltipText = day.ToString("D", CultureInfo.CurrentCulture);
                // Because day is a fresh local in each iteration, each button selects its own
                // date; the resulting model change runs refresh, which replaces this very button.
                button.OnClicked += (_, _) => model.Select(day);
                grid.Attach(button, i % 7, 1 + i / 7, 1, 1);
            }
        }
        // The handler is subscribed before the first explicit call, so later changes redraw the
        // view; the call itself fills the labels and grid before the window is presented.
        model.PropertyChanged += (_, _) => refresh();
        refresh();

        dialog.SetChild(body);
        dialog.SetDefaultWidget(set);
        dialog.Present();
    }
}
