using System.Globalization;
using System.Linq;

namespace Privabex.App.Utilities;

/// <summary>
/// The pure logic behind the keyboard shortcuts: the set of shortcuts, how a key chord resolves to one of them,
/// and which rows show on the help overlay.
/// </summary>
public static class KeyboardShortcuts
{
  /// <summary>
  /// Key names are compared ordinally, so an incoming chord must use exactly this spelling and
  /// case, for example "N" and not "n".
  /// </summary>
  public static class Keys
  {
    public const string N = "N";
    public const string F = "F";
    public const string D = "D";
    public const string E = "E";
    public const string Comma = ",";
    public const string Question = "?";
    public const string Escape = "Escape";
    public const string Up = "Up";
    public const string Down = "Down";
    public const string Enter = "Enter";
    public const string Space = "Space";
    public const string Delete = "Delete";
    public const string Menu = "Menu";
    public const string F10 = "F10";

    /// <summary>
    /// Invariant culture keeps the digit text the same under any locale, so it equals the key names
    /// the chords are compared against. Digit(4) gives "4".
    /// </summary>
    public static string Digit(int n) => n.ToString(CultureInfo.InvariantCulture);
  }

  public const string OverlayTitle = "Keyboard Shortcuts";

  // The overlay's Done button.
  public const string Done = "Done";
  // The overlay's group headings.
  public const string Navigation = "Navigation";
  public const string Tasks = "Tasks";
  public const string Editing = "Editing";

  /// <summary>The headings the overlay groups its rows under, in order.</summary>
  public static readonly IReadOnlyList<string> Groups = [Navigation, Tasks, Editing];

  /// <summary>Section names in their <see cref="ShortcutId.GoToSection"/> order: Today first, then the main sidebar navigation order.</summary>
  public static readonly IReadOnlyList<string> SectionNames = ["Today", "Tasks", "Projects", "Calendar", "Notes", "Templates", "Friends", "Stats", "History"];

  /// <summary>Every shortcut, in overlay order. View navigation is ctrl+digit; task actions need a selected row.</summary>
  public static readonly IReadOnlyList<ShortcutDefinition> All =
  [
    new ShortcutDefinition(ShortcutId.Search, Navigation, "Ctrl+F", "Search", new[] { new KeyChord(Keys.F, Ctrl: true) }),
    new ShortcutDefinition(ShortcutId.GoToSection, Navigation, $"Ctrl+{Keys.Digit(1)} … {Keys.Digit(9)}", string.Join(", ", SectionNames),
      Enumerable.Range(1, 9).Select(n => new KeyChord(Keys.Digit(n), Ctrl: true)).ToArray()),
    new ShortcutDefinition(ShortcutId.Settings, Navigation, "Ctrl+,", "Settings", new[] { new KeyChord(Keys.Comma, Ctrl: true) }),
    new ShortcutDefinition(ShortcutId.ShowShortcuts, Navigation, Keys.Question, $"Show {OverlayTitle}", new[] { new KeyChord(Keys.Question) }, NotWhileTyping: true),
    new ShortcutDefinition(ShortcutId.NewTask, Tasks, "Ctrl+N", "New task", new[] { new KeyChord(Keys.N, Ctrl: true) }),
    new ShortcutDefinition(ShortcutId.MoveSelection, Tasks, "↑ / ↓", "Move the selected task row", new[] { new KeyChord(Keys.Up), new KeyChord(Keys.Down) }, NeedsRow: true, NotWhileTyping: true),
    new ShortcutDefinition(ShortcutId.OpenSelected, Tasks, $"{Keys.Enter} or {Keys.E}", "Open the selected task in the editor", new[] { new KeyChord(Keys.Enter), new KeyChord(Keys.E) }, NeedsRow: true, NotWhileTyping: true),
    new ShortcutDefinition(ShortcutId.ToggleSelectedComplete, Tasks, Keys.Space, "Complete or uncomplete the selected task", new[] { new KeyChord(Keys.Space) }, NeedsRow: true, NotWhileTyping: true),
    new ShortcutDefinition(ShortcutId.DeleteSelected, Tasks, "Del", "Delete the selected task", new[] { new KeyChord(Keys.Delete) }, NeedsRow: true, NotWhileTyping: true),
    new ShortcutDefinition(ShortcutId.SaveDueDate, Editing, Keys.D, "Save the picked due date and close", new[] { new KeyChord(Keys.D) }, NotWhileTyping: true),
    new ShortcutDefinition(ShortcutId.Close, Editing, "Esc", "Close the open editor, sheet, menu, search or overlay", new[] { new KeyChord(Keys.Escape) }),
  ];

  /// <summary>The rows the help overlay lists under one of its headings.</summary>
  public static IReadOnlyList<ShortcutDefinition> OverlayRows(string group) => All.Where(s => s.Group == group).ToList();

  /// <summary>F10 (with Shift) and the context-menu key together open a task row's menu.</summary>
  public static bool IsRowMenuKey(KeyChord chord) => !chord.Ctrl && (chord.Key == Keys.Menu || (chord.Key == Keys.F10 && chord.Shift));

  /// <summary>
  /// The shortcut a key chord triggers in the current context, or null when nothing applies: no shortcut uses the chord,
  /// the matching shortcut is unavailable while focus is in a text field, or it needs a selected row that isn't there.
  /// </summary>
  public static ShortcutMatch? Resolve(KeyChord chord, ShortcutContext context)
  {
    // All is walked in its listed order, which is both the overlay order and the match precedence.
    foreach (var shortcut in All)
    {
      for (var i = 0; i < shortcut.Chords.Count; i++)
      {
        var keyChord = shortcut.Chords[i];
        // Shift is never compared, so Shift+E resolves like E and Shift+? like ?. Only the key
        // name, compared ordinally and case-sensitively, and Ctrl decide a match.
        if (!string.Equals(keyChord.Key, chord.Key, StringComparison.Ordinal) || keyChord.Ctrl != chord.Ctrl)
          continue;

        // The first chord that matches decides the outcome. Returning null here, rather than
        // continuing, means a later shortcut bound to the same chord is never tried, so the order
        // of All sets precedence.
        if (shortcut.NotWhileTyping && context.FocusInTextField)
          return null;

        // Checked after the typing rule, so while typing with no row selected, a row shortcut is
        // refused by the typing rule.
        if (shortcut.NeedsRow && !context.RowSelected)
          return null;

        return shortcut.Id switch
        {
          // 1-based position so the handler matches it against SectionNames
          ShortcutId.GoToSection => new ShortcutMatch(shortcut.Id, i + 1),
          // up is first in the chord list so this matches it as -1
          ShortcutId.MoveSelection => new ShortcutMatch(shortcut.Id, i == 0 ? -1 : 1),
          _ => new ShortcutMatch(shortcut.Id),
        };
      }
    }

    // Also reached for Shift+F10 and Menu, which IsRowMenuKey handles and no shortcut lists.
    return null;
  }
}

/// <summary>One key chord.</summary>
public readonly record struct KeyChord(string Key, bool Ctrl = false, bool Shift = false);

/// <summary>What makes a shortcut unavailable, taken from the current focus and selection.</summary>
public readonly record struct ShortcutContext(bool FocusInTextField, bool RowSelected);

/// <summary>A resolved shortcut; <paramref name="Argument"/> is the section position for <see cref="ShortcutId.GoToSection"/>, the move direction for <see cref="ShortcutId.MoveSelection"/>.</summary>
public readonly record struct ShortcutMatch(ShortcutId Id, int Argument = 0);

/// <summary>
/// The order of Chords is significant. It gives GoToSection its position, so Ctrl+3 yields Argument
/// 3, and "Calendar" is SectionNames[2]. For MoveSelection the first chord means -1 and the second
/// +1.
/// </summary>
public sealed record ShortcutDefinition(ShortcutId Id, string Group, string KeysLabel, string Description, IReadOnlyList<KeyChord> Chords, bool NeedsRow = false, bool NotWhileTyping = false);
