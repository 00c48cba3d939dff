using System.Globalization;
using BravelyAccount.Offer;

namespace BravelyAccount.Onboarding;

/// <summary>The onboarding and offer lines built from the app's name, its prices and the trial's time left.</summary>
public static class OnboardingCopy
{
    public static string HookTitle(string appName) => appName + " Pro";

    public static string AnnualPitch(string appName) => appName + " and every Bravely app, billed yearly";

    public static string LifetimePitch(string appName) => appName + " and every Bravely app, paid once";

    /// <summary>The annual-savings line under a monthly door; null when the prices cannot be compared.</summary>
    public static string? AnnualNudge(OfferPrices prices) =>
        AnnualSavingPercent(prices) is { } percent ? $"Save {percent}% with annual billing" : null;

    /// <summary>The annual door's badge for a recurring-value app: its saving over monthly.</summary>
    public static string AnnualBadgeRva(OfferPrices prices) =>
        AnnualSavingPercent(prices) is { } percent ? $"SAVE {percent}%" : "BEST VALUE";

    /// <summary>The trial's time left, in days while a day or more remains, then hours, then minutes.</summary>
    public static string ChipText(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero) return "Trial ended";
        if (remaining.TotalDays >= 1) return Plural((int)Math.Ceiling(remaining.TotalDays), "day") + " left in your trial";
        if (remaining.TotalHours >= 1) return Plural((int)Math.Ceiling(remaining.TotalHours), "hour") + " left in your trial";
        return Plural((int)Math.Max(1, Math.Ceiling(remaining.TotalMinutes)), "minute") + " left in your trial";
    }

    private static string Plural(int count, string unit) => count + " " + unit + (count == 1 ? "" : "s");

    /// <summary>How much a year billed annually saves over twelve months, in whole percent.</summary>
    private static int? AnnualSavingPercent(OfferPrices prices)
    {
        if (Amount(prices.MonthlyDisplay) is not { } monthly || Amount(prices.AnnualDisplay) is not { } annual || monthly <= 0)
            return null;
        var percent = (int)Math.Round((1 - annual / (monthly * 12)) * 100);
        return percent > 0 ? percent : null;
    }

    private static decimal? Amount(string display)
    {
        var digits = new string(display.Where(c => char.IsDigit(c) || c == '.').ToArray());
        return decimal.TryParse(digits, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
    }
}
