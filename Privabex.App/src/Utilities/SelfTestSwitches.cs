namespace Privabex.App.Utilities;

/// <summary>
/// Command-line switches for the built-in UI self-tests.
/// </summary>
public static class SelfTestSwitches
{
  public const string Views = "--selftest-views";
  public const string Links = "--selftest-links";
  public const string SmartInput = "--selftest-smart-input";

  /// <summary>
  /// Whether this build compiles the built-in self-tests in at all. When false, <see cref="IsRequested"/> always returns false,
  /// whatever the command line contains.
  /// </summary>
  public static bool Available =>
#if SELFTEST
    true;
#else
    false;
#endif

  /// <summary>Whether the given argument list asks for the named self-test. Always false in a build that doesn't compile self-tests in (see <see cref="Available"/>).</summary>
  public static bool IsRequested(string[] args, string switchName)
  {
    if (!Available || args is null)
      return false;

    foreach (var arg in args)
      if (string.Equals(arg, switchName, StringComparison.Ordinal))
        return true;

    return false;
  }
}
