/*
 * States a stored license can be in at check time.
 */
namespace ValsaRo.Licensing;

public enum LicenseStatus
{
    Active,
    GracePeriod,
    Expired,
    NotActivated,
}
