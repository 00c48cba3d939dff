using System.Globalization;
using System.Linq;

namespace Privabex.App.Logging;

/// <summary>
/// The failure log of the money and sign-in paths: one Diagnostic Log warning per failed sign-in,
/// checkout or activation, with its facts as key=value pairs. Server error text and exception
/// messages go here, never to the user.
/// </summary>
public static class FailureLog
{
    public static void Auth(IReadOnlyDictionary<string, object?> facts) => Write("auth", facts);

    public static void Checkout(IReadOnlyDictionary<string, object?> facts) => Write("checkout", facts);

    public static void Activation(IReadOnlyDictionary<string, object?> facts) => Write("activation", facts);

    private static void Write(string kind, IReadOnlyDictionary<string, object?> facts) =>
        AppLog.Warn("failure." + kind, string.Join(" ", facts.Select(f =>
            f.Key + "=" + Convert.ToString(f.Value, CultureInfo.InvariantCulture))));
}
