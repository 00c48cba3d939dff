/*
 * Fixed user-facing strings for sending a diagnostic report, grouped into label, in-progress,
 * success and failure text.
 */
namespace BravelyAccount.Diagnostics;

/// <summary>
/// Because these strings are const, they are copied into any assembly that uses them, so edits need
/// those assemblies rebuilt.
/// </summary>
public static class ManualReportCopy
{
    public const string Label = "Send Diagnostic Report";

    public const string Sending = "Sending…";

    public const string SentTitle = "Diagnostic report sent";
    public const string SentBody = "Share this code with support so we can find your report:";
    public const string CopyCode = "Copy code";
    public const string Copied = "Copied";
    public const string Done = "Done";

    public const string FailedTitle = "Couldn't send diagnostic report";
    public const string FailedFallback = "Something went wrong. Please try again.";
    public const string TryAgain = "Try again";
}
