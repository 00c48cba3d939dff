/*
 * Hosts a sign-in screen control inside a vertical GTK box and wires it to the sign-in view model
 * in both directions. Screen events become view-model calls, and each view-model property change
 * posts a copy of the busy, error, offline and email state back onto the screen. The constructor
 * subscribes to changes before its first copy and before calling OnShownAsync, so changes raised
 * by that call are not missed.
 */
using static BravelyAccount.OAuthClient;
using BravelyAccountGtk;
using Gtk;
using Privabex.App.Services;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk;

internal sealed class PrivabexSignInView : Box
{
    private readonly SignInViewModel _vm;
    private readonly MainWindowViewModel _shell;
    private readonly BravelySignInScreen _screen;

    public PrivabexSignInView(SignInViewModel vm, MainWindowViewModel shell) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        _shell = shell;
        Hexpand = true;
        Vexpand = true;

        _screen = new BravelySignInScreen(BravelyProviderButtonStyle.Dark("#2563EB"))
        {
            Hexpand = true,
            Vexpand = true,
            AppName = "Todoing.ly",
            ValueLine = "Every task, every device, always in sync.",
            AppIcon = PrivabexUi.LoadAppIcon(),
            PrivacyUri = "https://vendor.example/privacy/privabex",
            TermsUri = "https://vendor.example/terms/privabex",
            Journey = shell.HeadJourney
        };
        _screen.ProviderTapped += (_, hint) =>
        {
            // Taps that arrive while the view model is busy are ignored. The sign-in task is
            // started without being awaited.
            if (!_vm.IsBusy) _vm.SignInAsync(ToAuthProvider(hint));
        };
        _screen.RetryRequested += (_, _) => _vm.RetryAsync();
        _screen.CancelRequested += (_, _) => _vm.CancelSignIn();
        _screen.ContinueToPlansRequested += (_, _) => _vm.ContinueToPlans();
        _screen.UseDifferentAccountRequested += (_, _) => _shell.SignOutAndReturnToSignInAsync();
        Append(_screen);

        _vm.PropertyChanged += OnVmPropertyChanged;
        CopyState();
        _vm.OnShownAsync();
    }

    /// <summary>
    /// Google and Apple map directly; every other hint value, including unknown ones, maps to
    /// Microsoft.
    /// </summary>
    private static AuthProvider ToAuthProvider(ProviderHint hint) => hint switch
    {
        ProviderHint.Google => AuthProvider.Google,
        ProviderHint.Apple => AuthProvider.Apple,
        _ => AuthProvider.Microsoft
    };

    /// <summary>
    /// The copy is posted through the UI dispatcher rather than run inline. It rereads every
    /// mirrored property, whichever one changed.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        UiDispatcher.Post(CopyState);

    private void CopyState()
    {
        _screen.IsBusy = _vm.IsBusy;
        _screen.BusyText = _vm.BusyText;
        _screen.ErrorMessage = _vm.ErrorMessage;
        _screen.IsOffline = _vm.IsOffline;
        // The email is shown only when the view model is account-aware; otherwise null clears it.
        _screen.SignedInEmail = _vm.IsAccountAware ? _vm.SignedInEmail : null;
    }
}
