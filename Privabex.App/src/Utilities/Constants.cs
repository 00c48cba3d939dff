/*
 * Gathers the app's fixed settings in nested static classes: names, entitlement identifiers, sync
 * limits, service keys and hosts, identity endpoints, web links and paywall text. Most members are
 * compile-time constants. The version and the identity addresses are instead computed at run time,
 * the addresses once, when the Identity class's static fields are initialized.
 */
using System;

namespace Privabex.App.Utilities
{
    public static class Constants
    {
        public const string AppName = "Todoing.ly";
        public const string AppSlug = "privabex";
        public const string BundleId = "example.vendor.privabex";
        public const string InstallChannel = "velopack";

        public const string ProEntitlement = "privabex_pro";
        public const string BundleEntitlement = "bravely_premium";
        public const int OfflineGraceHours = 72;

        /// <summary>
        /// The property pattern rejects both a null and an empty display string, so either case
        /// falls back to "0.1.0".
        /// </summary>
        public static string Version => AppVersionInfo.Display is { Length: > 0 } v ? v : "0.1.0";

        public static class Sync
        {
            public const string SyncBaseUrl = "https://privabex.vendor.example";
            public const string FirebaseWebApiKey = "YOUR_FIREBASE_WEB_API_KEY";
            /// <summary>
            /// The default of 14 lies inside the 1 to 100 range set by the next two bounds; nothing
            /// in this class clamps a value to them.
            /// </summary>
            public const int DefaultUpcomingDays = 14;
            public const int MinUpcomingDays = 1;
            public const int MaxUpcomingDays = 100;
            /// <summary>
            /// This is static readonly rather than const because TimeSpan cannot be a C# constant.
            /// </summary>
            public static readonly TimeSpan StreamPollInterval = TimeSpan.FromSeconds(20L);
        }

        public static class RevenueCat
        {
            public const string ApiKey = "YOUR_REVENUECAT_API_KEY";
            /// <summary>
            /// These hold the same values as the top-level ProEntitlement, BundleEntitlement and
            /// OfflineGraceHours, but they are separate constants, so editing one set leaves the
            /// other unchanged.
            /// </summary>
            public const string ProEntitlement = "privabex_pro";
            public const string BundleEntitlement = "bravely_premium";
            public const string OfferingId = "privabex";
            public const int OfflineGraceHours = 72;

            /// <summary>
            /// Built from the two constants above, with the pro identifier first.
            /// </summary>
            public static readonly string[] ProEntitlementIds = new[]
            {
                ProEntitlement,
                BundleEntitlement,
            };
        }

        public static class Analytics
        {
            public const string PostHogApiKey = "YOUR_POSTHOG_API_KEY";
            public const string PostHogHost = "https://us.i.posthog.com";
        }

        public static class Identity
        {
            /// <summary>
            /// PRIVABEX_IDENTITY_URL, read as the account library reads it, takes the place of an
            /// identity address's host (a stand-in on this machine); the path and query stay. Unset,
            /// the address stands.
            /// </summary>
            public static string At(string url) => BravelyAccount.BravelyConfig.IdentityUrlOverride() is { } b
                ? new Uri(b, new Uri(url).PathAndQuery).ToString() : url;

            public const string AppSlug = "privabex";
            /// <summary>
            /// Each address resolves through At once and is then kept, so an override that appears
            /// afterwards does not change it. PathAndQuery starts with a slash, so any path on the
            /// override is dropped and only its scheme, host and port take effect.
            /// </summary>
            public static readonly string EntitlementsUrl = At("https://identity.vendor.example/api/entitlements");
            public static readonly string CheckoutSessionsUrl = At("https://identity.vendor.example/api/checkout/sessions");
            public static readonly string EntitlementSharesUrl = At("https://identity.vendor.example/api/account/entitlement-shares");
            public static readonly string WhoamiUrl = At("https://identity.vendor.example/api/whoami");
            public static readonly string DiagnosticsUrl = At("https://identity.vendor.example/diagnostics");
            public static readonly string AppEventsUrl = At("https://identity.vendor.example/api/app-events");
            public static readonly string AppDataTokenUrl = At("https://identity.vendor.example/api/app-data-token");
        }

        public static class Links
        {
            public const string MarketingUrl = "https://vendor.example/privabex";
            public const string PrivacyUrl = "https://vendor.example/privacy/privabex";
            public const string TermsUrl = "https://vendor.example/terms/privabex";
            public const string SupportUrl = "https://vendor.example/contact?app=privabex";
            public const string ReportIssueUrl = "https://vendor.example/contact?app=privabex&topic=bug";
            public const string ManageFallbackUrl = "https://vendor.example/account";
        }

        public static class Plans
        {
            // What the paywall sells.
            public const string MonthlyPlanKey = "monthly";
            public const string AnnualPlanKey = "annual";
            public const string LifetimePlanKey = "lifetime";

            /// <summary>
            /// Prices and captions are display text, not numeric amounts.
            /// </summary>
            public const string MonthlyPrice = "$0 for 7 days, then $9.99/mo";
            public const string MonthlyCaption = "cancel anytime";
            public const string AnnualPrice = "$95.99/yr";
            /// <summary>
            /// The monthly figure is written out rather than derived from AnnualPrice: 95.99 / 12
            /// is about 7.9992, shown here as $7.99.
            /// </summary>
            public const string AnnualCaption = "$7.99/mo, billed yearly";
            public const string LifetimePrice = "$399 lifetime";
            public const string LifetimeCaption = "pay once, yours forever";

            public const string AnnualBadge = "Best value";

            /// <summary>
            /// This refers to MonthlyPlanKey rather than repeating its text, so it follows that key
            /// if its value changes.
            /// </summary>
            public const string DefaultPlanKey = MonthlyPlanKey;
            public const string DefaultButton = "Continue";
        }
    }
}
