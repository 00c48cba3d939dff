using System;
using System.Threading.Tasks;

namespace Privabex.App.ViewModels;

/// <summary>
/// A diagnostic report's modal content: whether the report succeeded, its short code,
/// the server error (null when there is none) and the retry action.
/// </summary>
public sealed record DiagnosticReportModalRequest(
    bool Success, string ShortCode, string? ServerError, Func<Task> RetryAsync);
