/*
 * Assembles five paywall pages into one GTK Stack and keeps them in step with a PaywallViewModel.
 * Each page's events call view-model commands. The view model's PropertyChanged and SurfaceChanged
 * events flow back through UiDispatcher.Post into RefreshState, which pushes state onto every
 * page, and SyncSurface, which picks the visible page. The constructor adds every named page
 * before it selects a surface, so the name lookup always finds a child. ChooserDoors adds an extra
 * CSS class to call-to-action buttons by walking a widget tree.
 */
using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk;

/// <summary>
/// The whole Privabex paywall under Linux GTK: the chooser / offers / nudge /
/// expiry / final widgets, assembled in C#, driven by Privabex's
/// PaywallViewModel.
/// </summary>
internal sealed class PrivabexMoneyView : Box
{
    /// <summary>
    /// All state shown on the pages is read from this view model each time, so the widgets hold
    /// copies only.
    /// </summary>
    private readonly PaywallViewModel _vm;
    /// <summary>
    /// Holds one child per surface, under the names "chooser", "offers", "nudge", "expiry" and
    /// "finalwall", which SyncSurface must match exactly.
    /// </summary>
    private readonly Stack _stack;
    private readonly BravelyTrialChooser _chooser;
    private readonly BravelyOffersPage _offers;
    private readonly BravelyTrialNudge _nudge;
    private readonly BravelyTrialExpiryChooser _expiry;
    private readonly BravelyFinalPaywall _finalWall;

    public PrivabexMoneyView(PaywallViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        var theme = vm.Theme;
        var journey = vm.Journey;
        var icon = PrivabexUi.LoadAppIcon();

        _stack = new Stack { Hexpand = true, Vexpand = true };

        // The first-launch chooser.
        _chooser = new BravelyTrialChooser(theme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = "Todoing.ly",
            AppIcon = icon,
            ShowQuit = vm.ShowQuit,
            Journey = journey,
            Screens = vm.Screens
        };
        // The origin passed here is later copied to the offers page as Origin by RefreshState.
        _chooser.SeeOffersRequested += (_, _) => _vm.ShowOffers(OffersOrigin.Chooser);
        // The IsBusy check drops clicks while an operation is running. The returned task is
        // discarded, so the handler returns at once.
        _chooser.TryNowRequested += (_, _) => { if (!_vm.IsBusy) _ = _vm.TryNowAsync(); };
        _chooser.RestorePurchasesRequested += (_, _) => _ = _vm.RestoreAsync();
        _chooser.UseDifferentAccountRequested += (_, _) => _ = _vm.SwitchAccountAsync();
        // Signing out and using a different account both go through SwitchAccountAsync.
        _chooser.SignOutRequested += (_, _) => _ = _vm.SwitchAccountAsync();
        _chooser.TermsRequested += (_, _) => PrivabexUi.OpenUrl("https://vendor.example/terms/privabex");
        _chooser.PrivacyRequested += (_, _) => PrivabexUi.OpenUrl("https://vendor.example/privacy/privabex");
        _chooser.QuitRequested += (_, _) => _vm.Quit();
        // This runs after the chooser is built because it only tags buttons already in its widget
        // tree. Buttons the chooser adds later would not get the door class.
        ChooserDoors.ApplyDoorShape(_chooser);
        _stack.AddNamed(_chooser, "chooser");

        // The offers page.
        _offers = new BravelyOffersPage(theme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = "Todoing.ly",
            ShowQuit = vm.ShowQuit,
            Journey = journey
        };
        // The offers, nudge and final pages share vm.Screens but each takes its own card set from
        // vm.Cards.
        _offers.ApplyOfferScreens(vm.Screens, vm.Cards.Offers);
        _offers.SlotPurchaseRequested += (_, e) => { if (!_vm.IsBusy) _ = _vm.BuySlotAsync(e.Copy); };
        _offers.BackRequested += (_, _) => _vm.Back();
        _offers.SyncPurchasesRequested += (_, _) => _ = _vm.RestoreAsync();
        _offers.SignOutRequested += (_, _) => _ = _vm.SwitchAccountAsync();
        _offers.QuitRequested += (_, _) => _vm.Quit();
        // Unlike the other events, this one is a parameterless delegate, so its lambda takes no
        // sender or args.
        _offers.ContinueInBackgroundRequested += () => _vm.ContinueActivationInBackground();
        _stack.AddNamed(_offers, "offers");

        // The mid-trial top-up nudge.
        _nudge = new BravelyTrialNudge(theme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = "Todoing.ly",
            Journey = journey
        };
        _nudge.ApplyOfferScreens(vm.Screens, vm.Cards.Nudge);
        _nudge.SlotPurchaseRequested += (_, e) => { if (!_vm.IsBusy) _ = _vm.BuySlotAsync(e.Copy); };
        _nudge.KeepTryingRequested += (_, _) => _vm.KeepTrying();
        _stack.AddNamed(_nudge, "nudge");

        _expiry = new BravelyTrialExpiryChooser(theme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = "Todoing.ly",
            ShowQuit = vm.ShowQuit,
            Journey = journey,
            Screens = vm.Screens
        };
        // Origin Expiry lets the offers page tell an expiry visit apart from a chooser visit.
        _expiry.SeeOffersRequested += (_, _) => _vm.ShowOffers(OffersOrigin.Expiry);
        _expiry.ExtendRequested += (_, _) => { if (!_vm.IsBusy) _ = _vm.ExtendAsync(); };
        _expiry.QuitRequested += (_, _) => _vm.Quit();
        ChooserDoors.ApplyDoorShape(_expiry);
        _stack.AddNamed(_expiry, "expiry");

        _finalWall = new BravelyFinalPaywall(theme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = "Todoing.ly",
            Journey = journey
        };
        _finalWall.ApplyOfferScreens(vm.Screens, vm.Cards.Final);
        _finalWall.SlotPurchaseRequested += (_, e) => { if (!_vm.IsBusy) _ = _vm.BuySlotAsync(e.Copy); };
        _finalWall.SyncPurchasesRequested += (_, _) => _ = _vm.RestoreAsync();
        _finalWall.SignOutRequested += (_, _) => _ = _vm.SwitchAccountAsync();
        _finalWall.QuitRequested += (_, _) => _vm.Quit();
        _finalWall.ContinueInBackgroundRequested += () => _vm.ContinueActivationInBackground();
        _stack.AddNamed(_finalWall, "finalwall");

        Append(_stack);

        // Both calls below run directly once, so the pages show the current view-model state
        // before any event fires.
        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.SurfaceChanged += OnSurfaceChanged;
        RefreshState();
        SyncSurface();
    }

    public MoneySurfaceKind Surface => _vm.Surface;

    /// <summary>
    /// Every property change triggers a full RefreshState. A Screens change first re-applies the
    /// screens, so the refresh runs against the new content.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(() =>
        {
            if (e.PropertyName == nameof(PaywallViewModel.Screens))
            {
                ApplyScreens();
            }

            RefreshState();
        });
    }

    /// <summary>
    /// Mirrors the screen setup in the constructor. The chooser and expiry pages take Screens as a
    /// property, and the other three also take their card set.
    /// </summary>
    private void ApplyScreens()
    {
        _chooser.Screens = _vm.Screens;
        _offers.ApplyOfferScreens(_vm.Screens, _vm.Cards.Offers);
        _nudge.ApplyOfferScreens(_vm.Screens, _vm.Cards.Nudge);
        _expiry.Screens = _vm.Screens;
        _finalWall.ApplyOfferScreens(_vm.Screens, _vm.Cards.Final);
    }

    private void OnSurfaceChanged()
        => UiDispatcher.Post(SyncSurface);

    /// <summary>
    /// Maps the surface to a stack child name, for example Nudge to "nudge". Any value not listed
    /// falls back to "chooser".
    /// </summary>
    private void SyncSurface()
        => _stack.SetVisibleChildName(_vm.Surface switch
        {
            MoneySurfaceKind.Offers => "offers",
            MoneySurfaceKind.Nudge => "nudge",
            MoneySurfaceKind.ExpiryChooser => "expiry",
            MoneySurfaceKind.FinalWall => "finalwall",
            _ => "chooser"
        });

    /// <summary>
    /// Copies every page's fields on each call, whatever property changed. This keeps the method
    /// idempotent and order-free, at the cost of redundant sets.
    /// </summary>
    private void RefreshState()
    {
        _chooser.TryNowAvailable = _vm.TryNowAvailable;
        _chooser.SignedInEmail = _vm.SignedInEmail;
        _chooser.IsBusy = _vm.IsBusy;
        _chooser.ErrorMessage = _vm.ErrorMessage;
        _offers.Origin = _vm.Origin;
        _offers.IsBusy = _vm.IsBusy;
        _offers.BusySlot = _vm.BusySlot;
        _offers.StatusMessage = _vm.StatusMessage;
        _offers.Activating = _vm.Activating;
        _nudge.Remaining = _vm.Remaining;
        _nudge.TrialAge = _vm.TrialAge;
        _nudge.IsBusy = _vm.IsBusy;
        _nudge.BusySlot = _vm.BusySlot;
        _expiry.ExtensionAvailable = _vm.ExtensionAvailable;
        _expiry.IsBusy = _vm.IsBusy;
        _expiry.ErrorMessage = _vm.ErrorMessage;
        _finalWall.IsBusy = _vm.IsBusy;
        _finalWall.BusySlot = _vm.BusySlot;
        _finalWall.StatusMessage = _vm.StatusMessage;
        _finalWall.Activating = _vm.Activating;
    }
}

/// <summary>
/// Gives the chooser and expiry pages the extra "td-door" style on their call-to-action buttons.
/// </summary>
internal static class ChooserDoors
{
    /// <summary>Adds the door style to every loud or ghost call-to-action
    /// button inside the given chooser.</summary>
    public static void ApplyDoorShape(Widget chooser)
    {
        // Descendants walks the tree in pre-order and OfType keeps only buttons, including nested
        // ones.
        foreach (Button button in Descendants(chooser).OfType<Button>())
        {
            // A button with both classes still gets the door class added just once.
            if (button.HasCssClass("cta-loud") || button.HasCssClass("cta-ghost"))
            {
                button.AddCssClass("td-door");
            }
        }
    }

    /// <summary>
    /// Enumerates only direct children, following the sibling chain from the first child until it
    /// reaches null.
    /// </summary>
    static IEnumerable<Widget> Children(Widget parent)
    {
        for (var child = parent.GetFirstChild(); child is not null; child = child.GetNextSibling())
        {
            yield return child;
        }
    }

    /// <summary>
    /// Recursive pre-order walk, so each child comes before its own subtree. For a root with
    /// children A (holding A1) and B, it yields A, A1, B.
    /// </summary>
    static IEnumerable<Widget> Descendants(Widget root)
    {
        foreach (var child in Children(root))
        {
            yield return child;
            foreach (var descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }
}
