using BravelyAccount.Onboarding;

namespace BravelyAccount;

/// <summary>
/// The last access state derived from resolved evidence. It only records: Observe hands back the
/// state it was given, so an unresolved read never inherits an earlier verdict.
/// </summary>
internal sealed class BravelyAccessVerdict
{
    private AccessState current = AccessState.Unknown;

    public AccessState Current => Volatile.Read(ref current);

    public bool HasVerdict => Current.Kind != AccessStateKind.Unknown;

    public AccessState Observe(AccessState derived)
    {
        if (derived.Kind != AccessStateKind.Unknown)
            Volatile.Write(ref current, derived);
        return derived;
    }
}
