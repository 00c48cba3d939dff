/*
 * Declares the diagnostics result enums and an interface for checking access to a UI thread and
 * posting work to it.
 */
using BravelyAccount;
using BravelyAccount.Onboarding;
using System.Collections.Concurrent;

namespace BravelyAccount.Diagnostics;

public enum ConsentToggleResult
{
    Updated,
    NeedsOptOutNote,
    NeedsEuOptInNote,
}

public enum BreadcrumbVerdict
{
    Kept,
    Skipped,
    Rejected,
}

public interface IUiThreadInvoker
{
    bool CheckAccess();
    bool Post(Action action);
}
