/*
 * Holds the choices used when a TIA Portal download runs and later applies them. These are a
 * general download option, a set of on/off flags, one selection per download-configuration kind
 * and four SecureString passwords. The constructor fills in defaults through SetDefaultConfig, and
 * callers then adjust values through the bool and string setters or the public properties. When a
 * DownloadConfiguration object is handed to PreDownloadConfigurationDelegate or
 * PostDownloadConfigurationDelegate, ConfigDelegate matches its runtime type and copies the stored
 * value into it. GetEngineeringDownloadOptions maps the contract's GeneralDownloadOptions onto the
 * engineering DownloadOptions enum, and PrintConfig logs the stored values without any password
 * contents.
 */
using log4net;
using Siemens.Engineering.Download;
using Siemens.Engineering.Download.Configurations;
using System;
using System.Security;
using EngineeringDownloadOptions = Siemens.Engineering.Download.DownloadOptions;
using TIAP = Siemens.TiaPortal.OpennessApi21_1.Implementations;
using TiaC = Siemens.TiaPortal.OpennessContracts;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Download config class to hold download configs.
    /// </summary>
    public sealed class DownloadConfig : MarshalByRefObject, TiaC.Interfaces.IDownloadConfig
    {
        #region "Properties"

        /// <summary>
        /// Download option. Default is All .
        /// </summary>
        public TiaC.Enums.GeneralDownloadOptions DownloadOptions { get; set; }

        /// <summary>
        /// Start modules selection
        /// </summary>
        public StartModulesSelections StartModulesSelection { get; set; }

        /// <summary>
        /// Stop modules.
        /// 
        /// </summary>
        public StopModulesSelections StopModulesSelection { get; set; }

        /// <summary>
        /// Selection of overwrite system data.
        /// </summary>
        public OverwriteSystemDataSelections OverwriteSystemDataSelection { get; set; }

        /// <summary>
        /// Selection of protection level.
        /// </summary>
        public ProtectionLevelChangedSelections ProtectionLevelChangedSelection { get; set; }

        /// <summary>
        /// Selection  if tests are in progress.
        /// </summary>
        public ActiveTestCanBeAbortedSelections ActiveTestCanBeAbortedSelection { get; set; }

        /// <summary>
        /// ConfigDelegate copies each of these selections into the DownloadConfiguration type of
        /// the same kind. Those not set in SetDefaultConfig keep their enum's zero value until a
        /// setter or direct assignment changes them. Examples are ResetModuleSelection's neighbours
        /// AlarmTextLibrariesDownloadSelection and StopHSystemSelection.
        /// </summary>
        public ResetModuleSelections ResetModuleSelection { get; set; }
        public LoadIdentificationDataSelections LoadIdentificationDataSelection { get; set; }
        public DifferentTargetConfigurationSelections DifferentTargetConfigurationSelection { get; set; }
        public InitializeMemorySelections InitializeMemorySelection { get; set; }
        public ExpandDownloadSelections ExpandDownloadSelection { get; set; }
        /// <summary>
        /// Unlike most selections this one is nullable, because the bool setter stores null for
        /// false. ConfigDelegate turns null into the enum's zero value with GetValueOrDefault, so a
        /// matching configuration is still assigned a value rather than being skipped.
        /// </summary>
        public ConsistentBlocksDownloadSelections? ConsistentBlocksDownloadSelection { get; set; }
        /// <summary>
        /// Nullable for the same reason as ConsistentBlocksDownloadSelection: false stores null,
        /// and ConfigDelegate applies the enum's zero value in that case.
        /// </summary>
        public AllBlocksDownloadSelections? AllBlocksDownloadSelection { get; set; }
        public AlarmTextLibrariesDownloadSelections AlarmTextLibrariesDownloadSelection { get; set; }
        public StartBackupModulesSelections StartBackupModulesSelection { get; set; }
        public StopHSystemSelections StopHSystemSelection { get; set; }
        public StopHSystemOrModuleSelections StopHSystemOrModuleSelection { get; set; }
        public SwitchBackupToPrimarySelections SwitchBackupToPrimarySelection { get; set; }
        public WaitOnRebootSelections WaitOnRebootSelection { get; set; }
        public DataBlockReinitializationSelections DataBlockReinitializationSelection { get; set; }
        public ActiveTestCanPreventDownloadSelections ActiveTestCanPreventDownloadSelection { get; set; }
        public TargetForSoftwareSelections TargetForSoftwareSelection { get; set; }
        /// <summary>
        /// The property has the same name as its enum type. C#'s rule for a member named like its
        /// type still lets SetUserManagementPreDownloadSelections reach enum members such as
        /// AddUser through that name.
        /// </summary>
        public UserManagementPreDownloadSelections UserManagementPreDownloadSelections { get; set; }

        /// <summary>
        /// Set password for module
        /// </summary>
        public SecureString ModuleReadAccessPassword { get; set; }

        /// <summary>
        /// Set password for module write.
        /// </summary>
        public SecureString ModuleWriteAccessPassword { get; set; }

        /// <summary>
        /// Set blocked binding password download.
        /// </summary>
        public SecureString BlockBindingPassword { get; set; }

        /// <summary>
        /// Set plc master password.
        /// </summary>
        public SecureString PlcMasterSecretPassword { get; set; }
        #endregion


        #region private Variables

        /// <summary>
        /// This logger is named after this type and is created once per instance. PrintConfig and
        /// ConfigDelegate write through it at Info level.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(DownloadConfig));

        /// <summary>
        /// ConfigDelegate copies these flags into the Checked property of the matching
        /// configuration. They start false, and SetDefaultConfig turns on only CheckBeforeDownload,
        /// TurnOffSequence and OverwriteTargetLanguages.
        /// </summary>
        private bool _checkBeforeDownload;
        /// <summary>
        /// Remains false after construction, because SetDefaultConfig never calls
        /// SetUpgradeTargetDevice.
        /// </summary>
        private bool _upgradeTargetDevice;
        private bool _turnOffSequence;
        private bool _overwriteTargetLanguages;
        /// <summary>
        /// This flag is independent of _upgradeTargetDevice. Both can be true at once, and each is
        /// applied only when its own configuration type is passed in.
        /// </summary>
        private bool _downgradeTargetDevice;
        /// <summary>
        /// Together with _fitHmiComponents, starts false and changes only through its setter.
        /// </summary>
        private bool _overWriteHmiData;
        private bool _fitHmiComponents;

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public DownloadConfig()
        {
            // Fills in the defaults so a new instance can be applied without any setter calls;
            // later setter calls overwrite these values.
            SetDefaultConfig();
        }

        /// <summary>Sets DownloadOptions.</summary>
        /// <param name="options">Download options.</param>
        public void SetDownloadOptions(TiaC.Enums.GeneralDownloadOptions options)
        {
            // Stored as the contract enum; it is converted to the engineering enum only when
            // GetEngineeringDownloadOptions is called.
            DownloadOptions = options;
        }

        /// <summary>Sets CheckBeforeDownload.</summary>
        /// <param name="value">The value.</param>
        public void SetCheckBeforeDownload(bool value = true)
        {
            // The optional parameter defaults to true, so calling SetCheckBeforeDownload() with no
            // argument turns the check on and only an explicit false turns it off. Every bool
            // setter in this class follows the same pattern.
            _checkBeforeDownload = value;
        }

        /// <summary>Sets UpgradeTargetDevice.</summary>
        /// <param name="value">The value.</param>
        public void SetUpgradeTargetDevice(bool value = true)
        {
            // Only this setter changes the flag, and its value reaches the device only through
            // ConfigDelegate's UpgradeTargetDevice branch.
            _upgradeTargetDevice = value;
        }

        /// <summary>Sets TurnOffSequence.</summary>
        /// <param name="value">The value.</param>
        public void SetTurnOffSequence(bool value = true)
        {
            // SetDefaultConfig sets this to true, so only an explicit SetTurnOffSequence(false)
            // clears it.
            _turnOffSequence = value;
        }

        /// <summary>Sets OverwriteTargetLanguages.</summary>
        /// <param name="value">The value.</param>
        public void SetOverwriteTargetLanguages(bool value = true)
        {
            // SetDefaultConfig also sets this to true.
            _overwriteTargetLanguages = value;
        }

        /// <summary>Sets DowngradeTargetDevice.</summary>
        /// <param name="value">The value.</param>
        public void SetDowngradeTargetDevice(bool value = true)
        {
            // Only this setter changes the flag, and its value reaches the device only through
            // ConfigDelegate's DowngradeTargetDevice branch.
            _downgradeTargetDevice = value;
        }

        /// <summary>Sets OverWriteHmiData flag.</summary>
        /// <param name="value">The value.</param>
        public void SetOverWriteHmiData(bool value = true)
        {
            // Applied only when ConfigDelegate receives an OverwriteHmiData configuration.
            _overWriteHmiData = value;
        }

        /// <summary>Sets FitHmiComponents flag.</summary>
        /// <param name="value">The value.</param>
        public void SetFitHmiComponents(bool value = true)
        {
            // Applied only when ConfigDelegate receives a FitHmiComponents configuration.
            _fitHmiComponents = value;
        }

        /// <summary>
        /// Set LoadIdentificationDataSelection.
        /// If you set 'true' LoadIdentificationDataSelection options will be set as, LoadIdentificationDataSelections.Enabled
        /// else LoadIdentificationDataSelections.Disabled.
        /// </summary>
        /// <param name="value">Default 'true' if set to false:</param>
        public void SetLoadIdentificationDataSelection(bool value = true)
        {
            // True maps to Enabled and false to Disabled; comparing with true gives the same
            // result as testing value directly.
            LoadIdentificationDataSelection = (value == true)
                ? LoadIdentificationDataSelections.Enabled
                : LoadIdentificationDataSelections.Disabled;
        }
        /// <summary>
        /// Set StartModulesSelection.
        /// If you set 'true' StartModulesSelection options will be set as, StartModulesSelections.Start
        /// else StartModulesSelections.DoNotStart.
        /// </summary>
        /// <param name="value">Default 'true' if set to false:</param>
        public void SetStartModulesSelection(bool value = true)
        {
            // For example, SetStartModulesSelection(false) stores DoNotStart, and any StartModules
            // configuration passed in afterwards is given CurrentSelection = DoNotStart.
            StartModulesSelection = (value == true)
              ? StartModulesSelections.Start
              : StartModulesSelections.DoNotStart;
        }

        /// <summary>
        /// Set StopModulesSelection.
        /// If you set 'true' StopModulesSelection options will be set as StopModulesSelections.Stop,
        /// else StopModulesSelections.DoNotStop.
        /// </summary>
        /// <param name="value">Default 'true' if set to false:</param>
        public void SetStopModulesSelection(bool value = true)
        {
            // Defaulted to Stop by SetDefaultConfig, which passes true.
            StopModulesSelection = (value == true)
               ? StopModulesSelections.Stop
               : StopModulesSelections.DoNotStop;
        }

        /// <summary>
        /// Set OverwriteSystemDataSelection.
        /// If you set 'true' OverwriteSystemDataSelection options will be set as, OverwriteSystemDataSelections.Overwrite
        /// else OverwriteSystemDataSelections.DoNotOverwrite.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetOverwriteSystemDataSelection(bool value = true)
        {
            // Defaulted to Overwrite by SetDefaultConfig.
            OverwriteSystemDataSelection = (value == true)
              ? OverwriteSystemDataSelections.Overwrite
              : OverwriteSystemDataSelections.DoNotOverwrite;
        }

        /// <summary>
        /// Set ProtectionLevelChangedSelection.
        /// If you set 'true' ProtectionLevelChangedSelection options will be set as, ProtectionLevelChangedSelections.Overwrite
        /// else ProtectionLevelChangedSelections.DoNotOverwrite.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetProtectionLevelChangedSelection(bool value = true)
        {
            // Defaulted to Overwrite by SetDefaultConfig.
            ProtectionLevelChangedSelection = (value == true)
               ? ProtectionLevelChangedSelections.Overwrite
               : ProtectionLevelChangedSelections.DoNotOverwrite;
        }

        /// <summary>
        /// Set ActiveTestCanBeAbortedSelection.
        /// If you set 'true' ActiveTestCanBeAbortedSelection options will be set as, ActiveTestCanBeAbortedSelections.Abort
        /// else ActiveTestCanBeAbortedSelections.DoNotAbort.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetActiveTestCanBeAbortedSelection(bool value = true)
        {
            // SetDefaultConfig never calls this setter, so the selection keeps its enum's zero
            // value until it is set here or through the property.
            ActiveTestCanBeAbortedSelection = (value == true)
               ? ActiveTestCanBeAbortedSelections.Abort
               : ActiveTestCanBeAbortedSelections.DoNotAbort;
        }


        /// <summary>
        /// Set  ResetModuleSelection.
        /// If you set 'true' ResetModuleSelection options will be set as, ResetModuleSelections.Reset
        /// else ResetModuleSelections.DoNotReset.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetResetModuleSelection(bool value = true)
        {
            // Defaulted to Reset by SetDefaultConfig, which passes true.
            ResetModuleSelection = (value == true)
               ? ResetModuleSelections.Reset
               : ResetModuleSelections.DoNotReset;
        }

        /// <summary>
        /// Set DifferentTargetConfigurationSelection.
        /// If you set 'true' DifferentTargetConfigurationSelection options will be set as, DifferentTargetConfigurationSelections.Download
        /// else DifferentTargetConfigurationSelections.Stop.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetDifferentTargetConfigurationSelection(bool value = true)
        {
            // True stores Download and false stores Stop; the default passes true.
            DifferentTargetConfigurationSelection = (value == true)
              ? DifferentTargetConfigurationSelections.Download
              : DifferentTargetConfigurationSelections.Stop;
        }

        /// <summary>
        /// Set InitializeMemorySelection.
        /// If you set 'true' InitializeMemorySelection options will be set as, InitializeMemorySelections.Retain
        /// else InitializeMemorySelections.ResetToFactorySettings.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetInitializeMemorySelection(bool value = true)
        {
            // True stores Retain and false stores ResetToFactorySettings; the default passes true,
            // so a fresh instance holds Retain.
            InitializeMemorySelection = (value == true)
              ? InitializeMemorySelections.Retain
              : InitializeMemorySelections.ResetToFactorySettings;
        }

        /// <summary>
        /// Set ExpandDownloadSelection.
        /// If you set 'true' ExpandDownloadSelection options will be set as, ExpandDownloadSelections.Download
        /// else  ExpandDownloadSelections.Stop.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetExpandDownloadSelection(bool value = true)
        {
            // True stores Download and false stores Stop; the default passes true.
            ExpandDownloadSelection = (value == true)
                ? ExpandDownloadSelections.Download
                : ExpandDownloadSelections.Stop;
        }

        /// <summary>
        /// Set ConsistentBlocksDownloadSelection.
        /// If you set 'true' ConsistentBlocksDownloadSelection options will be set as, ConsistentBlocksDownloadSelections.Replace
        /// else  null.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetConsistentBlocksDownloadSelection(bool value = true)
        {
            // False stores null rather than an enum member. ConfigDelegate later replaces that
            // null with the enum's zero value.
            ConsistentBlocksDownloadSelection = (value == true)
                ? ConsistentBlocksDownloadSelections.Replace
                : (ConsistentBlocksDownloadSelections?)null;
        }

        /// <summary>
        ///  Set AllBlocksDownloadSelection.
        /// If you set 'true' AllBlocksDownloadSelection options will be set as, AllBlocksDownloadSelections.Replace
        /// else  null.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetAllBlocksDownloadSelection(bool value = true)
        {
            // Same as the consistent-blocks setter: false leaves null, which becomes the enum's
            // zero value when applied.
            AllBlocksDownloadSelection = (value == true)
                ? AllBlocksDownloadSelections.Replace
                :(AllBlocksDownloadSelections?)null;
        }

        /// <summary>
        /// Set AlarmTextLibrariesDownloadSelection.
        /// If you set 'true' AlarmTextLibrariesDownloadSelection options will be set as, AlarmTextLibrariesDownloadSelections.Download
        /// else  AlarmTextLibrariesDownloadSelections.DoNotDownload.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetAlarmTextLibrariesDownloadSelection(bool value = true)
        {
            // SetDefaultConfig never calls this setter, so the selection holds its enum's zero
            // value until this runs.
            AlarmTextLibrariesDownloadSelection = (value == true)
               ? AlarmTextLibrariesDownloadSelections.Download
               : AlarmTextLibrariesDownloadSelections.DoNotDownload;
        }

        /// <summary>
        /// Set StartBackupModulesSelection.
        /// If you set 'true' StartBackupModulesSelection options will be set as, StartBackupModulesSelections.StartAfterDownload
        /// else  StartBackupModulesSelections.Start.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetStartBackupModulesSelection(bool value = true)
        {
            // Neither outcome is a DoNot value: true stores StartAfterDownload and false stores
            // Start.
            StartBackupModulesSelection = (value == true)
               ? StartBackupModulesSelections.StartAfterDownload
               : StartBackupModulesSelections.Start;
        }

        /// <summary>
        /// Set StopHSystemSelection.
        /// If you set 'true' StopHSystemSelection options will be set as, StopHSystemSelections.Stop
        /// else  StopHSystemSelections.DoNotStop.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetStopHSystemSelection(bool value = true)
        {
            // SetDefaultConfig never calls this setter, so the selection starts at its enum's zero
            // value.
            StopHSystemSelection = (value == true)
              ? StopHSystemSelections.Stop
              : StopHSystemSelections.DoNotStop;
        }

        /// <summary>
        /// Set StopHSystemOrModuleSelection.
        /// If you set 'true' StopHSystemOrModuleSelection options will be set as, StopHSystemOrModuleSelections.StopHSystemOrModule
        /// else  StopHSystemOrModuleSelections.DoNotStop.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetStopHSystemOrModuleSelection(bool value = true)
        {
            // True stores StopHSystemOrModule and false stores DoNotStop; nothing sets this by
            // default.
            StopHSystemOrModuleSelection = (value == true)
               ? StopHSystemOrModuleSelections.StopHSystemOrModule
               : StopHSystemOrModuleSelections.DoNotStop;
        }

        /// <summary>
        /// Set SwitchBackupToPrimarySelection.
        /// If you set 'true' SwitchBackupToPrimarySelection options will be set as, SwitchBackupToPrimarySelections.DoSwitch
        /// else  SwitchBackupToPrimarySelections.DoNotSwitch.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetSwitchBackupToPrimarySelection(bool value = true)
        {
            // True stores DoSwitch and false stores DoNotSwitch; nothing sets this by default.
            SwitchBackupToPrimarySelection = (value == true)
              ? SwitchBackupToPrimarySelections.DoSwitch
              : SwitchBackupToPrimarySelections.DoNotSwitch;
        }

        /// <summary>
        /// Set WaitOnRebootSelection.
        /// If you set 'true' WaitOnRebootSelection options will be set as, WaitOnRebootSelections.WaitOnRebootBackUp
        /// else  WaitOnRebootSelections.DoNotWaitOnReboot.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetWaitOnRebootSelection(bool value = true)
        {
            // SetDefaultConfig never calls this setter, so the selection starts at its enum's zero
            // value.
            WaitOnRebootSelection = (value == true)
              ? WaitOnRebootSelections.WaitOnRebootBackUp
              : WaitOnRebootSelections.DoNotWaitOnReboot;
        }

        /// <summary>
        /// Set DataBlockReinitializationSelection.
        /// If you set 'true' DataBlockReinitializationSelection options will be set as, DataBlockReinitializationSelections.ReinitializeInCaseOfReset
        /// else  DataBlockReinitializationSelections.NoReinitialization.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetDataBlockReinitializationSelection(bool value = true)
        {
            // Of the selections declared after ExpandDownloadSelection, this is the only one that
            // SetDefaultConfig also sets, to ReinitializeInCaseOfReset.
            DataBlockReinitializationSelection = (value == true)
                ? DataBlockReinitializationSelections.ReinitializeInCaseOfReset
                : DataBlockReinitializationSelections.NoReinitialization;
        }
        /// <summary>
        /// Set ActiveTestCanPreventDownloadSelection.
        /// If you set 'true' ActiveTestCanPreventDownloadSelection options will be set as, ActiveTestCanPreventDownloadSelections.CancelActiveTestAndDownload
        /// else  ActiveTestCanPreventDownloadSelections.ActiveTestsPreventDownload.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetActiveTestCanPreventDownloadSelection(bool value = true)
        {
            // True stores CancelActiveTestAndDownload and false stores ActiveTestsPreventDownload;
            // nothing sets this by default.
            ActiveTestCanPreventDownloadSelection = (value == true)
              ? ActiveTestCanPreventDownloadSelections.CancelActiveTestAndDownload 
              : ActiveTestCanPreventDownloadSelections.ActiveTestsPreventDownload;
        }

        /// <summary>
        /// Set TargetForSoftwareSelection.
        /// If you set 'true' TargetForSoftwareSelection options will be set as, TargetForSoftwareSelections.Targets
        /// else  TargetForSoftwareSelections.DoNotUseTargets.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetTargetForSoftwareSelection(bool value = true)
        {
            // True stores Targets and false stores DoNotUseTargets; nothing sets this by default.
            TargetForSoftwareSelection = (value == true)
              ? TargetForSoftwareSelections.Targets
              : TargetForSoftwareSelections.DoNotUseTargets;
        }

        /// <summary>
        /// Set UserManagementPreDownloadSelections.
        /// If you set 'true' UserManagementPreDownloadSelections options will be set as, UserManagementPreDownloadSelections.AddUser
        /// else  UserManagementPreDownloadSelections.DontAddUser.
        /// </summary>
        /// <param name="value">Default 'true'</param>
        public void SetUserManagementPreDownloadSelections(bool value = true)
        {
            // The names on the right resolve to the enum members even though the property shares
            // the enum's name.
            UserManagementPreDownloadSelections = (value == true)
               ? UserManagementPreDownloadSelections.AddUser
               : UserManagementPreDownloadSelections.DontAddUser;
        }

        /// <summary>
        /// Set PlcMasterSecretPassword.
        /// </summary>
        /// <param name="password">Plc master secret password</param>
        public void SetPlcMasterSecretPassword(string password)
        {
            // BasicHelper.GetSecureString converts the plain string, and the result replaces any
            // earlier password. ConfigDelegate later passes this SecureString to a
            // PlcMasterSecretPassword configuration.
            PlcMasterSecretPassword = BasicHelper.GetSecureString(password);
        }

        /// <summary>
        /// Set ModuleReadAccessPassword.
        /// </summary>
        /// <param name="password">Module read access password</param>
        public void SetModuleReadAccessPassword(string password)
        {
            // The converted password replaces any earlier one and is used only by ConfigDelegate's
            // ModuleReadAccessPassword branch.
            ModuleReadAccessPassword = BasicHelper.GetSecureString(password);
        }

        /// <summary>
        /// Set ModuleWriteAccessPassword.
        /// </summary>
        /// <param name="password">Module write access download password</param>
        public void SetModuleWriteAccessPassword(string password)
        {
            // The converted password replaces any earlier one and is used only by ConfigDelegate's
            // ModuleWriteAccessPassword branch.
            ModuleWriteAccessPassword = BasicHelper.GetSecureString(password);
        }

        /// <summary>
        /// Set BlockBindingPassword.
        /// </summary>
        /// <param name="password">Blocked binding password</param>
        public void SetBlockBindingPassword(string password)
        {
            // The converted password replaces any earlier one and is used only by ConfigDelegate's
            // BlockBindingPassword branch.
            BlockBindingPassword = BasicHelper.GetSecureString(password);
        }

        #region Private methods

        /// <summary>
        /// Only the values set by these calls get defaults. Every other flag, selection and
        /// password keeps its type's default value: false, the enum's zero value or null.
        /// </summary>
        private void SetDefaultConfig()
        {
            // GeneralDownloadOptions.All maps to EngineeringDownloadOptions.All in
            // GetEngineeringDownloadOptions.
            SetDownloadOptions(TiaC.Enums.GeneralDownloadOptions.All);
            // These three bool flags are the only ones turned on by default.
            SetCheckBeforeDownload(true);
            SetTurnOffSequence(true);
            SetOverwriteTargetLanguages(true);
            // From here every enum selection is set through its bool setter with true, so each
            // takes the value listed for true in that setter.
            SetLoadIdentificationDataSelection(true);
            SetStartModulesSelection(true);
            SetStopModulesSelection(true);
            SetOverwriteSystemDataSelection(true);
            SetProtectionLevelChangedSelection(true);
            SetResetModuleSelection(true);
            SetDifferentTargetConfigurationSelection(true);
            SetInitializeMemorySelection(true);
            SetExpandDownloadSelection(true);
            // Passing true makes both block selections Replace rather than null, so on a fresh
            // instance GetValueOrDefault in ConfigDelegate returns the stored value.
            SetConsistentBlocksDownloadSelection(true);
            SetAllBlocksDownloadSelection(true);
            SetDataBlockReinitializationSelection(true);
        }

        /// <summary>
        /// Print all config if you want to log
        /// </summary>
        public void PrintConfig()
        {
            // Each value goes on its own Info line, and enum values print by member name. A null
            // nullable selection prints as nothing after the colon, because interpolating a null
            // Nullable yields an empty string.
            _log.Info("DownloadConfig values:");
            _log.Info($"DownloadOptions: {DownloadOptions}");
            _log.Info($"StartModulesSelection: {StartModulesSelection}");
            _log.Info($"StopModulesSelection: {StopModulesSelection}");
            // A null block selection shows as empty text here, while ConfigDelegate applies the
            // enum's zero value for it.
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
            _log.Info($"DataBlockReinitializationSelection: {DataBlockReinitializationSelection}");
            _log.Info($"TargetForSoftwareSelection: {TargetForSoftwareSelection}");
            _log.Info($"UserManagementPreDownloadSelections: {UserManagementPreDownloadSelections}");
            // The bool flags are read from their private fields, because the class has no getters
            // for them.
            _log.Info($"CheckBeforeDownload: {_checkBeforeDownload}");
            _log.Info($"UpgradeTargetDevice: {_upgradeTargetDevice}");
            _log.Info($"TurnOffSequence: {_turnOffSequence}");
            _log.Info($"OverwriteTargetLanguages: {_overwriteTargetLanguages}");
            _log.Info($"DowngradeTargetDevice: {_downgradeTargetDevice}");
            _log.Info($"OverWriteHMIData: {_overWriteHmiData}");
            _log.Info($"FitHMIComponents: {_fitHmiComponents}");
            // Only the presence of each password is logged, never its contents.
            _log.Info("ModuleReadAccessPassword: " + (ModuleReadAccessPassword != null ? "[SET]" : "[null]"));
            _log.Info("ModuleWriteAccessPassword: " + (ModuleWriteAccessPassword != null ? "[SET]" : "[null]"));
            _log.Info("BlockBindingPassword: " + (BlockBindingPassword != null ? "[SET]" : "[null]"));
            _log.Info("PlcMasterSecretPassword: " + (PlcMasterSecretPassword != null ? "[SET]" : "[null]"));
        }

        #region SetDelegatesToSoftware

        /// <summary>
        /// Pre download config settings.
        /// </summary>
        /// <param name="downloadConfiguration">downloadConfiguration</param>
        public void PreDownloadConfigurationDelegate(Engineering.Download.Configurations.DownloadConfiguration downloadConfiguration)
        {
            // Runs the same type-based mapping as PostDownloadConfigurationDelegate; the two entry
            // points differ only in name.
            ConfigDelegate(downloadConfiguration);
        }

        /// <summary>
        /// PostDownloadConfigurationDelegate
        /// </summary>
        /// <param name="downloadConfiguration">downloadConfiguration</param>
        public void PostDownloadConfigurationDelegate(Engineering.Download.Configurations.DownloadConfiguration downloadConfiguration)
        {
            // Identical to the pre-download entry, so a configuration passed in here receives the
            // same stored value.
            ConfigDelegate(downloadConfiguration);
        }


        /// <summary>
        /// Tests the argument against each known configuration type in turn, and only the first
        /// matching branch runs, so one call sets at most one value. Values are read at call time,
        /// so setter calls made after construction but before the download take effect.
        /// </summary>
        private void ConfigDelegate(Engineering.Download.Configurations.DownloadConfiguration downloadConfiguration)
        {
            // The first seven branches handle configurations with a Checked flag and copy it from
            // the private bool fields.
            if (downloadConfiguration is CheckBeforeDownload checkBeforeDownload)
            {
                checkBeforeDownload.Checked = _checkBeforeDownload;
                _log.Info($"CheckBeforeDownload is set to {_checkBeforeDownload}");
            }

            else if (downloadConfiguration is UpgradeTargetDevice upgradeTargetDevice)
            {
                upgradeTargetDevice.Checked = _upgradeTargetDevice;
                _log.Info($"UpgradeTargetDevice is set to {_upgradeTargetDevice}");
            }

            else if (downloadConfiguration is TurnOffSequence turnOffSequence)
            {
                turnOffSequence.Checked = _turnOffSequence;
                _log.Info($"TurnOffSequence is set to {_turnOffSequence}");
            }

            else if (downloadConfiguration is OverwriteTargetLanguages overwriteTargetLanguages)
            {
                overwriteTargetLanguages.Checked = _overwriteTargetLanguages;
                _log.Info($"OverwriteTargetLanguages is set to {_overwriteTargetLanguages}");
            }

            else if (downloadConfiguration is DowngradeTargetDevice downgradeTargetDevice)
            {
                downgradeTargetDevice.Checked = _downgradeTargetDevice;
                _log.Info($"DowngradeTargetDevice is set to {_downgradeTargetDevice}");
            }

            else if (downloadConfiguration is OverwriteHmiData hmiData)
            {
                hmiData.Checked = _overWriteHmiData;
                _log.Info($"OverWriteHmiData is set to {_overWriteHmiData}");
            }

            else if (downloadConfiguration is FitHmiComponents hmiComponents)
            {
                hmiComponents.Checked = _fitHmiComponents;
                _log.Info($"FitHmiComponents is set to {_fitHmiComponents}");
            }

            else if (downloadConfiguration is StopModules stopModules)
            {
                // From here to the user-management branch, configurations take a CurrentSelection
                // from the matching public property.
                stopModules.CurrentSelection = StopModulesSelection;
                _log.Info($"StopModulesSelection is set to {StopModulesSelection}");
            }

            else if (downloadConfiguration is StartModules startModules)
            {
                startModules.CurrentSelection = StartModulesSelection;
                _log.Info($"StartModulesSelection is set to {StartModulesSelection}");
            }

            else if (downloadConfiguration is OverwriteSystemData overwriteSystemData)
            {
                overwriteSystemData.CurrentSelection = OverwriteSystemDataSelection;
                _log.Info($"OverwriteSystemDataSelection is set to {OverwriteSystemDataSelection}");
            }

            else if (downloadConfiguration is ProtectionLevelChanged protectionLevelChanged)
            {
                protectionLevelChanged.CurrentSelection = ProtectionLevelChangedSelection;
                _log.Info($"ProtectionLevelChangedSelection is set to {ProtectionLevelChangedSelection}");
            }

            else if (downloadConfiguration is ActiveTestCanBeAborted activeTestCanBeAborted)
            {
                activeTestCanBeAborted.CurrentSelection = ActiveTestCanBeAbortedSelection;
                _log.Info($"ActiveTestCanBeAbortedSelection is set to {ActiveTestCanBeAbortedSelection}");
            }

            else if (downloadConfiguration is ResetModule resetModule)
            {
                resetModule.CurrentSelection = ResetModuleSelection;
                _log.Info($"ResetModuleSelection is set to {ResetModuleSelection}");
            }

            else if (downloadConfiguration is LoadIdentificationData identificationData)
            {
                identificationData.CurrentSelection = LoadIdentificationDataSelection;
                _log.Info($"LoadIdentificationDataSelection is set to {LoadIdentificationDataSelection}");
            }

            else if (downloadConfiguration is DifferentTargetConfiguration targetConfiguration)
            {
                targetConfiguration.CurrentSelection = DifferentTargetConfigurationSelection;
                _log.Info($"DifferentTargetConfigurationSelection is set to {DifferentTargetConfigurationSelection}");
            }

            else if (downloadConfiguration is InitializeMemory initializeMemory)
            {
                initializeMemory.CurrentSelection = InitializeMemorySelection;
                _log.Info($"InitializeMemorySelection is set to {InitializeMemorySelection}");
            }

            else if (downloadConfiguration is ExpandDownload expandDownload)
            {
                expandDownload.CurrentSelection = ExpandDownloadSelection;
                _log.Info($"ExpandDownloadSelection is set to {ExpandDownloadSelection}");
            }

            else if (downloadConfiguration is ConsistentBlocksDownload consistentBlocks)
            {
                // A null selection, stored by SetConsistentBlocksDownloadSelection(false), becomes
                // the enum's zero value here. The log line below prints the null as empty text.
                consistentBlocks.CurrentSelection = ConsistentBlocksDownloadSelection.GetValueOrDefault();
                _log.Info($"ConsistentBlocksDownloadSelection is set to {ConsistentBlocksDownloadSelection}");
            }

            else if (downloadConfiguration is AllBlocksDownload allBlocksDownload)
            {
                // As with consistent blocks, null becomes the enum's zero value, so this
                // configuration always receives some value.
                allBlocksDownload.CurrentSelection = AllBlocksDownloadSelection.GetValueOrDefault();
                _log.Info($"AllBlocksDownloadSelection is set to {AllBlocksDownloadSelection}");
            }

            else if (downloadConfiguration is AlarmTextLibrariesDownload alarmTextLibraries)
            {
                alarmTextLibraries.CurrentSelection = AlarmTextLibrariesDownloadSelection;
                _log.Info($"AlarmTextLibrariesDownloadSelection is set to {AlarmTextLibrariesDownloadSelection}");
            }

            else if (downloadConfiguration is StartBackupModules backupModules)
            {
                backupModules.CurrentSelection = StartBackupModulesSelection;
                _log.Info($"StartBackupModulesSelection is set to {StartBackupModulesSelection}");
            }

            else if (downloadConfiguration is StopHSystem stopHSystem)
            {
                stopHSystem.CurrentSelection = StopHSystemSelection;
                _log.Info($"StopHSystemSelection is set to {StopHSystemSelection}");
            }

            else if (downloadConfiguration is StopHSystemOrModule systemOrModule)
            {
                systemOrModule.CurrentSelection = StopHSystemOrModuleSelection;
                _log.Info($"StopHSystemOrModuleSelection is set to {StopHSystemOrModuleSelection}");
            }

            else if (downloadConfiguration is SwitchBackupToPrimary switchBackupToPrimary)
            {
                switchBackupToPrimary.CurrentSelection = SwitchBackupToPrimarySelection;
                _log.Info($"SwitchBackupToPrimarySelection is set to {SwitchBackupToPrimarySelection}");
            }

            else if (downloadConfiguration is WaitOnReboot waitOnReboot)
            {
                waitOnReboot.CurrentSelection = WaitOnRebootSelection;
                _log.Info($"WaitOnRebootSelection is set to {WaitOnRebootSelection}");
            }

            else if (downloadConfiguration is DataBlockReinitialization reinitialization)
            {
                reinitialization.CurrentSelection = DataBlockReinitializationSelection;
                _log.Info($"DataBlockReinitializationSelection is set to {DataBlockReinitializationSelection}");
            }

            else if (downloadConfiguration is ActiveTestCanPreventDownload downloadTest)
            {
                downloadTest.CurrentSelection = ActiveTestCanPreventDownloadSelection;
                _log.Info($"ActiveTestCanPreventDownloadSelection is set to {ActiveTestCanPreventDownloadSelection}");
            }

            else if (downloadConfiguration is TargetForSoftware targetFor)
            {
                targetFor.CurrentSelection = TargetForSoftwareSelection;
                _log.Info($"TargetForSoftwareSelection is set to {TargetForSoftwareSelection}");
            }

            else if (downloadConfiguration is UserManagementDownload userManagementDownload)
            {
                // The configuration type is UserManagementDownload, while the stored value comes
                // from the property named UserManagementPreDownloadSelections.
                userManagementDownload.CurrentSelection = UserManagementPreDownloadSelections;
                _log.Info($"UserManagementPreDownloadSelections is set to {UserManagementPreDownloadSelections}");
            }

            else if (downloadConfiguration is ModuleWriteAccessPassword writeAccessPassword)
            {
                // The stored SecureString is passed as is. It stays null unless
                // SetModuleWriteAccessPassword or the property setter supplied one, and the log
                // line does not include its contents.
                writeAccessPassword.SetPassword(ModuleWriteAccessPassword);
                _log.Info("ModuleWriteAccessPassword is set");
            }

            else if (downloadConfiguration is ModuleReadAccessPassword readAccessPassword)
            {
                // As with the write password, this passes whatever SetModuleReadAccessPassword or
                // the property stored, which may be null.
                readAccessPassword.SetPassword(ModuleReadAccessPassword);
                _log.Info("ModuleReadAccessPassword is set");
            }

            else if (downloadConfiguration is BlockBindingPassword blockBindingPassword)
            {
                // Passes the stored block-binding password, which may be null if it was never set.
                blockBindingPassword.SetPassword(BlockBindingPassword);
                _log.Info("BlockBindingPassword is set");
            }

            else if (downloadConfiguration is PlcMasterSecretPassword plcMasterSecretPassword)
            {
                // Passes the stored master password, which may be null if it was never set.
                plcMasterSecretPassword.SetPassword(PlcMasterSecretPassword);
                _log.Info("PlcMasterSecretPassword is set");
            }

            else
            {
                // Any other type is only logged and left unchanged. A null argument also arrives
                // here, since it matches no is test, and GetType then throws
                // NullReferenceException.
                _log.Info("Unused download configuration  " + downloadConfiguration.GetType().ToString());
            }
        }
        #endregion

        /// <summary>
        /// Get tia download options
        /// </summary>
        /// <returns></returns>
        public EngineeringDownloadOptions GetEngineeringDownloadOptions()
        {
            // Starts from the engineering enum's zero value, which is returned if DownloadOptions
            // matches none of the five cases.
            EngineeringDownloadOptions downloadOptions = default;
            switch (DownloadOptions)
            {
                case TiaC.Enums.GeneralDownloadOptions.All:
                    downloadOptions = EngineeringDownloadOptions.All;
                    break;

                // The contract member is spelled in lower case as force, and it maps to Force.
                case TiaC.Enums.GeneralDownloadOptions.force:
                    downloadOptions = EngineeringDownloadOptions.Force;
                    break;

                case TiaC.Enums.GeneralDownloadOptions.Hardware:
                    downloadOptions = EngineeringDownloadOptions.Hardware;
                    break;

                case TiaC.Enums.GeneralDownloadOptions.SettingsOnly:
                    downloadOptions = EngineeringDownloadOptions.SettingsOnly;
                    break;

                case TiaC.Enums.GeneralDownloadOptions.Software:
                    downloadOptions = EngineeringDownloadOptions.Software;
                    break;
            }

            // Returns exactly one mapped member for the five handled values. With the constructor
            // default of All, the result is EngineeringDownloadOptions.All.
            return downloadOptions;
        }
        #endregion
    }
}
