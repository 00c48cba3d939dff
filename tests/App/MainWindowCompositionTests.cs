using BravelyAccount;
using Privabex.App.Utilities;
using Privabex.App.ViewModels;

namespace Privabex.Tests.App;

[TestClass]
public sealed class MainWindowCompositionTests
{
    private sealed class MemoryStorage : IBravelyStorage
    {
        private readonly Dictionary<string, byte[]> _values = new();
        public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default) { _values[key] = value; return Task.CompletedTask; }
        public Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default) => Task.FromResult(_values.GetValueOrDefault(key));
        public Task RemoveSecretAsync(string key, CancellationToken ct = default) { _values.Remove(key); return Task.CompletedTask; }
    }

    private sealed class TestPlatform(string configDir) : IPlatform
    {
        private readonly MemoryStorage _storage = new();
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

    [TestMethod]
    public async Task AFreshSignedOutStartShowsWelcomeThenSignIn()
    {
        var dir = Directory.CreateTempSubdirectory("privabex-shell-").FullName;
        try
        {
            var vm = new MainWindowViewModel(new TestPlatform(dir));
            await vm.InitializeAsync();
            Assert.AreEqual(ShellScreen.Welcome, vm.Screen);

            await vm.CompleteWelcomeAsync();
            Assert.AreEqual(ShellScreen.SignIn, vm.Screen);
            Assert.IsInstanceOfType<SignInViewModel>(vm.OverlayViewModel);
            Assert.IsNull(vm.HeadData, "no data session without an account");
            Assert.IsFalse(vm.OpenSettingsCommand.CanExecute(null));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
