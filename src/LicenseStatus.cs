namespace MelveVo.Plugin.Misc.ImageSitemap;

/// <summary>
/// Licence states that TestDataPlugin reports
/// </summary>
public enum LicenseStatus
{
    NotRegistered,
    Registered,
    MaintenanceExpired,
    Trial
}
