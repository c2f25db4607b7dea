/*
 * Holds one set of download choices and applies them when the engineering download API hands over
 * each configuration item for a device download. The constructor runs SetDefaultConfig, which
 * calls a fixed series of setters. Callers then adjust the choices through the bool setters, which
 * map true or false onto enum selections, or through the password setters, which store
 * SecureString values. During the download, PreDownloadConfigurationDelegate and
 * PostDownloadConfigurationDelegate both route each item to ConfigDelegate, which copies the
 * matching stored value onto it. GetEngineeringDownloadOptions turns the chosen general option
 * into the API's hardware/software flags.
 */
using log4net;
using Siemens.Engineering.Download;
using Siemens.Engineering.Download.Configurations;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using System;
using System.Security;
using EngineeringDownloadOptions = Siemens.Engineering.Download.DownloadOptions;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// Deriving from MarshalByRefObject means that a caller in another AppDomain works with this
    /// instance through a proxy, so every setter and delegate call there acts on the one shared set
    /// of values.
    /// </summary>
    public sealed class DownloadConfig : MarshalByRefObject, IDownloadConfig
    {
        // GeneralDownloadOptions
        public GeneralDownloadOptions DownloadOptions { get; set; }

        /// <summary>
        /// Each selection property below is copied verbatim onto the matching download item's
        /// CurrentSelection by ConfigDelegate. Any selection whose setter SetDefaultConfig does not
        /// call keeps its enum's default value until a caller sets it.
        /// </summary>
        public StartModulesSelections StartModulesSelection { get; set; }

        public StopModulesSelections StopModulesSelection { get; set; }

        public OverwriteSystemDataSelections OverwriteSystemDataSelection { get; set; }

        public ProtectionLevelChangedSelections ProtectionLevelChangedSelection { get; set; }

        /// <summary>
        /// SetDefaultConfig never sets this one, so it stays at its enum default unless
        /// SetActiveTestCanBeAbortedSelection is called.
        /// </summary>
        public ActiveTestCanBeAbortedSelections ActiveTestCanBeAbortedSelection { get; set; }

        public ResetModuleSelections ResetModuleSelection { get; set; }

        public LoadIdentificationDataSelections LoadIdentificationDataSelection { get; set; }

        public DifferentTargetConfigurationSelections DifferentTargetConfigurationSelection { get; set; }

        public InitializeMemorySelections InitializeMemorySelection { get; set; }

        public ExpandDownloadSelections ExpandDownloadSelection { get; set; }

        /// <summary>
        /// Nullable: passing false to SetConsistentBlocksDownloadSelection stores null rather than
        /// a NoAction member. ConfigDelegate then sends the enum's default value in its place.
        /// </summary>
        public ConsistentBlocksDownloadSelections? ConsistentBlocksDownloadSelection { get; set; }

        /// <summary>
        /// Nullable for the same reason as ConsistentBlocksDownloadSelection. A false argument to
        /// SetAllBlocksDownloadSelection leaves null here.
        /// </summary>
        public AllBlocksDownloadSelections? AllBlocksDownloadSelection { get; set; }

        /// <summary>
        /// This selection and the ones after it up to ActiveTestCanPreventDownloadSelection are not
        /// touched by SetDefaultConfig. A new instance therefore hands their enum default values to
        /// the download unless a caller sets them.
        /// </summary>
        public AlarmTextLibrariesDownloadSelections AlarmTextLibrariesDownloadSelection { get; set; }

        public StartBackupModulesSelections StartBackupModulesSelection { get; set; }

        public StopHSystemSelections StopHSystemSelection { get; set; }

        public StopHSystemOrModuleSelections StopHSystemOrModuleSelection { get; set; }

        public SwitchBackupToPrimarySelections SwitchBackupToPrimarySelection { get; set; }

        public WaitOnRebootSelections WaitOnRebootSelection { get; set; }

        public ActiveTestCanPreventDownloadSelections ActiveTestCanPreventDownloadSelection { get; set; }

        // Option Password
        public SecureString ModuleReadAccessPassword { get; set; }

        public SecureString ModuleWriteAccessPassword { get; set; }

        public SecureString BlockBindingPassword { get; set; }

        public SecureString PlcMasterSecretPassword { get; set; }

        // Boolean value fields
        private bool _checkBeforeDownload;

        /// <summary>
        /// SetDefaultConfig does not set this, or the downgrade and the two HMI flags below, so
        /// they start false.
        /// </summary>
        private bool _upgradeTargetDevice;

        private bool _turnOffSequence;

        private bool _overwriteTargetLanguages;

        private bool _downgradeTargetDevice;

        private bool _overWriteHmiData;

        private bool _fitHmiComponents;

        private ILog _log = LogManager.GetLogger(typeof(DownloadConfig));

        /// <summary>
        /// SetDefaultConfig runs here, so every new instance already holds a usable configuration
        /// before any setter is called.
        /// </summary>
        public DownloadConfig()
        {
            SetDefaultConfig();
        }

        /// <summary>
        /// The warning is only a log entry. The "only changes" value is still stored, and
        /// GetEngineeringDownloadOptions maps it to the same flags as its full counterpart. Because
        /// SetDefaultConfig passes HardwareAndSoftwareOnlyChanges, each construction logs this
        /// warning once.
        /// </summary>
        public void SetDownloadOptions(GeneralDownloadOptions options)
        {
            if (options == GeneralDownloadOptions.SoftwareOnlyChanges || options == GeneralDownloadOptions.HardwareAndSoftwareOnlyChanges)
            {
                _log.Warn("Software only changes is not supported in current API Version, Software All option is set instead");
            }

            DownloadOptions = options;
        }

        /// <summary>
        /// Each bool setter defaults its argument to true, so a bare call such as
        /// SetCheckBeforeDownload() turns the option on.
        /// </summary>
        public void SetCheckBeforeDownload(bool value = true)
        {
            _checkBeforeDownload = value;
        }

        public void SetUpgradeTargetDevice(bool value = true)
        {
            _upgradeTargetDevice = value;
        }

        public void SetTurnOffSequence(bool value = true)
        {
            _turnOffSequence = value;
        }

        public void SetOverwriteTargetLanguages(bool value = true)
        {
            _overwriteTargetLanguages = value;
        }

        public void SetDowngradeTargetDevice(bool value = true)
        {
            _downgradeTargetDevice = value;
        }

        public void SetOverWriteHmiData(bool value = true)
        {
            _overWriteHmiData = value;
        }

        public void SetFitHmiComponents(bool value = true)
        {
            _fitHmiComponents = value;
        }

        /// <summary>
        /// The selection setters follow one pattern. True stores the acting member of the enum, and
        /// false stores its passive member, here LoadNothing and elsewhere mostly NoAction.
        /// </summary>
        public void SetLoadIdentificationDataSelection(bool value = true)
        {
            LoadIdentificationDataSelection = value ? LoadIdentificationDataSelections.LoadData : LoadIdentificationDataSelections.LoadNothing;
        }

        public void SetStartModulesSelection(bool value = true)
        {
            StartModulesSelection = value ? StartModulesSelections.StartModule : StartModulesSelections.NoAction;
        }

        public void SetStopModulesSelection(bool value = true)
        {
            StopModulesSelection = value ? StopModulesSelections.StopAll : StopModulesSelections.NoAction;
        }

        public void SetOverwriteSystemDataSelection(bool value = true)
        {
            OverwriteSystemDataSelection = value ? OverwriteSystemDataSelections.Overwrite : OverwriteSystemDataSelections.NoAction;
        }

        /// <summary>
        /// False maps to NoChange rather than NoAction for this enum.
        /// </summary>
        public void SetProtectionLevelChangedSelection(bool value = true)
        {
            ProtectionLevelChangedSelection = value ? ProtectionLevelChangedSelections.ContinueDownloading : ProtectionLevelChangedSelections.NoChange;
        }

        public void SetActiveTestCanBeAbortedSelection(bool value = true)
        {
            ActiveTestCanBeAbortedSelection = value ? ActiveTestCanBeAbortedSelections.AcceptAll : ActiveTestCanBeAbortedSelections.NoAction;
        }

        /// <summary>
        /// True selects DeleteAll. SetDefaultConfig calls this with no argument, so a fresh
        /// instance is set to DeleteAll.
        /// </summary>
        public void SetResetModuleSelection(bool value = true)
        {
            ResetModuleSelection = value ? ResetModuleSelections.DeleteAll : ResetModuleSelections.NoAction;
        }

        public void SetDifferentTargetConfigurationSelection(bool value = true)
        {
            DifferentTargetConfigurationSelection = value ? DifferentTargetConfigurationSelections.AcceptAll : DifferentTargetConfigurationSelections.NoAction;
        }

        public void SetInitializeMemorySelection(bool value = true)
        {
            InitializeMemorySelection = value ? InitializeMemorySelections.AcceptAll : InitializeMemorySelections.NoAction;
        }

        public void SetExpandDownloadSelection(bool value = true)
        {
            ExpandDownloadSelection = value ? ExpandDownloadSelections.Download : ExpandDownloadSelections.NoAction;
        }

        /// <summary>
        /// False stores null instead of an enum member. ConfigDelegate turns null into the enum's
        /// default value, and PrintConfig shows it as an empty value.
        /// </summary>
        public void SetConsistentBlocksDownloadSelection(bool value = true)
        {
            ConsistentBlocksDownloadSelection = value ? ConsistentBlocksDownloadSelections.ConsistentDownload : (ConsistentBlocksDownloadSelections?)null;
        }

        public void SetAllBlocksDownloadSelection(bool value = true)
        {
            AllBlocksDownloadSelection = value ? AllBlocksDownloadSelections.DownloadAllBlocks : (AllBlocksDownloadSelections?)null;
        }

        public void SetAlarmTextLibrariesDownloadSelection(bool value = true)
        {
            AlarmTextLibrariesDownloadSelection = value ? AlarmTextLibrariesDownloadSelections.ConsistentDownload : AlarmTextLibrariesDownloadSelections.NoAction;
        }

        /// <summary>
        /// Start Backup Modules
        /// </summary>
        public void SetStartBackupModulesSelection(bool value = true)
        {
            // True maps to SwitchToPrimaryCpu and false to NoAction.
            StartBackupModulesSelection = value ? StartBackupModulesSelections.SwitchToPrimaryCpu : StartBackupModulesSelections.NoAction;
        }

        public void SetStopHSystemSelection(bool value = true)
        {
            StopHSystemSelection = value ? StopHSystemSelections.StopHSystem : StopHSystemSelections.NoAction;
        }

        /// <summary>
        /// True maps to the StopHSystem member of this enum, which is separate from the enum used
        /// by SetStopHSystemSelection.
        /// </summary>
        public void SetStopHSystemOrModuleSelection(bool value = true)
        {
            StopHSystemOrModuleSelection = value ? StopHSystemOrModuleSelections.StopHSystem : StopHSystemOrModuleSelections.NoAction;
        }

        public void SetSwitchBackupToPrimarySelection(bool value = true)
        {
            SwitchBackupToPrimarySelection = value ? SwitchBackupToPrimarySelections.SwitchToPrimaryCpu : SwitchBackupToPrimarySelections.NoAction;
        }

        public void SetWaitOnRebootSelection(bool value = true)
        {
            WaitOnRebootSelection = value ? WaitOnRebootSelections.Wait : WaitOnRebootSelections.NoAction;
        }

        /// <summary>
        /// This method exists to satisfy IDownloadConfig. It always throws NotSupportedException
        /// and ignores its argument.
        /// </summary>
        public void SetDataBlockReinitializationSelection(bool value = true)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        public void SetActiveTestCanPreventDownloadSelection(bool value = true)
        {
            ActiveTestCanPreventDownloadSelection = value ? ActiveTestCanPreventDownloadSelections.AcceptAll : ActiveTestCanPreventDownloadSelections.NoAction;
        }

        /// <summary>
        /// This method always throws NotSupportedException, whatever value is passed.
        /// </summary>
        public void SetTargetForSoftwareSelection(bool value = true)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// This method always throws NotSupportedException, whatever value is passed.
        /// </summary>
        public void SetUserManagementPreDownloadSelections(bool value = true)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// The password setters convert the plain string with BasicHelper.GetSecureString and
        /// replace any SecureString stored earlier.
        /// </summary>
        public void SetPlcMasterSecretPassword(string password)
        {
            PlcMasterSecretPassword = BasicHelper.GetSecureString(password);
        }

        public void SetModuleReadAccessPassword(string password)
        {
            ModuleReadAccessPassword = BasicHelper.GetSecureString(password);
        }

        public void SetModuleWriteAccessPassword(string password)
        {
            ModuleWriteAccessPassword = BasicHelper.GetSecureString(password);
        }

        public void SetBlockBindingPassword(string password)
        {
            BlockBindingPassword = BasicHelper.GetSecureString(password);
        }

        /// <summary>
        /// Only the options called here get non-default values. The first call also logs the "only
        /// changes" warning. Every bool setter is called without an argument, so each of these
        /// choices becomes true or its acting enum member.
        /// </summary>
        private void SetDefaultConfig()
        {
            SetDownloadOptions(GeneralDownloadOptions.HardwareAndSoftwareOnlyChanges);
            SetCheckBeforeDownload();
            SetTurnOffSequence();
            SetOverwriteTargetLanguages();
            SetLoadIdentificationDataSelection();
            SetStartModulesSelection();
            SetStopModulesSelection();
            SetOverwriteSystemDataSelection();
            SetProtectionLevelChangedSelection();
            SetResetModuleSelection();
            SetDifferentTargetConfigurationSelection();
            SetInitializeMemorySelection();
            SetExpandDownloadSelection();
            SetConsistentBlocksDownloadSelection();
            SetAllBlocksDownloadSelection();
        }

        /// <summary>
        /// Writes each stored choice to the log at Info level. The four passwords appear only as
        /// [SET] or [null], so their contents are never written. The start-backup, stop-H-system,
        /// stop-H-system-or-module, switch-backup and wait-on-reboot selections are not included in
        /// this listing.
        /// </summary>
        public void PrintConfig()
        {
            _log.Info("DownloadConfig values:");
            _log.Info($"DownloadOptions: {DownloadOptions}");
            _log.Info($"StartModulesSelection: {StartModulesSelection}");
            _log.Info($"StopModulesSelection: {StopModulesSelection}");
            // When this nullable is null, interpolation prints nothing after the colon. The same
            // applies to ConsistentBlocksDownloadSelection below.
            _log.Info($"AllBlocksDownloadSelection: {AllBlocksDownloadSelection}");
            _log.Info($"OverwriteSystemDataSelection: {OverwriteSystemDataSelection}");
            _log.Info($"ConsistentBlocksDownloadSelection: {ConsistentBlocksDownloadSelection}");
            _log.Info($"ProtectionLevelChangedSelection: {ProtectionLevelChangedSelection}");
            _log.Info($"ActiveTestCanBeAbortedSelection: {ActiveTestCanBeAbortedSelection}");
            _log.Info($"ResetModuleSelection: {ResetModuleSelection}");
            _log.Info($"LoadIdentificationDataSelection: {LoadIdentificationDataSelection}");
            _log.Info($"DifferentTargetConfigurationSelection: {DifferentTargetConfigurationSelection}");
            _log.Info($"InitializeMemorySelection: {InitializeMemorySelection}");
            _log.Info($"ExpandDownloadSelection: {ExpandDownloadSelection}");
            _log.Info($"AlarmTextLibrariesDownloadSelection: {AlarmTextLibrariesDownloadSelection}");
            _log.Info($"ActiveTestCanPreventDownloadSelection: {ActiveTestCanPreventDownloadSelection}");
            _log.Info($"CheckBeforeDownload: {_checkBeforeDownload}");
            _log.Info($"UpgradeTargetDevice: {_upgradeTargetDevice}");
            _log.Info($"TurnOffSequence: {_turnOffSequence}");
            _log.Info($"OverwriteTargetLanguages: {_overwriteTargetLanguages}");
            _log.Info($"DowngradeTargetDevice: {_downgradeTargetDevice}");
            _log.Info($"OverWriteHMIData: {_overWriteHmiData}");
            _log.Info($"FitHMIComponents: {_fitHmiComponents}");
            // Only the null check reaches the log. With no placeholders in the concatenated text,
            // string.Format returns it unchanged.
            _log.Info(string.Format("ModuleReadAccessPassword: " + (ModuleReadAccessPassword != null ? "[SET]" : "[null]")));
            _log.Info(string.Format("ModuleWriteAccessPassword: " + (ModuleWriteAccessPassword != null ? "[SET]" : "[null]")));
            _log.Info(string.Format("BlockBindingPassword: " + (BlockBindingPassword != null ? "[SET]" : "[null]")));
            _log.Info(string.Format("PlcMasterSecretPassword: " + (PlcMasterSecretPassword != null ? "[SET]" : "[null]")));
        }

        /// <summary>
        /// The pre- and post-download callbacks share one handler, so a given item type receives
        /// the same stored value whichever phase supplies it.
        /// </summary>
        public void PreDownloadConfigurationDelegate(DownloadConfiguration downloadConfiguration)
        {
            ConfigDelegate(downloadConfiguration);
        }

        public void PostDownloadConfigurationDelegate(DownloadConfiguration downloadConfiguration)
        {
            ConfigDelegate(downloadConfiguration);
        }

        /// <summary>
        /// The type switch finds the case for the item's runtime type, copies the stored value onto
        /// it and logs it. Every case returns, so the closing log line runs only for item types
        /// with no case. A null argument matches no type pattern and reaches GetType, which throws
        /// NullReferenceException.
        /// </summary>
        private void ConfigDelegate(DownloadConfiguration downloadConfiguration)
        {
            switch (downloadConfiguration)
            {
                case CheckBeforeDownload check:
                    // The bool-style items expose Checked, which takes the stored field directly.
                    check.Checked = _checkBeforeDownload;
                    _log.Info($"CheckBeforeDownload is set to {_checkBeforeDownload}");
                    return;

                case UpgradeTargetDevice upgrade:
                    upgrade.Checked = _upgradeTargetDevice;
                    _log.Info($"UpgradeTargetDevice is set to {_upgradeTargetDevice}");
                    return;

                case TurnOffSequence turnOff:
                    turnOff.Checked = _turnOffSequence;
                    _log.Info($"TurnOffSequence is set to {_turnOffSequence}");
                    return;

                case OverwriteTargetLanguages overwrite:
                    overwrite.Checked = _overwriteTargetLanguages;
                    _log.Info($"OverwriteTargetLanguages is set to {_overwriteTargetLanguages}");
                    return;

                case DowngradeTargetDevice downgrade:
                    downgrade.Checked = _downgradeTargetDevice;
                    _log.Info($"DowngradeTargetDevice is set to {_downgradeTargetDevice}");
                    return;

                case OverwriteHmiData overwriteHmi:
                    overwriteHmi.Checked = _overWriteHmiData;
                    _log.Info($"OverWriteHmiData is set to {_overWriteHmiData}");
                    return;

                case FitHmiComponents fit:
                    fit.Checked = _fitHmiComponents;
                    _log.Info($"FitHmiComponents is set to {_fitHmiComponents}");
                    return;

                case StopModules stopModules:
                    // Selection-style items expose CurrentSelection, which takes the stored enum
                    // property directly.
                    stopModules.CurrentSelection = StopModulesSelection;
                    _log.Info($"StopModulesSelection is set to {StopModulesSelection}");
                    return;

                case StartModules startModules:
                    startModules.CurrentSelection = StartModulesSelection;
                    _log.Info($"StartModulesSelection is set to {StartModulesSelection}");
                    return;

                case OverwriteSystemData overwriteSystem:
                    overwriteSystem.CurrentSelection = OverwriteSystemDataSelection;
                    _log.Info($"OverwriteSystemDataSelection is set to {OverwriteSystemDataSelection}");
                    return;

                case ProtectionLevelChanged protectionChanged:
                    protectionChanged.CurrentSelection = ProtectionLevelChangedSelection;
                    _log.Info($"ProtectionLevelChangedSelection is set to {ProtectionLevelChangedSelection}");
                    return;

                case ActiveTestCanBeAborted activeTestAborted:
                    activeTestAborted.CurrentSelection = ActiveTestCanBeAbortedSelection;
                    _log.Info($"ActiveTestCanBeAbortedSelection is set to {ActiveTestCanBeAbortedSelection}");
                    return;

                case ResetModule resetModule:
                    resetModule.CurrentSelection = ResetModuleSelection;
                    _log.Info($"ResetModuleSelection is set to {ResetModuleSelection}");
                    return;

                case LoadIdentificationData loadIdentification:
                    loadIdentification.CurrentSelection = LoadIdentificationDataSelection;
                    _log.Info($"LoadIdentificationDataSelection is set to {LoadIdentificationDataSelection}");
                    return;

                case DifferentTargetConfiguration differentConfig:
                    differentConfig.CurrentSelection = DifferentTargetConfigurationSelection;
                    _log.Info($"DifferentTargetConfigurationSelection is set to {DifferentTargetConfigurationSelection}");
                    return;

                case InitializeMemory initializeMemory:
                    initializeMemory.CurrentSelection = InitializeMemorySelection;
                    _log.Info($"InitializeMemorySelection is set to {InitializeMemorySelection}");
                    return;

                case ExpandDownload expandDownload:
                    expandDownload.CurrentSelection = ExpandDownloadSelection;
                    _log.Info($"ExpandDownloadSelection is set to {ExpandDownloadSelection}");
                    return;

                case ConsistentBlocksDownload consistentBlocks:
                    // GetValueOrDefault turns a null selection into the enum's default value. For
                    // example, after SetConsistentBlocksDownloadSelection(false) the item gets
                    // default(ConsistentBlocksDownloadSelections) and the log shows an empty
                    // value.
                    consistentBlocks.CurrentSelection = ConsistentBlocksDownloadSelection.GetValueOrDefault();
                    _log.Info($"ConsistentBlocksDownloadSelection is set to {ConsistentBlocksDownloadSelection}");
                    return;

                case AllBlocksDownload allBlocks:
                    // Same null handling as the consistent-blocks case: a null
                    // AllBlocksDownloadSelection becomes the enum default.
                    allBlocks.CurrentSelection = AllBlocksDownloadSelection.GetValueOrDefault();
                    _log.Info($"AllBlocksDownloadSelection is set to {AllBlocksDownloadSelection}");
                    return;

                case AlarmTextLibrariesDownload alarmTextLibraries:
                    alarmTextLibraries.CurrentSelection = AlarmTextLibrariesDownloadSelection;
                    _log.Info($"AlarmTextLibrariesDownloadSelection is set to {AlarmTextLibrariesDownloadSelection}");
                    return;

                case StartBackupModules startBackupModules:
                    startBackupModules.CurrentSelection = StartBackupModulesSelection;
                    _log.Info($"StartBackupModulesSelection is set to {StartBackupModulesSelection}");
                    return;

                case StopHSystem stopHsystem:
                    stopHsystem.CurrentSelection = StopHSystemSelection;
                    _log.Info($"StopHSystemSelection is set to {StopHSystemSelection}");
                    return;

                case StopHSystemOrModule stopHsystemModule:
                    stopHsystemModule.CurrentSelection = StopHSystemOrModuleSelection;
                    _log.Info($"StopHSystemOrModuleSelection is set to {StopHSystemOrModuleSelection}");
                    return;

                case SwitchBackupToPrimary switchBackupToprimary:
                    switchBackupToprimary.CurrentSelection = SwitchBackupToPrimarySelection;
                    _log.Info($"SwitchBackupToPrimarySelection is set to {SwitchBackupToPrimarySelection}");
                    return;

                case WaitOnReboot waitReboot:
                    waitReboot.CurrentSelection = WaitOnRebootSelection;
                    _log.Info($"WaitOnRebootSelection is set to {WaitOnRebootSelection}");
                    return;

                case ActiveTestCanPreventDownload activeTest:
                    activeTest.CurrentSelection = ActiveTestCanPreventDownloadSelection;
                    _log.Info($"ActiveTestCanPreventDownloadSelection is set to {ActiveTestCanPreventDownloadSelection}");
                    return;

                case ModuleWriteAccessPassword writePassword:
                    // The stored SecureString is handed over as is. If
                    // SetModuleWriteAccessPassword was never called, this passes null.
                    writePassword.SetPassword(ModuleWriteAccessPassword);
                    _log.Info("ModuleWriteAccessPassword is set");
                    return;

                case ModuleReadAccessPassword readPassword:
                    readPassword.SetPassword(ModuleReadAccessPassword);
                    _log.Info("ModuleReadAccessPassword is set");
                    return;

                case BlockBindingPassword blockPassword:
                    blockPassword.SetPassword(BlockBindingPassword);
                    _log.Info("BlockBindingPassword is set");
                    return;
            }

            // Reached for any item type without a case above. Such an item is left untouched, and
            // only its type name is logged.
            _log.Info($"Unused download configuration  {downloadConfiguration.GetType().ToString()}");
        }

        /// <summary>
        /// The general option maps to flags as follows. Hardware and Software map one to one. Both
        /// HardwareAndSoftware variants combine the two flags, and SoftwareOnlyChanges becomes
        /// plain Software. For example, the constructor default HardwareAndSoftwareOnlyChanges
        /// yields Hardware | Software.
        /// </summary>
        public DownloadOptions GetEngineeringDownloadOptions()
        {
            // The alias is needed here. Inside this class, DownloadOptions in an expression means
            // the GeneralDownloadOptions property, not the engineering enum. Starting from None
            // means any unlisted general option returns no flags.
            var options = EngineeringDownloadOptions.None;
            switch (this.DownloadOptions)
            {
                case GeneralDownloadOptions.Hardware:
                    options = EngineeringDownloadOptions.Hardware;
                    break;

                case GeneralDownloadOptions.Software:
                    options = EngineeringDownloadOptions.Software;
                    break;

                case GeneralDownloadOptions.HardwareAndSoftware:
                    options = EngineeringDownloadOptions.Hardware | EngineeringDownloadOptions.Software;
                    break;

                case GeneralDownloadOptions.SoftwareOnlyChanges:
                    options = EngineeringDownloadOptions.Software;
                    break;

                case GeneralDownloadOptions.HardwareAndSoftwareOnlyChanges:
                    options = EngineeringDownloadOptions.Hardware | EngineeringDownloadOptions.Software;
                    break;
            }

            return options;
        }
    }
}
