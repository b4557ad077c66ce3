using HttpWebExtensions;
using D4OB = LicenseModels.ActivationState;
using System;
using Unclassified.TxLib;

namespace fdb
{
    public static class edo
    {
        /// <summary>
        /// An issue code, when present, wins over the other checks. Its values go to ld9 by
        /// position, so their order must match its parameters.
        /// </summary>
        public static string bdt(this Monitoring.IMonitorWindow status)
        {
            if (status.GetActivationIssue().HasValue)
            {
                return status.GetActivationIssue().ld9(status.GetUnknownIssueCode(), status.GetLicenseMaxVersionTime(), status.GetLicenseMaxComputers(), status.GetLicenseMaxUsers());
            }
            // Reached only when there is no issue code. Any other state gets a fixed code so the
            // message can still be traced.
            if (status.IsLicenseKeyStored() && !status.IsVisible())
            {
                return Tx.T("_COULD_NOT_VALIDATE_KEY_TEXT_");
            }
            return string.Format(Tx.T("Unknown license issue code _"), "PERP5");
        }

        /// <summary>
        /// Checks run from the most basic failure outward: connection first, then HTTP status, then
        /// issue code, then key validity.
        /// </summary>
        public static string GdE(this BriroTix.Licensing.BriroTixAccountHelper.LicenseVerificationResult result)
        {
            if (result.IsConnectionError)
            {
                return Tx.T("_FAILURE_TEXT_LICENSE_INTERNET_CONNECTION_");
            }
            // Any status outside 200–299 is reported, and the status value goes into the message.
            if (!result.StatusCode.IsSuccessStatus())
            {
                return string.Format(Tx.T("_FAILURE_TEXT_LICENSE_SERVER_ERROR_"), result.StatusCode);
            }
            if (result.Issue.HasValue)
            {
                return result.Issue.ld9(result.UnknownIssueCode, result.MaxVersionTime, result.MaxComputers, result.MaxUsers);
            }
            if (!result.Validated)
            {
                return Tx.T("_COULD_NOT_VALIDATE_KEY_TEXT_");
            }
            return string.Format(Tx.T("Unknown license issue code _"), "DQJ0S");
        }

        /// <summary>
        /// Undefined maps to null, and wd1 maps null back to Undefined, so the two switches must
        /// stay in step. Values not listed, including Unknown, become D4OB.Unknown.
        /// </summary>
        public static D4OB? Hds(this BriroTix.Cache.rYy.LicenseKeyIssueType issueType)
        {
            switch (issueType)
            {
                case BriroTix.Cache.rYy.LicenseKeyIssueType.Undefined:
                    return null;
                case BriroTix.Cache.rYy.LicenseKeyIssueType.LicenseNotFound:
                    return D4OB.LicenseNotFound;
                case BriroTix.Cache.rYy.LicenseKeyIssueType.DeActivated:
                    return D4OB.DeActivated;
                case BriroTix.Cache.rYy.LicenseKeyIssueType.VersionTimeExpired:
                    return D4OB.VersionTimeExpired;
                case BriroTix.Cache.rYy.LicenseKeyIssueType.ComputerLimitReached:
                    return D4OB.ComputerLimitReached;
                case BriroTix.Cache.rYy.LicenseKeyIssueType.UserLimitReached:
                    return D4OB.UserLimitReached;
                case BriroTix.Cache.rYy.LicenseKeyIssueType.LoginRequired:
                    return D4OB.LoginRequired;
            }
            return D4OB.Unknown;
        }

        public static BriroTix.Cache.rYy.LicenseKeyIssueType wd1(this D4OB? issue)
        {
            if (!issue.HasValue)
            {
                return BriroTix.Cache.rYy.LicenseKeyIssueType.Undefined;
            }
            switch (issue.Value)
            {
                // Falls through to the Unknown result below, the same as any unlisted value.
                case D4OB.Unknown:
                    break;
                case D4OB.LicenseNotFound:
                    return BriroTix.Cache.rYy.LicenseKeyIssueType.LicenseNotFound;
                case D4OB.DeActivated:
                    return BriroTix.Cache.rYy.LicenseKeyIssueType.DeActivated;
                case D4OB.VersionTimeExpired:
                    return BriroTix.Cache.rYy.LicenseKeyIssueType.VersionTimeExpired;
                case D4OB.ComputerLimitReached:
                    return BriroTix.Cache.rYy.LicenseKeyIssueType.ComputerLimitReached;
                case D4OB.UserLimitReached:
                    return BriroTix.Cache.rYy.LicenseKeyIssueType.UserLimitReached;
                case D4OB.LoginRequired:
                    return BriroTix.Cache.rYy.LicenseKeyIssueType.LoginRequired;
            }
            return BriroTix.Cache.rYy.LicenseKeyIssueType.Unknown;
        }

        /// <summary>
        /// Null gives the generic unknown text. A null versionExpiry is formatted as an empty
        /// string.
        /// </summary>
        public static string ld9(this D4OB? issue, string unexpectedCode, DateTime? versionExpiry, int deviceLimit, int userLimit)
        {
            if(issue == null)
            {
                return Tx.T("_ACTIVATION_ISSUE_UNEXPECTED_UKNOWN_");
            }
            switch(issue.Value)
            {
                case D4OB.LicenseNotFound:
                    return Tx.T("_ACTIVATION_ISSUE_LICENSE_NOT_FOUND_OR_PIRATED_");
                case D4OB.DeActivated:
                    return Tx.T("_ACTIVATION_ISSUE_DEACTIVATED_");
                case D4OB.VersionTimeExpired:
                    return string.Format(Tx.T("_ACTIVATION_ISSUE_VERSION_TIME_EXPIRED_"), versionExpiry);
                case D4OB.ComputerLimitReached:
                    return string.Format(Tx.T("_ACTIVATION_ISSUE_MAX_DEVICES_LIMIT_"), deviceLimit);
                case D4OB.UserLimitReached:
                    return string.Format(Tx.T("_ACTIVATION_ISSUE_USER_LIMIT_REACHED_"), userLimit);
                case D4OB.LoginRequired:
                    return Tx.T("_ACTIVATION_ISSUE_LOGIN_NEEDED_");
                case D4OB.Unknown:
                    // A fixed code stands in when no unexpected code was supplied.
                    return string.Format(Tx.T("_ACTIVATION_ISSUE_UNEXPECTED_"), unexpectedCode ?? "D9IN4");
            }
            
            // Reached only for values outside the named members, such as an integer cast to the
            // enum.
            Log.ErrorCode("BS27B");
            return string.Format(Tx.T("_ACTIVATION_ISSUE_UNEXPECTED_"), "BS27B");
        }

        private static readonly Logging.AppLogger Log = new Logging.AppLogger("IB6TH");
    }
}
