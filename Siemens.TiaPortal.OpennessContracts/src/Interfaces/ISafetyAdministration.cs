/*
 * Safety administration queries: logon and password-set flags, the offline serial number, and
 * config export to and import from a directory.
 */
namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface ISafetyAdministration
    {
        bool IsLoggedOnToSafetyOfflineProgram();

        bool IsSafetyOfflineProgramPasswordSet();

        string GetOfflineSerialNumber();

        void ExportConfig(
            string targetDirectoryPath
            );

        void ImportConfig(
            string importRootDirectory
            );
    }
}
