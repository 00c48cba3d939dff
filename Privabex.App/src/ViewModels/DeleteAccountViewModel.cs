using Privabex.App.Logging;
using Privabex.App.Services;

namespace Privabex.App.ViewModels;

/// <summary>
/// The typed-confirmation gate: Delete stays disabled until the confirmation is typed, and while the
/// deletion runs the dialog shows progress and cannot be dismissed. On success it reports
/// <see cref="Deleted"/> so the caller signs out and lands on the welcome page.
/// </summary>
public sealed class DeleteAccountViewModel : ViewModelBase
{
    /// <summary>
    /// The account deletion, awaited on the caller's side. It owns what success means.
    /// </summary>
    private readonly Func<Task<AccountDeletionOutcome>> delete;

    private bool _isBusy;
    private string? _error;
    private string _typed = string.Empty;

    public DeleteAccountViewModel(Func<Task<AccountDeletionOutcome>> delete)
    {
        this.delete = delete ?? throw new ArgumentNullException(nameof(delete));
        DeleteCommand = new RelayCommand(RunAsync, () => CanDelete);
    }

    public string Title => "Delete Account";
    public string Body => "This permanently deletes your account, tasks, projects, notes, friends, sharing data, and the sign-in account behind Todoing.ly.";
    public string Instruction => "Type “delete” to confirm.";
    public string Placeholder => "delete";
    public string Note => "This deletes your Todoing.ly data and sign-in account together. If your session has expired, sign in again and retry deletion.";
    public string CancelLabel => "Cancel";

    public string Typed
    {
        get => _typed;
        set
        {
            // A null value becomes empty, and the flags are recomputed only when the text actually
            // changes.
            if (!SetField(ref _typed, value ?? string.Empty))
            {
                return;
            }

            OnPropertyChanged(nameof(CanDelete));
            DeleteCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanDelete => !_isBusy && AccountCopy.ConfirmsDeletion(_typed);
    public bool CanCancel => !_isBusy;
    public string ConfirmLabel => _isBusy ? "Deleting…" : "Delete My Data & Account";

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetField(ref _isBusy, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanDelete));
            OnPropertyChanged(nameof(CanCancel));
            OnPropertyChanged(nameof(ConfirmLabel));
            DeleteCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>The visible error, or <c>null</c> while there is nothing to report.</summary>
    public string? Error
    {
        get => _error;
        private set
        {
            if (SetField(ref _error, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_error);

    public RelayCommand DeleteCommand { get; }

    /// <summary>Raised when the account is gone, so the host signs out and shows the welcome page.</summary>
    public event Action? Deleted;

    private async Task RunAsync()
    {
        // The check is repeated here because the command can still be invoked after CanDelete has
        // become false.
        if (!CanDelete)
        {
            return;
        }

        // The error is cleared and busy is set on the UI thread before awaiting, which disables
        // both Delete and Cancel.
        await UiDispatcher.InvokeAsync(() => { Error = null; IsBusy = true; });

        AccountDeletionOutcome outcome;
        try
        {
            // ConfigureAwait(false) means the code after this may run off the UI thread, which is
            // why every state change below goes through UiDispatcher.
            outcome = await delete().ConfigureAwait(false);
        }
        catch (Exception ex) // never leave the dialog stuck busy
        {
            AppLog.Warn("account", "The account deletion faulted before it was accepted; nothing was removed.", ex);
            // An exception is treated as Refused, so the finishing block below always runs and
            // clears the busy state.
            outcome = AccountDeletionOutcome.Refused;
        }

        await UiDispatcher.InvokeAsync(() =>
        {
            IsBusy = false;
            // The error is set from the outcome each time, so a success can replace an earlier
            // error.
            Error = AccountCopy.DeleteError(outcome);

            if (outcome == AccountDeletionOutcome.Deleted)
            {
                try
                {
                    Deleted?.Invoke();
                }
                catch
                {
                    // A failing handler must not break the dialog.
                }
            }
        });
    }
}
