/*
 * Values the program remembers between runs that are not user settings: the activation and trial
 * state, the rate prompt and the windows left shrunk. Saved as cache.json beside settings.json,
 * with the same System.Text.Json options, on every real change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using NLog;

namespace BriroTix
{
    public class Cache
    {
        static readonly Logger Logger = LogManager.GetLogger("CACHE");

        /// <summary>
        /// In sync mode (the admin helper) the cache is read but never written, as Settings in
        /// ReadOnlyMode.
        /// </summary>
        public static bool SyncMode { get; set; }
        public static Cache Values { get; private set; } = new Cache();
        static string FilePath => Path.Combine(Settings.FolderPath, "cache.json");
        static bool isLoading;

        /// <summary>
        /// A missing or unreadable file leaves the defaults.
        /// </summary>
        public static void Load()
        {
            isLoading = true;
            try
            {
                if (File.Exists(FilePath))
                    Values = JsonSerializer.Deserialize<Cache>(File.ReadAllText(FilePath, Encoding.UTF8), Settings.SerializerOptions) ?? new Cache();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                Values = new Cache();
            }
            finally
            {
                isLoading = false;
            }
        }

        public static void Save()
        {
            if (SyncMode || isLoading)
                return;
            SettingsFileWriter.Write(FilePath, JsonSerializer.Serialize(Values, Settings.SerializerOptions));
        }

        public rYy Activation { get; set; } = new rYy();
        public TrialActivationType TrialActivation { get; set; } = new TrialActivationType();
        public OtherType Other { get; set; } = new OtherType();
        public ShrinkFeatureType ShrinkFeature { get; set; } = new ShrinkFeatureType();

        public void DeleteActivationCache()
        {
            Activation = new rYy();
            Save();
        }

        public class Section
        {
            protected void SetValue<T>(T value, ref T field)
            {
                if (EqualityComparer<T>.Default.Equals(field, value))
                    return;
                field = value;
                Save();
            }
        }

        /// <summary>
        /// The activation section (its callers name the type rYy).
        /// </summary>
        public class rYy : Section
        {
            public enum LicenseKeyIssueType
            {
                Undefined,
                VersionTimeExpired,
                UserLimitReached,
                LoginRequired,
                LicenseNotFound,
                DeActivated,
                ComputerLimitReached,
                Unknown,
            }

            public LicenseKeyIssueType LicenseKeyIssue { get => licenseKeyIssue; set => SetValue(value, ref licenseKeyIssue); }
            public string LicenseKeyUnknownIssueCode { get => licenseKeyUnknownIssueCode; set => SetValue(value, ref licenseKeyUnknownIssueCode); }
            public string ActivationLastCheckTime { get => activationLastCheckTime; set => SetValue(value, ref activationLastCheckTime); }
            public bool Validated { get => validated; set => SetValue(value, ref validated); }
            public DateTime? LicenseKeyMaxVersionTime { get => licenseKeyMaxVersionTime; set => SetValue(value, ref licenseKeyMaxVersionTime); }
            public int? LicenseKeyMaxUsers { get => licenseKeyMaxUsers; set => SetValue(value, ref licenseKeyMaxUsers); }
            public int? LicenseKeyMaxComputers { get => licenseKeyMaxComputers; set => SetValue(value, ref licenseKeyMaxComputers); }
            public bool IsTrialMode { get => isTrialMode; set => SetValue(value, ref isTrialMode); }
            public string LoginEmail { get => loginEmail; set => SetValue(value, ref loginEmail); }
            public bool IsSubscriptionLicenseKey { get => isSubscriptionLicenseKey; set => SetValue(value, ref isSubscriptionLicenseKey); }
            public bool IsLicenseCached { get => isLicenseCached; set => SetValue(value, ref isLicenseCached); }
            public bool IsFullVersion { get => isFullVersion; set => SetValue(value, ref isFullVersion); }
            public int DaysLeft { get => daysLeft; set => SetValue(value, ref daysLeft); }

            private LicenseKeyIssueType licenseKeyIssue;
            private string licenseKeyUnknownIssueCode, activationLastCheckTime, loginEmail;
            private bool validated, isTrialMode, isSubscriptionLicenseKey, isLicenseCached, isFullVersion;
            private DateTime? licenseKeyMaxVersionTime;
            private int? licenseKeyMaxUsers, licenseKeyMaxComputers;
            private int daysLeft;
        }

        public class TrialActivationType : Section
        {
            public DateTime? CachedTrialStartDate { get => cachedTrialStartDate; set => SetValue(value, ref cachedTrialStartDate); }
            public DateTime? TrialLastCheckTime { get => trialLastCheckTime; set => SetValue(value, ref trialLastCheckTime); }
            public int MinutesAllowed { get => minutesAllowed; set => SetValue(value, ref minutesAllowed); }
            public DateTime? TrialTimerExpireTime { get => trialTimerExpireTime; set => SetValue(value, ref trialTimerExpireTime); }
            public DateTime? TrialTimerExpireDay { get => trialTimerExpireDay; set => SetValue(value, ref trialTimerExpireDay); }
            public bool PromotionAvailable { get => promotionAvailable; set => SetValue(value, ref promotionAvailable); }
            public int PromotionPercentage { get => promotionPercentage; set => SetValue(value, ref promotionPercentage); }
            public int PromotionProductId { get => promotionProductId; set => SetValue(value, ref promotionProductId); }
            public bool SuggestUserPromotion { get => suggestUserPromotion; set => SetValue(value, ref suggestUserPromotion); }

            private DateTime? cachedTrialStartDate, trialLastCheckTime, trialTimerExpireTime, trialTimerExpireDay;
            private int minutesAllowed, promotionPercentage, promotionProductId;
            private bool promotionAvailable;
            private bool suggestUserPromotion = true;
        }

        public class OtherType : Section
        {
            public DateTime? LastAskRateTime { get => lastAskRateTime; set => SetValue(value, ref lastAskRateTime); }
            public bool AskedToRate { get => askedToRate; set => SetValue(value, ref askedToRate); }
            public bool DontAskRateAgain { get => dontAskRateAgain; set => SetValue(value, ref dontAskRateAgain); }

            private DateTime? lastAskRateTime;
            private bool askedToRate, dontAskRateAgain;
        }

        /// <summary>
        /// The AppKeys of the windows that were shrunk, so they can be shrunk again when they
        /// show up after a restart.
        /// </summary>
        public class ShrinkFeatureType
        {
            public HashSet<string> Processes { get; set; } = new HashSet<string>();

            /// <summary>Removes the AppKey.</summary>
            public void RemoveProcess(string appKey)
            {
                if (Processes.Remove(appKey))
                    Save();
            }
            /// <summary>Adds the AppKey.</summary>
            public void AddProcess(string appKey)
            {
                if (Processes.Add(appKey))
                    Save();
            }
        }
    }
}
