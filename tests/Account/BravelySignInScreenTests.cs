/*
 * Checks BravelySignInScreen without opening a window. Each provider button must raise
 * ProviderTapped with its own hint, and the screen's properties must show one panel by priority:
 * busy, then offline, then signed-in, then providers. Buttons are found by their exact label in
 * the logical tree, so renaming a label breaks these lookups.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BravelyAccount;
using BravelyAccountAvalonia;

namespace Privabex.Tests.Account;

[TestClass]
public sealed class BravelySignInScreenTests
{
    /// <summary>
    /// Single throws when no button, or more than one, has the label.
    /// </summary>
    private static Button ButtonNamed(BravelySignInScreen screen, string label) =>
        screen.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == label);

    /// <summary>
    /// Visibility is read from the button's parent, so the test follows the panel holding the
    /// button, not the button's own flag.
    /// </summary>
    private static bool Shown(Control control) => ((Control)control.Parent!).IsVisible;

    [TestMethod]
    public void ProviderButtons_RaiseTheirHint()
    {
        var screen = new BravelySignInScreen();
        var hints = new List<OAuthClient.ProviderHint>();
        screen.ProviderTapped += (_, hint) => hints.Add(hint);

        foreach (var label in new[] { "Continue with Apple", "Continue with Google", "Continue with email" })
            ButtonNamed(screen, label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        CollectionAssert.AreEqual(
            new[] { OAuthClient.ProviderHint.Apple, OAuthClient.ProviderHint.Google, OAuthClient.ProviderHint.Email },
            hints);
    }

    [TestMethod]
    public void OneStateShows_BusyThenOfflineThenSignedInThenProviders()
    {
        // With only an error message set, the provider buttons and Try again are shown.
        var screen = new BravelySignInScreen { ErrorMessage = "Sign-in failed." };
        var apple = ButtonNamed(screen, "Continue with Apple");
        var tryAgain = ButtonNamed(screen, "Try again");
        var continueToPlans = ButtonNamed(screen, "Continue");
        var retry = ButtonNamed(screen, "Retry");
        Assert.IsTrue(Shown(apple) && Shown(tryAgain) && !Shown(continueToPlans) && !Shown(retry));

        // Setting a signed-in address hides the providers and the retry prompt and shows Continue.
        screen.SignedInEmail = "alice@example.com";
        Assert.IsTrue(!Shown(apple) && !Shown(tryAgain) && Shown(continueToPlans) && !Shown(retry));

        // Offline outranks signed-in: Retry shows and Continue hides.
        screen.IsOffline = true;
        Assert.IsTrue(!Shown(apple) && !Shown(continueToPlans) && Shown(retry));

        // Busy hides all four buttons, whatever else is set.
        screen.IsBusy = true;
        Assert.IsTrue(!Shown(apple) && !Shown(tryAgain) && !Shown(continueToPlans) && !Shown(retry));
    }
}
