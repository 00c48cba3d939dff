/*
 * Tests GtkUi's colour helpers and UiDispatcher, with no display needed. Rgba reads eight hex
 * digits as alpha first and then red, green and blue, and treats six digits as opaque. IsDarkColor
 * judges only the colour digits. UiDispatcher.Post hands every action to the callback given to
 * Initialize, even when called on the current thread.
 */
namespace Privabex.Tests.Gtk;

using System.Collections.Concurrent;
using BravelyAccountGtk;

[TestClass]
public sealed class GtkUiTests
{
    /// <summary>Gdk.RGBA is allocated by GLib and released through Gdk; no display is needed.</summary>
    [ClassInitialize]
    public static void LoadBindings(TestContext _) => Gdk.Module.Initialize();

    [TestMethod]
    public void Rgba_ReadsAlphaFirstEightDigitsAndOpaqueSixDigits()
    {
        var translucent = GtkUi.Rgba("#14FFFFFF");
        // 0x14 / 255 is about 0.0784, checked to within 1e-4.
        Assert.AreEqual(0x14 / 255f, translucent.Alpha, 1e-4);
        Assert.AreEqual(1f, translucent.Red, 1e-4);

        var opaque = GtkUi.Rgba("#2563EB");
        Assert.AreEqual(1f, opaque.Alpha, 1e-4);
        Assert.AreEqual(0x25 / 255f, opaque.Red, 1e-4);
        Assert.AreEqual(0xEB / 255f, opaque.Blue, 1e-4);
    }

    [TestMethod]
    public void IsDarkColor_JudgesTheColourNotTheAlphaPair()
    {
        // "#FF000000" is opaque black and counts as dark, while "#14FFFFFF" is nearly transparent
        // white and does not, so the leading alpha pair does not affect the result.
        Assert.IsTrue(GtkUi.IsDarkColor("#FF000000"));
        Assert.IsTrue(GtkUi.IsDarkColor("#14161B"));
        Assert.IsFalse(GtkUi.IsDarkColor("#14FFFFFF"));
        Assert.IsFalse(GtkUi.IsDarkColor("#F7F7F8"));
    }

    [TestMethod]
    public void UiDispatcher_QueuesOnTheUiThreadToo_SoOneTurnsChangesMeetInOnePost()
    {
        var queued = new ConcurrentQueue<Action>();
        UiDispatcher.Initialize(queued.Enqueue);
        int runs = 0;

        UiDispatcher.Post(() => runs++);
        var other = new Thread(() => UiDispatcher.Post(() => runs++));
        other.Start();
        other.Join();
        // runs is still 0, so Post queued the action instead of running it on the test thread.
        Assert.AreEqual(0, runs);
        Assert.AreEqual(2, queued.Count);
        while (queued.TryDequeue(out var pending)) pending();
        Assert.AreEqual(2, runs);
    }
}
