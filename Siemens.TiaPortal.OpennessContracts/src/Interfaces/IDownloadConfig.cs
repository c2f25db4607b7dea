/*
 * Declares a download configuration that callers fill in through setters: one overall
 * GeneralDownloadOptions choice, a long run of on/off selections and four password strings, with
 * PrintConfig to show what was chosen. The interface fixes no order among the setters and declares
 * no getters, so the chosen values can only be seen through PrintConfig.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IDownloadConfig
    {
        /// <summary>
        /// Takes one of the five GeneralDownloadOptions values and has no default argument, so
        /// callers must always pass one explicitly.
        /// </summary>
        void SetDownloadOptions(GeneralDownloadOptions options);
        /// <summary>
        /// Every bool setter from here down to SetAlarmTextLibrariesDownloadSelection defaults its
        /// argument to true, so a bare call such as SetCheckBeforeDownload() switches the setting
        /// on and only an explicit false switches it off.
        /// </summary>
        void SetCheckBeforeDownload(bool value = true);
        void SetUpgradeTargetDevice(bool value = true);
        void SetTurnOffSequence(bool value = true);
        void SetOverwriteTargetLanguages(bool value = true);
        void SetDowngradeTargetDevice(bool value = true);
        void SetLoadIdentificationDataSelection(bool value = true);
        void SetStartModulesSelection(bool value = true);
        void SetStopModulesSelection(bool value = true);
        void SetOverwriteSystemDataSelection(bool value = true);
        void SetProtectionLevelChangedSelection(bool value = true);
        void SetActiveTestCanBeAbortedSelection(bool value = true);
        void SetResetModuleSelection(bool value = true);
        void SetDifferentTargetConfigurationSelection(bool value = true);
        void SetInitializeMemorySelection(bool value = true);
        void SetExpandDownloadSelection(bool value = true);
        void SetActiveTestCanPreventDownloadSelection(bool value = true);
        void SetTargetForSoftwareSelection(bool value = true);
        void SetUserManagementPreDownloadSelections(bool value= true);
        void SetStartBackupModulesSelection(bool value = true);
        void SetStopHSystemSelection(bool value = true);
        void SetStopHSystemOrModuleSelection(bool value = true);
        void SetSwitchBackupToPrimarySelection(bool value = true);
        void SetWaitOnRebootSelection(bool value = true);
        void SetConsistentBlocksDownloadSelection(bool value = true);
        void SetAllBlocksDownloadSelection(bool value = true);
        void SetDataBlockReinitializationSelection(bool value = true);
        void SetOverWriteHmiData(bool value = true);
        void SetFitHmiComponents(bool value = true);
        void SetAlarmTextLibrariesDownloadSelection(bool value = true);

        /// <summary>
        /// The four password setters take plain strings and, unlike the bool setters, have no
        /// default argument.
        /// </summary>
        void SetModuleReadAccessPassword(string password);
        void SetModuleWriteAccessPassword(string password);
        void SetBlockBindingPassword(string password);
        void SetPlcMasterSecretPassword(string password);

        /// <summary>
        /// Prints the chosen config.
        /// </summary>
        void PrintConfig();
    }
}
