/*
 * Five download choices numbered 0 to 4; IDownloadConfig.SetDownloadOptions takes one.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum GeneralDownloadOptions
    {
        Hardware,
        Software,
        All,
        force,
        SettingsOnly
    }
}
