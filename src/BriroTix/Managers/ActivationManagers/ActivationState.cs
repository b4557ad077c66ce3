/*
 * Licence-key activation issue (obfuscated q4Or.D4OB): what keeps a stored key from activating.
 */
namespace LicenseModels
{
    public enum ActivationState
    {
        ComputerLimitReached,
        ComputerNotRegistered,
        DeActivated,
        InvalidProductKey,
        LicenseKeyNotFound,
        LicenseNotFound,
        LoginRequired,
        Unknown,
        UserLimitReached,
        VersionTimeExpired,
        ExpiredLicense,
        Refunded,
        Revoked,
        TransferedToAnotherUser
    }
}
