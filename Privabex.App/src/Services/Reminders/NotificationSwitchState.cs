namespace Privabex.App.Services.Reminders
{
    /// <summary>
    /// Pure view state: the user's own choice and the system permission combine into what the
    /// switch shows and what a tap does.
    /// </summary>
    public sealed record NotificationSwitchState(
        bool IsOn,
        bool DisplayedOn,
        bool ShowBlockedCaption,
        NotificationSwitchTap Tap)
    {
        public static NotificationSwitchState For(bool choice, NotificationOsStatus os)
        {
            // Provisional permission counts as granted, so it shows the same as Allowed.
            bool granted = os == NotificationOsStatus.Allowed || os == NotificationOsStatus.Provisional;
            bool displayedOn = choice && granted;

            NotificationSwitchTap tap;

            // Reaching TurnsOff needs both the choice and a grant; a choice made while permission
            // is missing falls through to the branches below.
            if (choice && displayedOn)
            {
                tap = NotificationSwitchTap.TurnsOff;
            }
            else if (granted)
            {
                tap = NotificationSwitchTap.TurnsOn;
            }
            else
            {
                // Only Refused gets its own message; every other non-granted status gets
                // Prompts.
                tap = os == NotificationOsStatus.Refused
                    ? NotificationSwitchTap.OpensDialog
                    : NotificationSwitchTap.Prompts;
            }

            return new NotificationSwitchState(
                IsOn: displayedOn,
                DisplayedOn: displayedOn,
                ShowBlockedCaption: choice && os == NotificationOsStatus.Refused,
                Tap: tap);
        }
    }
}
