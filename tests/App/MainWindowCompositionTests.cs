using System.ComponentModel;
using System.Net.Http.Json;
using BravelyAccount;
using BravelyAccount.Onboarding;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Privabex.App.Services;
using Privabex.App.Utilities;
using Privabex.App.ViewModels;
using Privabex.Stubs;
using Privabex.Stubs.Sync;
using Privabex.Tests.Account;

namespace Privabex.Tests.App;

/// <summary>The shell as the program composes it, against the running stand-ins.</summary>
[TestClass]
public sealed class MainWindowCompositionTests
{
    private sealed class TestPlatform(string configDir) : IPlatform
    {
        private readonly StorageTransactionTests.PlainStorage _storage = new();
        public string PlatformName => "test";
        public string DiagnosticsClientKind => "privabex-test";
        public string ConfigDir => configDir;
        public IBravelyStorage CreateSecretStorage() => _storage;
        public string? StableChannel => null;
        public string BetaChannel => "beta";
        public string FeedBaseUrl => "http://127.0.0.1:1/feed/";
        public string? FeedOverrideEnvVar => null;
        public AuthScheme PreferredAuthScheme => AuthScheme.BravelyHosted;
        public bool OpenUrl(string url) => false;
    }

    /// <summary>The first-run tour as a person who skips every step.</summary>
    private sealed class SkippingHost : IOnboardingHost
    {
        public void Resize(OnboardingStepSize size) { }
        public Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct) => Task.FromResult(ExperienceStepOutcome.Skipped);
        public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct) => Task.CompletedTask;
        public AnchorRect? AnchorFrame(AnchorRef anchor) => null;
        public void Dismiss() { }
    }

    private string _dir = "";
    private WebApplication _server = null!;
    private string _url = "";
    private readonly Dictionary<string, string?> _savedEnv = new();

    [TestInitialize]
    public async Task StartAsync()
    {
        _dir = Directory.CreateTempSubdirectory("privabex-shell-").FullName;
        _server = StubServer.Create(["0", "--Logging:LogLevel:Default=Warning"]);
        await _server.StartAsync();
        _url = _server.Urls.First();
        // The library opens the sign-in address with xdg-open; here that is the stand-in browser,
        // signing in the person PRIVABEX_STUB_USER names.
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs", "browser", "browser"))) repo = Path.GetDirectoryName(repo)!;
        File.CreateSymbolicLink(Path.Combine(_dir, "xdg-open"), Path.Combine(repo, "stubs", "browser", "browser"));
        foreach (var (name, value) in new[] { ("PRIVABEX_IDENTITY_URL", _url), ("PRIVABEX_SYNC_URL", _url),
            ("PRIVABEX_STUB_USER", "ann@example.test"), ("PATH", _dir + ":" + Environment.GetEnvironmentVariable("PATH")) })
        {
            _savedEnv[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    [TestCleanup]
    public async Task StopAsync()
    {
        foreach (var (name, value) in _savedEnv) Environment.SetEnvironmentVariable(name, value);
        await _server.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>Waits for the shell to say it reached the state: the routes run on after the calls return.</summary>
    private static async Task Until(MainWindowViewModel vm, Func<bool> reached)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        PropertyChangedEventHandler check = (_, _) => { if (reached()) done.TrySetResult(); };
        vm.PropertyChanged += check;
        try
        {
            check(vm, new PropertyChangedEventArgs(null));
            await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            vm.PropertyChanged -= check;
        }
    }

    private static Task Reach(MainWindowViewModel vm, ShellScreen screen) => Until(vm, () => vm.Screen == screen);

    [TestMethod]
    public async Task AFreshSignedOutStartShowsWelcomeThenSignIn()
    {
        var platform = new TestPlatform(_dir);
        var vm = new MainWindowViewModel(platform);
        await vm.InitializeAsync();
        Assert.AreEqual(ShellScreen.Welcome, vm.Screen);

        await vm.CompleteWelcomeAsync();
        Assert.AreEqual(ShellScreen.SignIn, vm.Screen);
        Assert.IsInstanceOfType<SignInViewModel>(vm.OverlayViewModel);
        Assert.IsNull(vm.HeadData, "no data session without an account");
        Assert.IsFalse(vm.OpenSettingsCommand.CanExecute(null));

        // The next start, Welcome seen, goes straight to sign-in.
        var next = new MainWindowViewModel(platform);
        await next.InitializeAsync();
        Assert.AreEqual(ShellScreen.SignIn, next.Screen);
    }

    /// <summary>
    /// The whole way in: a first sign-in opens the app under the tour with adding shut; after the
    /// tour an account without a plan is offered the plans; the test's own grant lets it into
    /// Main; the draft typed during the tour is added from the bar and lands in Today; signing
    /// out ends the data session.
    /// </summary>
    [TestMethod]
    public async Task SignInPlansGrantMainAndSignOut()
    {
        var (vm, addEnabled) = await SignInAndBuyAsync();

        Assert.IsTrue(addEnabled, "the draft typed during the tour can be added once the purchase lands");
        Assert.IsTrue(await vm.SubmitQuickAddAsync());
        Assert.AreEqual("", vm.QuickAddText);
        Assert.AreEqual(SidebarSection.Today, vm.SelectedSection);
        Assert.IsTrue(vm.Tasks.Any(t => t.Model.Title == "Buy milk"));

        vm.OpenSettingsCommand.Execute(null);
        await Reach(vm, ShellScreen.Settings);
        ((SettingsViewModel)vm.OverlayViewModel).SignOutCommand.Execute(null);
        await Reach(vm, ShellScreen.SignIn);
        Assert.IsNull(vm.HeadData);
        Assert.AreEqual(0, vm.Tasks.Count);
    }

    /// <summary>Deleting the account closes it, then purges its synced data on the sync stand-in
    /// with the app-data token taken before the close, and returns to Welcome.</summary>
    [TestMethod]
    public async Task DeleteAccountPurgesTheSyncedData()
    {
        var (vm, _) = await SignInAndBuyAsync();
        Assert.IsTrue(await vm.SubmitQuickAddAsync());
        var sync = _server.Services.GetRequiredService<SyncState>();
        var uid = vm.HeadData!.DataUid!;
        string Synced() { lock (sync.Gate) return sync.Snapshot(uid)["docs"]!.ToJsonString(); }
        // The send may still be on its way when the add returns.
        for (var i = 0; i < 100 && !Synced().Contains("Buy milk"); i++) await Task.Delay(100);
        StringAssert.Contains(Synced(), "Buy milk");

        var prompt = vm.CreateDeleteAccount();
        prompt.Typed = "delete";
        prompt.DeleteCommand.Execute(null);
        await Reach(vm, ShellScreen.Welcome);
        Assert.IsFalse(Synced().Contains("Buy milk"), "the purge was refused");
    }

    /// <summary>The way in, with "Buy milk today" typed during the tour; whether the bar's Add is
    /// on after the purchase, as the command's last change left it.</summary>
    private async Task<(MainWindowViewModel Vm, bool AddEnabled)> SignInAndBuyAsync()
    {
        var vm = new MainWindowViewModel(new TestPlatform(_dir));
        await vm.InitializeAsync();
        await vm.CompleteWelcomeAsync();
        await ((SignInViewModel)vm.OverlayViewModel).SignInAsync(AuthProvider.Email);
        await Reach(vm, ShellScreen.Main);
        Assert.IsTrue(vm.ExperiencePending);
        Assert.IsFalse(vm.QuickAddCommand.CanExecute(null));
        var addEnabled = false;
        vm.QuickAddCommand.CanExecuteChanged += (_, _) => addEnabled = vm.QuickAddCommand.CanExecute(null);
        vm.QuickAddText = "Buy milk today";

        vm.AttachOnboardingHost(new SkippingHost());
        vm.StartPendingExperience();
        await Until(vm, () => vm.OverlayViewModel is SignInViewModel);
        var card = (SignInViewModel)vm.OverlayViewModel;
        Assert.IsTrue(card.IsAccountAware);
        card.ContinueToPlans();
        await Reach(vm, ShellScreen.Paywall);

        using var http = new HttpClient { BaseAddress = new Uri(_url) };
        (await http.PostAsJsonAsync("/test/grant", new { email = "ann@example.test", app_slug = "privabex" })).EnsureSuccessStatusCode();
        await vm.Money!.ConfirmOnOpenAsync();
        await Reach(vm, ShellScreen.Main);
        Assert.IsNotNull(vm.HeadData);
        return (vm, addEnabled);
    }
}
