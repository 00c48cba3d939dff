/*
 * Builds the two GTK CSS style sheets that colour the whole window from one resolved ShellPalette,
 * and installs them. Apply resolves the palette and records it in Current and the static Live. It
 * then switches the window scheme by whether the canvas is dark, regenerates both sheets as text
 * and loads them into two long-lived CssProvider objects. Those providers are registered with the
 * default display only once, and Applied is raised last. The shell sheet styles the app's own td-*
 * classes one priority step above the standard sheet, which restyles stock GTK widgets through
 * @define-color names. Static helpers turn palette hex values into CSS colour text and derive
 * accent inks that hold 4.5:1 against an accent wash over the canvas.
 */
using System.Text;
using BravelyAccount.Offer;
using BravelyAccountGtk;
using Gdk;
using Privabex.App.Models;
using GtkCss = Gtk.CssProvider;

namespace Privabex.Linux.Gtk;

/// <summary>
/// Re-derives the GTK CSS sheet whenever the theme or the light/dark/system mode changes, by
/// mapping <see cref="ShellPalette"/> tokens onto the .td-* class names the pages already use.
/// </summary>
internal sealed class PrivabexTheme
{
    /// <summary>
    /// Holds the shell sheet, the td-* rules from BuildShellCss. It is created once with the
    /// instance and reloaded in place on each Apply, so the display keeps the same provider object
    /// and only its contents change.
    /// </summary>
    private readonly GtkCss _provider = GtkCss.New();
    /// <summary>
    /// Holds the standard-widget sheet from BuildStandardWidgetCss. It is reused across Apply calls
    /// the same way as _provider.
    /// </summary>
    private readonly GtkCss _standardProvider = GtkCss.New();
    /// <summary>
    /// Set only after both providers have been registered with a display, so repeated Apply calls
    /// do not add the same providers again. It stays false when no default display exists, and the
    /// next Apply then retries the registration.
    /// </summary>
    private bool _added;
    /// <summary>
    /// One step above the application priority. Where the shell sheet and the standard sheet style
    /// the same node and property, the shell sheet's value takes precedence. The clearing rules for
    /// scrolledwindow, viewport, scrollbar and destructive-action in BuildShellCss depend on this.
    /// </summary>
    private static readonly uint ShellPriority =
        global::Gtk.Constants.STYLE_PROVIDER_PRIORITY_APPLICATION + 1;
    /// <summary>
    /// The standard sheet sits at the plain application priority, one step below ShellPriority, so
    /// the shell sheet's matching declarations win over it.
    /// </summary>
    private static readonly uint StandardPriority =
        global::Gtk.Constants.STYLE_PROVIDER_PRIORITY_APPLICATION;

    /// <summary>
    /// Palette of this instance. It is resolved from fixed ids at construction, so it is usable
    /// before the first Apply, and it is replaced on every Apply whose Resolve succeeds.
    /// </summary>
    public ShellPalette Current { get; private set; } =
        CosmosThemes.Resolve("stellar", "light");

    /// <summary>
    /// Panes subscribe and repaint on this event rather than holding a stale palette. Raised AFTER
    /// <see cref="GtkUi.ApplyWindowScheme"/>, so a repaint that reads colours it must contrast against
    /// already sees the new scheme.
    /// </summary>
    public static event Action? Applied;

    /// <summary>
    /// Can be called any number of times, and each call rebuilds both sheets from scratch for the
    /// given theme id and mode. The order matters: the palette is recorded, the window scheme is
    /// switched, the sheets are loaded and registered, and Applied is raised last. Subscribers
    /// therefore read the new colours and the new scheme together.
    /// </summary>
    public void Apply(string themeId, string mode)
    {
        // Every failure in the chain ends in the empty catch below, including one thrown by an
        // Applied subscriber, so Apply never throws to its caller.
        try
        {
            // If Resolve throws, nothing changes: Current, Live, the window scheme and both sheets
            // keep their previous values, and Applied is not raised.
            ShellPalette p = CosmosThemes.Resolve(themeId, mode);
            // Current and Live are assigned before any GTK call. If a later step throws, they
            // already hold the new palette while the window scheme or the sheets may still show
            // the old one, and Applied is not raised.
            Current = p;
            // Live is static, so it reflects the most recent successful Resolve from any instance,
            // not only from this one.
            Live = p;
            // The dark or light window scheme is picked from the canvas colour alone, not from the
            // mode string, so any mode that resolves to a dark canvas gets the dark scheme.
            BravelyAccountGtk.GtkUi.ApplyWindowScheme(GtkUi.IsDarkColor(p.Canvas));
            string shell = BuildShellCss(p);
            // LoadFromData takes a length in bytes, so the UTF-8 encoded size is passed instead of
            // shell.Length. The sheet text carries non-ASCII characters in its CSS comments (em
            // dashes and a ≥ sign), so its character count is smaller than its encoded size.
            _provider.LoadFromData(shell, Encoding.UTF8.GetByteCount(shell));
            // Built from the same palette p as the shell sheet, so both sheets change together
            // within one call.
            string standard = BuildStandardWidgetCss(p);
            // The standard sheet's text also holds an em dash inside a CSS comment, so it is
            // measured in UTF-8 bytes in the same way.
            _standardProvider.LoadFromData(standard, Encoding.UTF8.GetByteCount(standard));
            // Registration happens once per instance. Later calls only reload the contents of the
            // already attached providers, and that is enough for the new colours to take effect.
            if (!_added)
            {
                // Display.GetDefault can return null when GTK has no open display. In that case
                // the sheets are loaded but not attached, and _added stays false.
                Display? display = Display.GetDefault();
                if (display != null)
                {
                    // Each provider carries its own priority, so the shell sheet overrides the
                    // standard sheet no matter which of these two calls runs first.
                    global::Gtk.StyleContext.AddProviderForDisplay(display, _provider, ShellPriority);
                    global::Gtk.StyleContext.AddProviderForDisplay(display, _standardProvider, StandardPriority);
                    // Set only inside the display check, so the two providers are either
                    // registered together or not at all.
                    _added = true;
                }
            }

            // Raised last, after the new scheme and sheets are in place. The event is static, so
            // subscribers hear applies from every instance; with no subscribers, the
            // null-conditional call does nothing.
            Applied?.Invoke();
        }
        catch
        {
            // A broken accent table must not crash the window.
        }
    }

    public static string BuildShellCss(ShellPalette p)
    {
        // Every token here goes through Css, so a hex value with an alpha channel becomes
        // rgba(...) text and an opaque one becomes rgb(...).
        string canvas = Css(p.Canvas);
        // The shell sheet's surface is the palette's Surface token, while the standard sheet binds
        // @surface to Elevated. The two sheets' surface colours can therefore differ, which is why
        // the shell sheet clears the standard fill from scrollers.
        string surface = Css(p.Surface);
        string sidebar = Css(p.Sidebar);
        string sidebarText = Css(p.SidebarText);
        string sidebarMuted = Css(p.SidebarMuted);
        // SidebarSelected serves both the selected sidebar row and the accent pill background.
        string sidebarSelected = Css(p.SidebarSelected);
        string text = Css(p.Text);
        string muted = Css(p.Muted);
        string border = Css(p.Border);
        string accent = Css(p.Accent);
        string accentHover = Css(p.AccentHover);
        string onAccent = Css(p.OnAccent);
        string danger = Css(p.Danger);
        // SidebarHover is used here only as the background of the tab-bar tray.
        string sidebarHover = Css(p.SidebarHover);
        // Hyperlink foreground: accent INK, not the raw accent fill.
        string linkInk = Css(AccentInkOn(p.Accent, p.Canvas, 0.0));
        // The four link inks differ only in the wash. Each is the accent adjusted to 4.5:1 against
        // the canvas mixed with that fraction of accent. Wash 0.0 means the bare canvas and serves
        // dates, the tab focus ring and the active tool button; SwitchActiveFill, 0.18, serves the
        // checked segment title.
        string linkInkActive = Css(AccentInkOn(p.Accent, p.Canvas, PrivabexTheme.SwitchActiveFill));
        // A wash of 0.38, used as the ink of the segment count badge.
        string linkInkMuted = Css(AccentInkOn(p.Accent, p.Canvas, 0.38));
        // A wash of 0.13, the same fraction as the add-row hover tint, used for the add-row
        // primary label and the filled plus circle.
        string linkInkWash = Css(AccentInkOn(p.Accent, p.Canvas, 0.13));
        // Both literals are interpolated, so the closing blocks after the + can still use accent,
        // accentHover and onAccent. The fixed rgb values in the destructive-action block are not
        // palette tokens, so that button keeps the same red in every theme and mode.
        return $@"
        window, .bravely-root, .td-root {{ background-color: {canvas}; color: {text}; }}
        .td-surface {{ background-color: {surface}; }}

        /* The 24-Hour Trial banner: one strip across the top of the main page,
           above the sidebar split, where the Mac draws its chip. The pill inside it takes
           the chip's own derived ink, so the shell paints that part beside the chip. */
        .td-trial-banner {{ background-color: {canvas}; border-bottom: 1px solid {border}; }}

        /* Sidebar: ONE surface for the whole column. The class sits on
           both the scroller and the box inside it; the viewport GTK4 inserts
           between them must be cleared too, or the standard sheet's
           `scrolledwindow, viewport {{ background-color: @surface }}` paints a
           ring around the box and the column reads as a bordered box-in-a-box. */
        .td-sidebar {{ background-color: {sidebar}; border: none; box-shadow: none; }}
        scrolledwindow.td-sidebar > viewport {{
            background-color: transparent; background-image: none; border: none;
        }}
        /* The scrollbar node and its trough also default to @surface, which used
           to hide inside the ring. With the column painted edge to edge that
           trough shows as a near-white stripe down the sidebar in light mode
           whenever the row list is scrolled, so clear it here too. The slider
           itself keeps its colour and stays grabbable. */
        scrolledwindow.td-sidebar scrollbar,
        scrolledwindow.td-sidebar scrollbar > range > trough {{
            background-color: transparent; background-image: none; border: none;
        }}
        /* The slider defaults to @border, which is tuned for the CONTENT area.
           Since the light-mode sidebar became grey that thumb measured
           1.25-1.36:1 against it and effectively vanished. Deriving it from the
           sidebar's own ink tracks the mode: dark ink on the light sidebar,
           white on the dark ones. */
        scrolledwindow.td-sidebar scrollbar > range > trough > slider {{
            background-color: alpha(currentColor, 0.32); border-color: transparent;
        }}
        scrolledwindow.td-sidebar scrollbar > range > trough > slider:hover {{
            background-color: alpha(currentColor, 0.48); border-color: transparent;
        }}
        .td-sidebar label {{ color: {sidebarText}; }}
        .td-brand {{ color: {sidebarText}; font-size: 16px; font-weight: 800; }}
        button.td-sidebar-row {{
            background: none; background-color: transparent; border: none;
            box-shadow: none; padding: 8px 12px; border-radius: 8px; min-height: 0;
        }}
        button.td-sidebar-row:hover {{ background-color: alpha(currentColor, 0.10); }}
        button.td-sidebar-row.td-selected {{ background-color: {sidebarSelected}; }}
        button.td-sidebar-row label {{ color: {sidebarText}; }}

        /* Content panes sit DIRECTLY on the canvas. Every
           pane wraps its list in a bare ScrolledWindow, and the standard sheet
           paints `scrolledwindow, viewport {{ background-color: @surface }}` —
           an OPAQUE Elevated fill, not the alpha Surface. Inset by the content
           box's 18/16px margins that fill read as a second bordered block on
           EVERY screen — the same outline box on the main section of every
           screen — which no other platform draws. Clearing it here rather than
           on ~20 individual scrollers keeps the canonical standard sheet
           drop-in equal across the Linux clients and cannot miss a pane. The
           scrollbar trough and the h/v junction default to the same token and
           would otherwise stripe the edge once the fill behind them is gone —
           the slider itself keeps its colour and stays grabbable. Anything that
           genuinely wants a raised surface still opts in via .td-card /
           .td-surface, which are class selectors and outrank these. */
        scrolledwindow, scrolledwindow > viewport {{
            background-color: transparent; background-image: none;
        }}
        scrolledwindow > scrollbar,
        scrolledwindow > scrollbar > range > trough,
        scrolledwindow > junction {{
            background-color: transparent; background-image: none; border: none;
        }}

        /* Typography */
        .td-h1 {{ font-size: 23px; font-weight: 800; color: {text}; }}
        .td-h2 {{ font-size: 16px; font-weight: 700; color: {text}; }}
        .td-h3 {{ font-size: 13px; font-weight: 700; color: {text}; }}
        .td-stat-number {{ font-size: 34px; font-weight: 800; color: {text}; }}
        .td-muted {{ color: {muted}; }}
        label.td-muted > link:link, label.td-muted > link:visited, label.td-muted > link:hover {{ color: {muted}; }}
        /* Completed task title: muted + struck through, matching the other heads. */
        .td-struck {{ color: {muted}; text-decoration-line: line-through; }}
        .td-accent {{ color: {accent}; }}
        .td-section {{ font-size: 10px; font-weight: 800; color: {muted}; }}
        .td-danger {{ color: {danger}; font-weight: 700; }}

        /* Cards / rows */
        .td-card {{
            background-color: {surface};
            border: 1px solid {border};
            border-radius: 10px;
        }}
        .td-card.td-selected {{ border-color: {accent}; outline: 1px solid {accent}; }}
        /* The task row that has the keyboard shows it (an accent ring). */
        .td-card.td-row:focus-within {{ border-color: {accent}; outline: 2px solid {accent}; }}
        .td-kanban-col {{ background-color: {surface}; border: 1px solid {border}; border-radius: 10px; }}
        .td-drop-hover {{ border-color: {accent}; outline: 2px solid {accent}; }}

        /* Pills */
        .td-pill {{
            background-color: {surface};
            color: {muted};
            border-radius: 999px;
            padding: 1px 9px;
            font-size: 11px;
            font-weight: 700;
        }}
        .td-pill.td-accent-pill {{ background-color: {sidebarSelected}; color: {accent}; }}
        /* Keycap chip. A plain .td-pill is background-color: {surface}, and the popover it
           sits in is also {surface}, so the chip reads as bare text and the D stops looking like a
           key. A border is what makes it a keycap; square-ish corners rather than the pill's
           999px, because a keyboard key is not a lozenge. */
        .td-pill.td-keycap {{ border: 1px solid {border}; border-radius: 4px; padding: 1px 6px; }}

        /* Calendar month grid. The pane hand-builds its 6x7 grid — the native
           Gtk.Calendar has no per-cell content API, so it could never carry the Mac's
           task dots (its one marker, MarkDay, takes the :selected state and would paint
           a solid accent tile indistinguishable from the selected day). Exactly ONE
           colour modifier lands on a day number at a time (selected > today >
           out-of-month), so none of these ever has to win a specificity tie. */
        button.td-cal-day {{
            background: none; background-color: transparent; border: none;
            box-shadow: none; padding: 3px 0; margin: 1px; min-height: 0;
            min-width: 0; border-radius: 8px;
        }}
        button.td-cal-day:hover {{ background-color: alpha(currentColor, 0.10); }}
        button.td-cal-day.td-selected {{ background-color: {accent}; }}
        button.td-cal-nav {{
            background: none; background-color: transparent; border: none;
            box-shadow: none; color: {text}; font-size: 18px; padding: 0 8px;
            min-height: 0; min-width: 0; border-radius: 8px;
        }}
        button.td-cal-nav:hover {{ background-color: alpha(currentColor, 0.10); }}
        .td-cal-weekday {{ font-size: 11px; font-weight: 700; color: {muted}; }}
        label.td-cal-num {{ color: {text}; font-size: 13px; }}
        label.td-cal-num.td-cal-dim {{ color: {muted}; }}
        label.td-cal-num.td-cal-accent {{ color: {accent}; font-weight: 800; }}
        label.td-cal-num.td-cal-onaccent {{ color: {onAccent}; font-weight: 800; }}
        /* Task dots. min-width/min-height back the widget's size request so the box
           still paints its 6px circle when GTK gives the cell spare room. */
        .td-cal-dot {{
            min-width: 6px; min-height: 6px; border-radius: 999px;
            background-color: transparent;
        }}
        .td-cal-dot.td-cal-dot-due {{ background-color: {accent}; }}
        .td-cal-dot.td-cal-dot-more {{ background-color: alpha({accent}, 0.5); }}
        .td-cal-dot.td-cal-dot-overdue {{ background-color: {danger}; }}
        .td-cal-dot.td-cal-dot-onaccent {{ background-color: {onAccent}; }}

        /* Buttons */
        button.td-cta {{
            background: none; background-color: {accent}; color: {onAccent};
            font-weight: 700; border-radius: 8px; padding: 8px 16px; border: none;
        }}
        button.td-cta:hover {{ background-color: {accentHover}; }}
        button.td-ghost {{
            background: none; background-color: transparent; color: {accent};
            border: 1px solid {accent}; border-radius: 8px; padding: 7px 14px;
        }}
        button.td-ghost:hover {{ background-color: alpha({accent}, 0.12); }}
        /* Toggle pills (segmented headers, the Inbox No-Date pill): the checked
           state fills accent like the WPF ChipButton's Tag=on state. */
        button.td-ghost:checked {{ background-color: {accent}; color: {onAccent}; }}
        button.td-ghost:checked label {{ color: {onAccent}; }}
        button.td-flat {{ background: none; background-color: transparent; border: none; box-shadow: none; }}
        button.td-flat:hover {{ background-color: alpha(currentColor, 0.10); }}
        /* Onboarding chooser doors: the filled and outlined doors take the
           Windows/Mac door shape, a 13px corner, a 48px-tall button and bold text, so
           they read as a matched pair. min-height is the content box; the shared
           sheet's 10px vertical padding and 1px border make up the rest. Here at
           APPLICATION+1 so it outranks button.cta-loud / button.cta-ghost (8px) in
           the standard sheet; colours stay with that sheet. */
        button.td-door {{
            min-height: 26px;
            border-radius: 13px;
            font-weight: 700;
        }}

        /* Inputs */
        entry.td-input, .td-input > text, entry.td-input > text {{ color: {text}; }}
        entry.td-input {{
            background-color: {surface}; color: {text};
            border: 1px solid {border}; border-radius: 8px; padding: 6px 10px;
        }}
        textview.td-input, textview.td-input text {{ background-color: {surface}; color: {text}; }}
        textview.td-input {{ border: 1px solid {border}; border-radius: 8px; }}
        /* Smart Input: the quick-add field takes the accent while
           something was read from the draft. */
        entry.td-input.td-glow {{ border-color: {accent}; }}
        /* A reference keyword: monospaced, in the normal text ink on an accent tint. Accent-
           coloured ink (the phone look) is too dim on the dark and medium canvases. */
        .td-keyword {{
            font-family: monospace; font-size: 12px; color: {text};
            background-color: alpha({accent}, 0.22); border-radius: 5px; padding: 1px 7px;
        }}
        /* The pinned-project capsule (Adding to ...): accent-filled with the on-accent ink,
           as on Windows. */
        .td-pill.td-pin {{ background-color: {accent}; color: {onAccent}; padding: 2px 10px; font-size: 12px; }}
        /* A parsed match under the quick-add field: an accent-tinted pill in the NORMAL text
           ink (accent-coloured ink on a tint does not read in the dark and medium modes). */
        button.td-chip {{
            background: none; background-color: alpha({accent}, 0.22); color: {text};
            border: 1px solid transparent; border-radius: 999px; padding: 2px 11px;
            font-size: 12px; font-weight: 600; box-shadow: none; min-height: 0;
        }}
        button.td-chip label {{ color: {text}; }}
        button.td-chip:hover {{ border-color: {accent}; }}

        /* Swatch tiles for the appearance picker */
        .td-swatch {{ border-radius: 999px; border: 2px solid transparent; }}
        .td-swatch.td-selected {{ border-color: {text}; }}
        .td-iconswatch {{ border-radius: 12px; border: 2px solid transparent; }}
        .td-iconswatch.td-selected {{ border-color: {text}; }}

        /* Today / Inbox: ONE joined control, as the Mac draws it. The two halves and the
           slanted divider are painted underneath by the pane; the halves themselves stay flat. */
        button.td-seg, button.td-seg:hover, button.td-seg:checked, button.td-seg:active, button.td-seg:checked:hover {{
            background: none; background-color: transparent; background-image: none;
            border: none; box-shadow: none; min-height: 0; border-radius: 12px; padding: 6px 12px 6px 14px;
        }}
        button.td-seg.td-seg-end {{ padding: 6px 14px 6px 12px; }}
        button.td-seg label.td-seg-title {{ font-size: 28px; font-weight: 700; color: {muted}; }}
        button.td-seg:hover label.td-seg-title {{ color: {text}; }}
        button.td-seg:checked label.td-seg-title {{ color: {linkInkActive}; }}
        button.td-seg .td-seg-badge {{
            font-size: 14px; font-weight: 700; color: {linkInkMuted};
            background-color: alpha({accent}, 0.12); border-radius: 999px; padding: 1px 7px;
        }}
        button.td-seg:checked .td-seg-badge {{ background-color: alpha({accent}, 0.20); }}
        button.td-seg:focus-visible {{ outline: 2px solid {accent}; outline-offset: -3px; }}
        .td-date {{ font-size: 14px; color: {linkInk}; }}

        /* A project page's Tasks / Notes / Activity bar, the web's tab bar: one rounded tray
           4 px in, equal segments; the one in view raised on the card colour with a soft shadow,
           the others muted until hovered. */
        .td-tabbar {{ background-color: {sidebarHover}; border-radius: 12px; padding: 4px; }}
        button.td-tab, button.td-tab:hover, button.td-tab:active {{
            background: none; background-color: transparent; background-image: none;
            border: none; box-shadow: none; min-height: 0; min-width: 0; border-radius: 8px; padding: 8px 10px;
        }}
        button.td-tab label {{ font-size: 13px; font-weight: 500; color: {muted}; }}
        button.td-tab:hover label {{ color: {text}; }}
        button.td-tab:checked, button.td-tab:checked:hover {{
            background-color: {surface}; box-shadow: 0 1px 3px alpha(black, 0.16), 0 0 0 1px alpha(black, 0.03);
        }}
        button.td-tab:checked label {{ color: {text}; }}
        button.td-tab:focus-visible {{ outline: 2px solid {linkInk}; outline-offset: -2px; }}

        /* The toolbar's Filter: the Mac's three shrinking lines, drawn as boxes so no icon
           theme can turn it into a missing-image square. On when a filter is on. */
        .td-glyph-line {{ background-color: currentColor; border-radius: 1px; min-height: 2px; }}
        button.td-flat.td-tool-on, button.td-flat.td-tool-on:hover {{ color: {linkInk}; background-color: alpha({accent}, 0.16); }}

        /* The add-a-task bar, fixed to the bottom of the content column. */
        .td-quickbar {{ background-color: {canvas}; border-top: 1px solid {border}; padding: 10px 18px 12px 18px; }}

        /* The Projects list: the Mac's row cards, its group labels and its two add rows. */
        .td-list-header {{ font-size: 12px; font-weight: 700; color: {muted}; letter-spacing: 1px; }}
        button.td-flat.td-group-title {{ padding: 4px; min-height: 0; }}
        .td-project-row {{ min-height: 50px; }}
        .td-project-name {{ font-size: 15px; font-weight: 500; color: {text}; }}
        .td-project-count {{ font-size: 13px; color: {muted}; }}
        .td-icon-tile {{ border-radius: 8px; min-width: 32px; min-height: 32px; }}
        button.td-add-row, button.td-add-row:hover, button.td-add-row:active {{
            background: none; background-image: none; background-color: alpha({accent}, 0.07);
            border: none; box-shadow: none; border-radius: 10px; padding: 0 16px; min-height: 50px;
        }}
        button.td-add-row:hover {{ background-color: alpha({accent}, 0.13); }}
        button.td-add-row:focus-visible {{ outline: 2px solid {accent}; outline-offset: -2px; }}
        button.td-add-row label.td-add-primary {{ color: {linkInkWash}; font-size: 15px; font-weight: 500; }}
        button.td-add-row label.td-add-secondary {{ color: {muted}; font-size: 15px; font-weight: 500; }}
        .td-plus-fill {{ background-color: {linkInkWash}; color: {canvas}; border-radius: 999px; min-width: 20px; min-height: 20px; }}
        .td-plus-outline {{ border: 2px solid {muted}; color: {muted}; border-radius: 999px; min-width: 16px; min-height: 16px; }}
        " + $@"
        /* The appearance-picker FlowBoxes carry their color in per-swatch inline
           CSS; keep the grid itself (and its cells) transparent so the standard
           listview/flowbox surface fill can't box the swatches. */
        flowbox.td-swatchflow,
        flowbox.td-swatchflow > flowboxchild,
        flowbox.td-swatchflow > flowboxchild:hover,
        flowbox.td-swatchflow > flowboxchild:selected {{
            background-color: transparent;
            background-image: none;
        }}

        /* Preserve DESTRUCTIVE (danger) semantics: the canonical block maps
           button.destructive-action to @accent, which would strip the red from
           ""Delete account"" / ""Sign out"". A fixed conventional red reads as danger
           in every mode and keeps ≥4.5:1 with white. */
        button.destructive-action,
        button.destructive-action:hover {{
            background-color: rgb(220,38,38);
            background-image: none;
            border: 1px solid rgb(220,38,38);
            color: rgb(255,255,255);
        }}
        button.destructive-action:hover {{ background-color: rgb(185,28,28); border-color: rgb(185,28,28); }}
        button.destructive-action label {{ color: rgb(255,255,255); }}

        /* Keep flat / sidebar / ghost buttons on their own pressed look — the
           canonical `button:active` lives in the lower-priority standard-widget sheet
           and would otherwise flash the generic accent fill on mouse-down. */
        button.td-flat:active,
        button.td-sidebar-row:active {{ background-color: alpha(currentColor, 0.10); background-image: none; }}
        button.td-cta:active {{ background-color: {accentHover}; background-image: none; color: {onAccent}; }}
        button.td-ghost:active {{ background-color: alpha({accent}, 0.12); background-image: none; }}
        ";
    }

    public static string BuildStandardWidgetCss(ShellPalette p)
    {
        // Every @ name is written once here and shared by both constant sheets, so a palette
        // change only needs this header to be regenerated.
        string canvas = Css(p.Canvas);
        string text = Css(p.Text);
        string muted = Css(p.Muted);
        string border = Css(p.Border);
        string accent = Css(p.Accent);
        string onAccent = Css(p.OnAccent);
        // The local is named surface but reads Elevated. Popovers, lists, entries, scrollers and
        // header bars in the standard sheet all paint with it.
        string surface = Css(p.Elevated);
        // Canvas darkness picks between two fixed pairs for the status inks below, the same test
        // Apply uses to choose the window scheme.
        bool dark = GtkUi.IsDarkColor(p.Canvas);
        // oktext and dangertext are not palette tokens. Each of the dark and light families gets
        // one fixed colour, read by .ok-text and .error-text in the shared account sheet.
        string oktext = dark ? "rgb(52,199,89)" : "rgb(21,115,71)";
        string dangertext = dark ? "rgb(255,59,48)" : "rgb(185,28,28)";
        // Only this header is interpolated. StandardWidgetCss and SharedAccountSurfaceCss are
        // plain verbatim constants, so their braces are single and they are joined unchanged.
        return $@"
        @define-color canvas {canvas};
        @define-color surface {surface};
        @define-color text {text};
        @define-color muted {muted};
        @define-color border {border};
        @define-color accent {accent};
        @define-color onaccent {onAccent};
        @define-color oktext {oktext};
        @define-color dangertext {dangertext};
        " + StandardWidgetCss + SharedAccountSurfaceCss;
    }

    private const string StandardWidgetCss = @"
/* GLOBAL FOREGROUND INHERITANCE — force theme nodes to inherit the app foreground
   instead of independently resolving Adwaita's light-theme foreground. */
* {
  color: inherit;
}

window.background,
window.dialog,
window.background.dialog {
  background-color: @canvas;
  background-image: none;
  color: @text;
}

window.popup,
window.background.popup {
  background-color: @surface;
  background-image: none;
  color: @text;
}

label,
label.title,
label.heading,
label.title-1,
label.title-2,
label.title-3,
label.title-4,
label.subtitle,
label.caption {
  color: inherit;
}

.dim-label,
label.dim-label,
label.subtitle,
label.caption {
  color: @muted;
}

image,
arrow {
  color: inherit;
}

/* LINKS */
button.link,
button.link:link,
label.link > link,
label > link:link,
label > link:visited {
  background-color: transparent;
  background-image: none;
  border-color: transparent;
  color: @accent;
}

button.link:hover,
label > link:hover {
  color: @accent;
}

/* BUTTONS, TOGGLE BUTTONS AND MENU BUTTONS */
button,
menubutton > button.toggle,
fontbutton > button.font,
colorbutton > button.color,
scalebutton.scale > button.toggle {
  background-color: @surface;
  background-image: none;
  border: 1px solid @border;
  color: @text;
}

button.flat {
  background-color: transparent;
  background-image: none;
  border-color: transparent;
}

button:hover,
menubutton > button.toggle:hover {
  background-color: @border;
  background-image: none;
  color: @text;
}

button:active,
button.toggle:checked,
menubutton > button.toggle:checked,
button.suggested-action,
button.default {
  background-color: @accent;
  background-image: none;
  border-color: @accent;
  color: @onaccent;
}

button.destructive-action {
  background-color: @accent;
  background-image: none;
  border-color: @accent;
  color: @onaccent;
}

/* GTK4 NOTEBOOK */
notebook {
  background-color: @canvas;
  background-image: none;
  color: @text;
}

notebook > header,
notebook > header > tabs {
  background-color: @surface;
  background-image: none;
  color: @text;
  border-color: @border;
}

notebook > header > tabs > tab {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

notebook > header > tabs > tab:hover {
  background-color: @border;
  background-image: none;
  color: @text;
}

notebook > header > tabs > tab:checked {
  background-color: @accent;
  background-image: none;
  border-color: @accent;
  color: @onaccent;
}

notebook > header > tabs > arrow {
  background-color: @surface;
  color: @text;
}

notebook > stack {
  background-color: @canvas;
  background-image: none;
  color: @text;
}

/* GTK4 STACK SWITCHER */
stackswitcher,
stackswitcher.stack-switcher,
.stack-switcher {
  background-color: @surface;
  background-image: none;
  color: @text;
}

stackswitcher > button,
stackswitcher.stack-switcher > button,
.stack-switcher > button {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

stackswitcher > button:hover,
.stack-switcher > button:hover {
  background-color: @border;
  color: @text;
}

stackswitcher > button:checked,
.stack-switcher > button:checked {
  background-color: @accent;
  background-image: none;
  border-color: @accent;
  color: @onaccent;
}

/* POPOVERS AND POPOVER MENUS (GtkPopoverMenu items are button.model) */
popover.background {
  background-color: transparent;
  background-image: none;
  color: @text;
}

popover.background > contents,
popover.background > arrow {
  background-color: @surface;
  background-image: none;
  border: 1px solid @border;
  color: @text;
}

popover.menu > contents {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

popover.menu button.model {
  background-color: transparent;
  background-image: none;
  border-color: transparent;
  color: @text;
}

popover.menu button.model:hover,
popover.menu button.model:focus-visible {
  background-color: @border;
  background-image: none;
  color: @text;
}

popover.menu button.model:checked,
popover.menu button.model:selected {
  background-color: @accent;
  background-image: none;
  color: @onaccent;
}

popover.menu separator {
  background-color: @border;
  color: @border;
}

menubar {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

menubar > item {
  background-color: transparent;
  background-image: none;
  color: @text;
}

menubar > item:hover,
menubar > item.active,
menubar > item:focus-visible {
  background-color: @border;
  background-image: none;
  color: @text;
}

/* GTK4 DROPDOWN */
dropdown {
  background-color: transparent;
  color: @text;
}

dropdown > button {
  background-color: @surface;
  background-image: none;
  border: 1px solid @border;
  color: @text;
}

dropdown > button:hover,
dropdown > button:checked {
  background-color: @border;
  background-image: none;
  color: @text;
}

dropdown > popover > contents,
dropdown popover contents {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

dropdown popover listview,
dropdown popover list {
  background-color: @surface;
  background-image: none;
  color: @text;
}

dropdown popover row {
  background-color: @surface;
  color: @text;
}

dropdown popover row:hover {
  background-color: @border;
  color: @text;
}

dropdown popover row:selected {
  background-color: @accent;
  color: @onaccent;
}

/* LEGACY GTK4 COMBOBOX */
combobox {
  background-color: transparent;
  color: @text;
}

combobox > box.linked > button.combo,
combobox button.combo {
  background-color: @surface;
  background-image: none;
  border: 1px solid @border;
  color: @text;
}

combobox > box.linked > entry.combo,
combobox entry.combo {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

combobox cellview,
combobox arrow {
  color: @text;
}

combobox > window.popup,
combobox window.popup,
window.popup {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

window.popup treeview.view,
window.popup list,
window.popup listview {
  background-color: @surface;
  background-image: none;
  color: @text;
}

/* LISTVIEW, COLUMNVIEW, LISTBOX, GRIDVIEW, FLOWBOX AND TREEVIEW */
listview,
columnview,
columnview > listview,
list,
gridview,
flowbox,
treeview.view {
  background-color: @surface;
  background-image: none;
  color: @text;
}

listview > row,
columnview listview > row,
list > row,
gridview > child,
flowbox > flowboxchild {
  background-color: @surface;
  background-image: none;
  color: @text;
}

listview > row:hover,
columnview listview > row:hover,
list > row:hover,
gridview > child:hover,
flowbox > flowboxchild:hover {
  background-color: @border;
  background-image: none;
  color: @text;
}

listview > row:selected,
columnview listview > row:selected,
list > row:selected,
gridview > child:selected,
flowbox > flowboxchild:selected {
  background-color: @accent;
  background-image: none;
  color: @onaccent;
}

columnview > header,
columnview header,
treeview.view > header {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

columnview > header button,
treeview.view > header button {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

treeview.view:hover {
  background-color: @border;
  color: @text;
}

treeview.view:selected {
  background-color: @accent;
  color: @onaccent;
}

listview.separators > row,
list.separators > row,
columnview.column-separators,
columnview.data-table {
  border-color: @border;
}

rubberband,
listview > rubberband,
columnview > rubberband,
treeview.view > rubberband {
  background-color: @accent;
  border-color: @accent;
  color: @onaccent;
}

dndtarget,
treeview.view > dndtarget {
  border-color: @accent;
}

/* ENTRY, SEARCHENTRY, PASSWORDENTRY, SPINBUTTON AND TEXTVIEW */
entry,
entry.search,
entry.password,
entry.combo,
spinbutton,
textview.view {
  background-color: @surface;
  background-image: none;
  border: 1px solid @border;
  color: @text;
}

entry > text,
entry.search > text,
entry.password > text,
spinbutton > text {
  background-color: transparent;
  background-image: none;
  color: @text;
}

entry > text > placeholder,
entry.search > text > placeholder,
entry.password > text > placeholder,
spinbutton > text > placeholder,
text > placeholder {
  color: @muted;
}

entry:focus-within,
entry.search:focus-within,
entry.password:focus-within,
spinbutton:focus-within,
textview.view:focus-within {
  border-color: @accent;
}

entry > progress {
  background-color: @accent;
  color: @onaccent;
}

textview.view > text {
  background-color: @surface;
  background-image: none;
  color: @text;
}

textview.view > border {
  background-color: @surface;
  border-color: @border;
  color: @text;
}

entry text > selection,
spinbutton text > selection,
textview.view > text > selection,
label > selection {
  background-color: @accent;
  color: @onaccent;
}

entry text > block-cursor,
spinbutton text > block-cursor {
  background-color: @text;
  color: @surface;
}

spinbutton > button.up,
spinbutton > button.down {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

spinbutton > button.up:hover,
spinbutton > button.down:hover {
  background-color: @border;
  color: @text;
}

/* CHECKBUTTON / GROUPED RADIO / SWITCH */
checkbutton {
  background-color: transparent;
  color: @text;
}

checkbutton > check,
checkbutton > radio {
  background-color: @surface;
  background-image: none;
  border: 1px solid @border;
  color: @text;
}

checkbutton > radio {
  border-radius: 50%;
}

checkbutton:checked > check,
checkbutton:checked > radio,
checkbutton > check:checked,
checkbutton > radio:checked {
  background-color: @accent;
  background-image: none;
  border-color: @accent;
  color: @onaccent;
}

checkbutton:indeterminate > check,
checkbutton > check:indeterminate {
  background-color: @accent;
  border-color: @accent;
  color: @onaccent;
}

checkbutton:hover > check,
checkbutton:hover > radio {
  border-color: @accent;
}

switch {
  min-width: 44px;
  min-height: 24px;
  padding: 2px;
  border-radius: 9999px;
  background-color: @border;
  background-image: none;
  border: 1px solid @border;
  color: @text;
}

switch > slider {
  min-width: 20px;
  min-height: 20px;
  border-radius: 9999px;
  background-color: @text;
  background-image: none;
  border: 1px solid rgba(0, 0, 0, 0.2);
  box-shadow: 0 1px 3px rgba(0, 0, 0, 0.5);
}

switch:hover {
  border-color: @accent;
}

switch:checked {
  background-color: @accent;
  background-image: none;
  border-color: @accent;
  color: @onaccent;
}

switch:checked > slider {
  background-color: @onaccent;
  border-color: rgba(0, 0, 0, 0.2);
  color: @accent;
}

/* A switch also owns two icon nodes. Some themes paint an on/off glyph into them,
   which reads as a check box inside the pill; keep the trough clean. */
switch > image {
  color: transparent;
}

/* SCALE */
scale {
  color: @text;
}

scale > trough {
  background-color: @border;
  background-image: none;
  border-color: @border;
}

scale > trough > highlight,
scale > trough > fill {
  background-color: @accent;
  background-image: none;
  border-color: @accent;
}

scale > trough > slider {
  background-color: @surface;
  background-image: none;
  border: 1px solid @border;
  color: @text;
}

scale > trough > slider:hover,
scale:focus-visible > trough > slider {
  border-color: @accent;
}

scale marks,
scale mark,
scale value,
scale mark > label {
  color: @muted;
}

/* SCROLLEDWINDOW / SCROLLBAR */
scrolledwindow,
viewport {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

scrolledwindow.frame {
  border: 1px solid @border;
}

scrolledwindow > junction,
junction {
  background-color: @surface;
  background-image: none;
  border-color: @border;
}

scrolledwindow > overshoot,
scrolledwindow > undershoot,
overshoot,
undershoot {
  background-color: transparent;
  background-image: none;
}

scrollbar {
  background-color: @surface;
  background-image: none;
  color: @text;
}

scrollbar > range > trough {
  background-color: @surface;
  background-image: none;
  border-color: @border;
}

scrollbar > range > trough > slider {
  background-color: @border;
  background-image: none;
  border-color: @border;
}

scrollbar > range > trough > slider:hover,
scrollbar.overlay-indicator.hovering > range > trough > slider,
scrollbar.overlay-indicator.dragging > range > trough > slider {
  background-color: @accent;
  border-color: @accent;
}

/* HEADERBAR, WINDOW CONTROLS, ACTIONBAR AND SEARCHBAR */
headerbar,
actionbar,
searchbar {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

headerbar windowhandle,
headerbar windowhandle > box,
headerbar box.start,
headerbar box.end,
headerbar windowcontrols {
  color: @text;
}

headerbar windowcontrols > button,
windowcontrols > button {
  background-color: transparent;
  background-image: none;
  border-color: transparent;
  color: @text;
}

headerbar windowcontrols > button:hover,
windowcontrols > button:hover {
  background-color: @border;
  color: @text;
}

/* FRAME, SEPARATOR, PANED AND EXPANDER */
frame {
  background-color: transparent;
  background-image: none;
  border: 1px solid @border;
  color: @text;
}

separator,
separator.horizontal,
separator.vertical,
paned > separator {
  background-color: @border;
  background-image: none;
  border-color: @border;
  color: @border;
}

expander,
expander > title,
expander > title > arrow {
  background-color: transparent;
  color: @text;
}

expander > title:hover {
  color: @accent;
}

/* TOOLTIPS (GTK4 tooltips are GtkWindow nodes carrying .background.tooltip) */
window.background.tooltip,
window.tooltip {
  background-color: @surface;
  background-image: none;
  border: 1px solid @border;
  color: @text;
}

window.background.tooltip label,
window.tooltip label {
  color: @text;
}

/* OTHER COMMON STANDARD GTK4 SURFACES */
infobar,
calendar.view {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

calendar.view > header {
  background-color: @surface;
  background-image: none;
  border-color: @border;
  color: @text;
}

calendar.view label.other-month,
calendar.view label.day-name,
calendar.view label.week-number {
  color: @muted;
}

calendar.view label:selected,
calendar.view label.day-number:selected {
  background-color: @accent;
  color: @onaccent;
}

progressbar {
  color: @text;
}

progressbar > trough {
  background-color: @border;
  background-image: none;
}

progressbar > trough > progress {
  background-color: @accent;
  background-image: none;
}

progressbar > text {
  color: @text;
}

levelbar > trough {
  background-color: @surface;
  background-image: none;
  border-color: @border;
}

levelbar > trough > block.empty {
  background-color: @border;
  border-color: @border;
}

levelbar > trough > block.filled {
  background-color: @accent;
  border-color: @accent;
}

/* GENERIC STATES */
selection,
*:selected {
  background-color: @accent;
  color: @onaccent;
}

button:focus-visible,
menubar > item:focus-visible,
notebook tab:focus-visible,
stackswitcher > button:focus-visible,
row:focus-visible,
listview > row:focus-visible,
list > row:focus-visible,
gridview > child:focus-visible,
flowbox > flowboxchild:focus-visible,
checkbutton:focus-visible,
switch:focus-visible,
scale:focus-visible {
  outline-color: @accent;
  outline-style: solid;
  outline-width: 2px;
}

*:disabled {
  color: @muted;
}

button:disabled,
entry:disabled,
spinbutton:disabled,
dropdown:disabled > button,
switch:disabled {
  background-color: @surface;
  border-color: @border;
  color: @muted;
}
";

    private const string SharedAccountSurfaceCss = @"
/* SHARED ACCOUNT SURFACES (purchase page / activation overlay / sign-in) */
.card {
  background-color: @surface;
  background-image: none;
  border: 1px solid @border;
  border-radius: 10px;
  color: @text;
}

.surface {
  background-color: @surface;
  background-image: none;
}

.h1 {
  font-size: 30px;
  font-weight: 800;
  color: @text;
}

.h2 {
  font-size: 18px;
  font-weight: 700;
  color: @text;
}

.muted {
  color: @muted;
}

.accent {
  color: @accent;
}

.section-title {
  font-size: 10px;
  font-weight: 700;
  color: @muted;
}

.status {
  font-size: 11px;
  color: @text;
}

.value {
  color: @text;
  font-weight: 600;
}

.pill {
  border-radius: 999px;
  padding: 2px 10px;
  font-size: 11px;
  font-weight: 700;
}

.ok-text {
  color: @oktext;
}

.error-text {
  color: @dangertext;
}

button.cta-loud,
button.cta-default {
  background-color: @accent;
  background-image: none;
  border: 1px solid @accent;
  color: @onaccent;
  font-weight: 700;
  border-radius: 8px;
  padding: 10px 18px;
}

button.cta-loud:hover,
button.cta-default:hover {
  background-color: @accent;
  background-image: none;
  border-color: @accent;
  color: @onaccent;
}

button.cta-ghost {
  background-color: transparent;
  background-image: none;
  border: 1px solid @accent;
  color: @accent;
  font-weight: 700;
  border-radius: 8px;
  padding: 10px 18px;
}

button.cta-ghost:hover {
  background-color: alpha(@accent, 0.12);
  background-image: none;
  border-color: @accent;
  color: @accent;
}

button.cta-loud label,
button.cta-default label,
button.cta-ghost label {
  color: inherit;
}

.btn-secondary {
  background-color: transparent;
  background-image: none;
  border: 1px solid @border;
  border-radius: 8px;
  color: @text;
  padding: 8px 14px;
}
";

    /// <summary>
    /// Accent ink that holds 4.5:1 against the accent washed over the canvas at the given
    /// strength, so a wash-backed ink stays readable.
    /// </summary>
    public static string AccentInkOn(string accentHex, string canvasHex, double wash)
    {
        // Any alpha prefix is dropped from both colours first, so the wash is mixed from opaque
        // colours and the top byte never enters the blend.
        uint accent = BravelyContrast.ParseHex(Opaque(accentHex));
        // This is the background the ink must read on: the canvas with the given fraction of
        // accent laid over it. A wash of 0.0 returns the canvas unchanged, and a wash of 1.0
        // returns the accent itself.
        uint bled = Mix(BravelyContrast.ParseHex(Opaque(canvasHex)), accent, wash);
        // InkOn receives the original accent, that blended background and a 4.5 target. The result
        // is turned back into hex, and callers in this class pass it through Css before it enters
        // the sheet.
        return BravelyContrast.ToHex(BravelyAccentInk.InkOn(accent, bled, 4.5));
    }

    /// <summary>
    /// Alpha-blends over onto under per RGB channel, like painting over at the given opacity. Only
    /// the low 24 bits are read and produced, so the result's top byte is zero. Example: under
    /// 0xFFFFFF, over 0x0000FF and alpha 0.18 give red and green of 255 + (0 − 255) × 0.18 = 209.1,
    /// rounded to 209 (0xD1). Blue stays 255, so the result is 0xD1D1FF.
    /// </summary>
    private static uint Mix(uint under, uint over, double alpha)
    {
        // Local function that captures under, over and alpha. The shift selects the byte: 16 for
        // red, 8 for green and 0 for blue.
        uint Channel(int shift)
        {
            uint u = (under >> shift) & 0xFFu;
            // Both inputs are read at the same shift, so the blend never mixes different channels.
            uint o = (over >> shift) & 0xFFu;
            // Linear interpolation is done in double precision and then rounded. The final mask
            // keeps the value to one byte before it is shifted back into place.
            return (uint)System.Math.Round(u + ((double)o - u) * alpha) & 0xFFu;
        }

        // Reassembles the three channels in the same positions they were read from.
        return (Channel(16) << 16) | (Channel(8) << 8) | Channel(0);
    }

    /// <summary>
    /// Normalises a hex colour to opaque form with one leading #. All leading # characters are
    /// trimmed, and an eight-digit value loses its first two digits, which this code treats as the
    /// alpha. For example, #80112233 becomes #112233, abc123 becomes #abc123, and any other length
    /// passes through with only the # restored.
    /// </summary>
    private static string Opaque(string hex)
    {
        string s = hex.TrimStart('#');
        return "#" + (s.Length == 8 ? s[2..] : s);
    }

    /// <summary>
    /// Turns a hex colour into CSS colour text through GtkUi.Rgba. Channels are scaled from 0–1
    /// floats to 0–255 and rounded, so 1.0 gives 255 and 0.2 gives 51. An alpha below 0.999 yields
    /// rgba() with up to three decimals, so alpha 0.5 gives rgba(r,g,b,0.5). An alpha of 0.999 or
    /// above yields plain rgb().
    /// </summary>
    public static string Css(string hex)
    {
        Gdk.RGBA rgba = GtkUi.Rgba(hex);
        int r = (int)System.Math.Round(rgba.Red * 255f);
        int g = (int)System.Math.Round(rgba.Green * 255f);
        int b = (int)System.Math.Round(rgba.Blue * 255f);
        // InvariantCulture keeps the decimal separator a dot; under a culture that writes a comma,
        // the rgba() text would no longer be valid CSS.
        return rgba.Alpha < 0.999
            ? $"rgba({r},{g},{b},{rgba.Alpha.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)})"
            : $"rgb({r},{g},{b})";
    }

    /// <summary>
    /// Public constant that BuildShellCss passes to AccentInkOn as the wash behind the checked
    /// segment title: 0.18 of the accent over the canvas.
    /// </summary>
    public const double SwitchActiveFill = 0.18;
    /// <summary>
    /// A third of SwitchActiveFill: 0.06 of the accent over the canvas.
    /// </summary>
    public const double SwitchIdleFill = 0.06;
    /// <summary>
    /// Static copy of the most recently applied palette, readable without an instance. It starts
    /// from the same fixed default as Current and is replaced at the same point in Apply, just
    /// after Current.
    /// </summary>
    public static ShellPalette Live { get; private set; } =
        CosmosThemes.Resolve("stellar", "light");
}
