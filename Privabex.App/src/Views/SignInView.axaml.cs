/*
 * Loads the sign-in markup, sets up the shared sign-in screen's icon, button style and legal
 * links, and routes its events to view models. Most events go to the SignInViewModel in
 * DataContext, while switching accounts goes to the window's MainWindowViewModel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using static BravelyAccount.OAuthClient;
using BravelyAccountAvalonia;
using Privabex.App.Services;
using Privabex.App.ViewModels;
using AuthProvider = Privabex.App.Services.AuthProvider;

namespace Privabex.App.Views;

public partial class SignInView : UserControl
{
    private readonly BravelySignInScreen _screen;

    public SignInView()
    {
        InitializeComponent();
        // FindControl needs the loaded markup, so InitializeComponent must run first; the "!"
        // assumes the markup defines "Screen".
        _screen = this.FindControl<BravelySignInScreen>("Screen")!;
        try
        {
            // A missing or unreadable icon asset is swallowed, and the screen shows no icon.
            _screen.AppIcon = new Avalonia.Media.Imaging.Bitmap(
                Avalonia.Platform.AssetLoader.Open(new Uri(
                    "avares://Privabex.Windows/Assets/privabex-icon-256.png")));
        }
        catch { }
        _screen.ProviderStyle = BravelyProviderButtonStyle.Light(
            Avalonia.Media.Color.Parse("#2563EB"));
        _screen.PrivacyUri = new Uri("https://legal.example/privacy/privabex");
        _screen.TermsUri = new Uri("https://legal.example/terms/privabex");

        // DataContext is read when the event fires, so a null or other context makes it a no-op;
        // returned tasks are not awaited.
        _screen.ProviderTapped += (_, hint) =>
            (DataContext as SignInViewModel)?.SignInAsync(MapHint(hint));
        _screen.RetryRequested += (_, _) =>
            (DataContext as SignInViewModel)?.RetryAsync();
        _screen.ContinueToPlansRequested += (_, _) =>
            (DataContext as SignInViewModel)?.ContinueToPlans();
        _screen.UseDifferentAccountRequested += (_, _) =>
            (TopLevel.GetTopLevel(this)?.DataContext as MainWindowViewModel)?.SignOutAndReturnToSignInAsync();
        // A new page probes the connection, and shows the account only on the account-aware entry.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not SignInViewModel vm) return;
            _screen.SignedInEmail = vm.IsAccountAware ? vm.SignedInEmail : null;
            vm.OnShownAsync();
        };
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Any hint other than Apple or Google falls back to email sign-in.
    /// </summary>
    private static AuthProvider MapHint(ProviderHint hint) => hint switch
    {
        ProviderHint.Apple => AuthProvider.Apple,
        ProviderHint.Google => AuthProvider.Google,
        _ => AuthProvider.Email,
    };
}
