// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Download configurations (Siemens.Engineering.Download.Configurations): the questions a download
// asks through the pre/post download delegates, answered by a selection, a check box or a password.
using System;
using System.Security;
using Siemens.Engineering.Online.Configurations;

namespace Siemens.Engineering.Download.Configurations
{
    /// <summary>A question of a download; the answer is kept under the attribute "Answer".</summary>
    public abstract class DownloadConfiguration : EngineeringObject
    {
        internal DownloadConfiguration()
        {
        }

        /// <summary>True once the delegate answered the question.</summary>
        internal bool Answered => Attributes.ContainsKey("Answer");
    }

    /// <summary>A question answered by choosing one of the values of TSelection.</summary>
    public abstract class SelectionDownloadConfiguration<TSelection> : DownloadConfiguration where TSelection : struct, Enum
    {
        internal SelectionDownloadConfiguration()
        {
        }

        public TSelection CurrentSelection
        {
            get => Get<TSelection>("Answer");
            set => Set("Answer", value);
        }
    }

    /// <summary>A question answered by a check box.</summary>
    public abstract class CheckedDownloadConfiguration : DownloadConfiguration
    {
        internal CheckedDownloadConfiguration()
        {
        }

        public bool Checked
        {
            get => Get<bool>("Answer");
            set => Set("Answer", value);
        }
    }

    /// <summary>A question answered by a password; no password (null or empty) leaves it unanswered.</summary>
    public abstract class PasswordDownloadConfiguration : DownloadConfiguration
    {
        internal PasswordDownloadConfiguration()
        {
        }

        public void SetPassword(SecureString password)
        {
            var text = SecureText.ToText(password);
            if (string.IsNullOrEmpty(text))
            {
                Attributes.Remove("Answer");
            }
            else
            {
                Set("Answer", text);
            }
        }
    }

    public enum ActiveTestCanBeAbortedSelections
    {
        DoNotAbort,
        Abort
    }

    public sealed class ActiveTestCanBeAborted : SelectionDownloadConfiguration<ActiveTestCanBeAbortedSelections>
    {
        internal ActiveTestCanBeAborted()
        {
        }
    }

    public enum ActiveTestCanPreventDownloadSelections
    {
        ActiveTestsPreventDownload,
        CancelActiveTestAndDownload
    }

    public sealed class ActiveTestCanPreventDownload : SelectionDownloadConfiguration<ActiveTestCanPreventDownloadSelections>
    {
        internal ActiveTestCanPreventDownload()
        {
        }
    }

    public enum AlarmTextLibrariesDownloadSelections
    {
        DoNotDownload,
        Download,
        UseAllAlarmTextLibraries
    }

    public sealed class AlarmTextLibrariesDownload : SelectionDownloadConfiguration<AlarmTextLibrariesDownloadSelections>
    {
        internal AlarmTextLibrariesDownload()
        {
        }
    }

    public enum AllBlocksDownloadSelections
    {
        Replace
    }

    public sealed class AllBlocksDownload : SelectionDownloadConfiguration<AllBlocksDownloadSelections>
    {
        internal AllBlocksDownload()
        {
        }
    }

    public enum ConsistentBlocksDownloadSelections
    {
        OnlyDownloadChanges,
        Replace
    }

    public sealed class ConsistentBlocksDownload : SelectionDownloadConfiguration<ConsistentBlocksDownloadSelections>
    {
        internal ConsistentBlocksDownload()
        {
        }
    }

    public enum DataBlockReinitializationSelections
    {
        NoReinitialization,
        ReinitializeInCaseOfReset
    }

    public sealed class DataBlockReinitialization : SelectionDownloadConfiguration<DataBlockReinitializationSelections>
    {
        internal DataBlockReinitialization()
        {
        }
    }

    public enum DifferentTargetConfigurationSelections
    {
        Stop,
        Download
    }

    public sealed class DifferentTargetConfiguration : SelectionDownloadConfiguration<DifferentTargetConfigurationSelections>
    {
        internal DifferentTargetConfiguration()
        {
        }
    }

    public enum ExpandDownloadSelections
    {
        Stop,
        Download
    }

    public sealed class ExpandDownload : SelectionDownloadConfiguration<ExpandDownloadSelections>
    {
        internal ExpandDownload()
        {
        }
    }

    public enum InitializeMemorySelections
    {
        Retain,
        ResetToFactorySettings
    }

    public sealed class InitializeMemory : SelectionDownloadConfiguration<InitializeMemorySelections>
    {
        internal InitializeMemory()
        {
        }
    }

    public enum LoadIdentificationDataSelections
    {
        Disabled,
        Enabled
    }

    public sealed class LoadIdentificationData : SelectionDownloadConfiguration<LoadIdentificationDataSelections>
    {
        internal LoadIdentificationData()
        {
        }
    }

    public enum OverwriteSystemDataSelections
    {
        DoNotOverwrite,
        Overwrite
    }

    public sealed class OverwriteSystemData : SelectionDownloadConfiguration<OverwriteSystemDataSelections>
    {
        internal OverwriteSystemData()
        {
        }
    }

    public enum ProtectionLevelChangedSelections
    {
        DoNotOverwrite,
        Overwrite
    }

    public sealed class ProtectionLevelChanged : SelectionDownloadConfiguration<ProtectionLevelChangedSelections>
    {
        internal ProtectionLevelChanged()
        {
        }
    }

    public enum ResetModuleSelections
    {
        DoNotReset,
        Reset
    }

    public sealed class ResetModule : SelectionDownloadConfiguration<ResetModuleSelections>
    {
        internal ResetModule()
        {
        }
    }

    public enum StartBackupModulesSelections
    {
        Start,
        StartAfterDownload
    }

    public sealed class StartBackupModules : SelectionDownloadConfiguration<StartBackupModulesSelections>
    {
        internal StartBackupModules()
        {
        }
    }

    public enum StartModulesSelections
    {
        DoNotStart,
        Start
    }

    public sealed class StartModules : SelectionDownloadConfiguration<StartModulesSelections>
    {
        internal StartModules()
        {
        }
    }

    public enum StopHSystemOrModuleSelections
    {
        DoNotStop,
        StopHSystemOrModule
    }

    public sealed class StopHSystemOrModule : SelectionDownloadConfiguration<StopHSystemOrModuleSelections>
    {
        internal StopHSystemOrModule()
        {
        }
    }

    public enum StopHSystemSelections
    {
        DoNotStop,
        Stop
    }

    public sealed class StopHSystem : SelectionDownloadConfiguration<StopHSystemSelections>
    {
        internal StopHSystem()
        {
        }
    }

    public enum StopModulesSelections
    {
        DoNotStop,
        Stop
    }

    public sealed class StopModules : SelectionDownloadConfiguration<StopModulesSelections>
    {
        internal StopModules()
        {
        }
    }

    public enum SwitchBackupToPrimarySelections
    {
        DoNotSwitch,
        DoSwitch
    }

    public sealed class SwitchBackupToPrimary : SelectionDownloadConfiguration<SwitchBackupToPrimarySelections>
    {
        internal SwitchBackupToPrimary()
        {
        }
    }

    public enum TargetForSoftwareSelections
    {
        DoNotUseTargets,
        HardwareDevice,
        PLCSimAdvanced,
        Targets
    }

    public sealed class TargetForSoftware : SelectionDownloadConfiguration<TargetForSoftwareSelections>
    {
        internal TargetForSoftware()
        {
        }
    }

    public enum UserManagementPreDownloadSelections
    {
        DontAddUser,
        AddUser
    }

    public sealed class UserManagementDownload : SelectionDownloadConfiguration<UserManagementPreDownloadSelections>
    {
        internal UserManagementDownload()
        {
        }
    }

    public enum WaitOnRebootSelections
    {
        DoNotWaitOnReboot,
        WaitOnRebootBackUp
    }

    public sealed class WaitOnReboot : SelectionDownloadConfiguration<WaitOnRebootSelections>
    {
        internal WaitOnReboot()
        {
        }
    }

    public enum OverwriteOnMemoryCardSelections
    {
        Yes
    }

    public sealed class OverwriteOnMemoryCard : SelectionDownloadConfiguration<OverwriteOnMemoryCardSelections>
    {
        internal OverwriteOnMemoryCard()
        {
        }
    }

    public sealed class CheckBeforeDownload : CheckedDownloadConfiguration
    {
        internal CheckBeforeDownload()
        {
        }
    }

    public sealed class UpgradeTargetDevice : CheckedDownloadConfiguration
    {
        internal UpgradeTargetDevice()
        {
        }
    }

    public sealed class TurnOffSequence : CheckedDownloadConfiguration
    {
        internal TurnOffSequence()
        {
        }
    }

    public sealed class OverwriteTargetLanguages : CheckedDownloadConfiguration
    {
        internal OverwriteTargetLanguages()
        {
        }
    }

    public sealed class DowngradeTargetDevice : CheckedDownloadConfiguration
    {
        internal DowngradeTargetDevice()
        {
        }
    }

    public sealed class OverwriteHmiData : CheckedDownloadConfiguration
    {
        internal OverwriteHmiData()
        {
        }
    }

    public sealed class FitHmiComponents : CheckedDownloadConfiguration
    {
        internal FitHmiComponents()
        {
        }
    }

    public sealed class ModuleReadAccessPassword : PasswordDownloadConfiguration
    {
        internal ModuleReadAccessPassword()
        {
        }
    }

    public sealed class ModuleWriteAccessPassword : PasswordDownloadConfiguration
    {
        internal ModuleWriteAccessPassword()
        {
        }
    }

    public sealed class BlockBindingPassword : PasswordDownloadConfiguration
    {
        internal BlockBindingPassword()
        {
        }
    }

    public sealed class PlcMasterSecretPassword : PasswordDownloadConfiguration
    {
        internal PlcMasterSecretPassword()
        {
        }
    }
}
