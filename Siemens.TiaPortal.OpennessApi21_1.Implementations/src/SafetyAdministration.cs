/*
 * Wraps a TIA Portal safety administration object together with the PLC device item it belongs to.
 * Read methods and login pass through to the engineering object, while ExportConfig and
 * ImportConfig move its settings and runtime groups to and from a file named
 * SafetyAdministrationConfiguration.xml. Attributes that may be absent on the engineering side are
 * read through GetAttribute, which yields null, and on import they are written only when the file
 * holds a value. Import replaces every existing runtime group and resolves block names through
 * GetProgramblockByName, which searches the PLC's block groups. Engineering exceptions are
 * rethrown as a logged OpennessAccessException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Safety;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.TiaPortal.OpennessApi21_1.Implementations;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using log4net;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Represents the safety administration
    /// </summary>
    public sealed class SafetyAdministration : MarshalByRefObject, ISafetyAdministration
    {
        /// <summary>
        /// Base file name shared by ExportConfig, which adds the "xml" extension, and ImportConfig,
        /// which searches for the same name with ".xml" literally.
        /// </summary>
        private const string _safetyAdministrationConfigurationFileName = @"SafetyAdministrationConfiguration";

        /// <summary>
        /// Represents the safety administration
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Engineering.Safety.SafetyAdministration _safetyAdministration;

        /// <summary>
        /// Represents the plc
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DeviceItem _plc = null;

        private ILog _log = LogManager.GetLogger(typeof(SafetyAdministration));
        
        /// <summary>
        /// Both arguments are required; the PLC is needed later to look up blocks by name when
        /// runtime groups are recreated on import.
        /// </summary>
        internal SafetyAdministration(Engineering.Safety.SafetyAdministration safetyAdministration, DeviceItem plc)
        {
            if (safetyAdministration == null) throw new ArgumentNullException(nameof(safetyAdministration));
            _safetyAdministration = safetyAdministration;
            if (plc == null) throw new ArgumentNullException("plc");
            _plc = plc;
        }

        /// <summary>
        /// Indicates whether a user is currently logged on to safety offline program
        /// </summary>
        public Boolean IsLoggedOnToSafetyOfflineProgram() 
        {
            _log.Info($"Checking safety offline login state...");
            bool result = false;

            try
            {
                result = _safetyAdministration.IsLoggedOnToSafetyOfflineProgram;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException newException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newException);
                throw newException;
            }

            _log.Debug($"Safety offline login state: {result}");
            return result;
        }

        /// <summary>
        /// Indicates whether the password for the safety offline program is set
        /// </summary>
        public Boolean IsSafetyOfflineProgramPasswordSet() 
        {
            _log.Info($"Checking whether safety offline password is set...");
            bool result = false;

            try
            {
                result = _safetyAdministration.IsSafetyOfflineProgramPasswordSet;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException newException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newException);
                throw newException;
            }

            _log.Debug($"Safety offline password set: {result}");
            return result;
        }

        /// <summary>
        /// Gets the serial number of the offline F-runtime software
        /// </summary>
        public String GetOfflineSerialNumber()
        {
            _log.Info($"Retrieving safety offline serial number...");
            string result;

            try
            {
                // Read by attribute name rather than a typed property; the "as" cast gives null if
                // the value is not a string.
                result = _safetyAdministration.GetAttribute("OfflineSerialNumber") as String;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException newException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newException);
                throw newException;
            }
            _log.Debug($"Safety offline serial number retrieved: '{result}'");
            return result;
        }

        /// <summary>
        /// Attribute info can be get by IEngineeringObject.GetAttributeInfo()
        /// </summary>
        public object GetAttribute(IEngineeringObject obj, string name)
        {
            // Checks the object's attribute list first, so a name the object does not offer
            // returns null instead of calling GetAttribute with an unknown name.
            var property = obj.GetAttributeInfos().FirstOrDefault(x => x.Name == name);

            if (property != null)
            {
                return obj.GetAttribute(name);
            }
            return null;
        }

        /// <summary>
        /// Exports safety administration configuration to the first level of target directory
        /// </summary>
        public void ExportConfig(String targetDirectoryPath) 
        {
            _log.Info($"Exporting safety administration configuration to '{targetDirectoryPath}'...");
            // The target path is built outside the try block, so errors raised while building it
            // are never wrapped.
            string targetXmlFile = BasicHelper.BuildPath(targetDirectoryPath, null, _safetyAdministrationConfigurationFileName, "xml");
            try
            {
                // Creates the target directory if needed, then removes an older export so the XML
                // is written from scratch.
                Directory.CreateDirectory(BasicHelper.NameToPathName(targetDirectoryPath));
                if (File.Exists(targetXmlFile))
                {
                    File.Delete(targetXmlFile);
                }
                OpennessContracts.Models.Serialization.SafetyAdministrationConfiguration safetyAdministrationExport = new OpennessContracts.Models.Serialization.SafetyAdministrationConfiguration();
                safetyAdministrationExport.IsSafetyOfflineProgramPasswordSet = _safetyAdministration.IsSafetyOfflineProgramPasswordSet;
                // Goes through GetOfflineSerialNumber, so the serial number read is logged and
                // wrapped like a direct call.
                safetyAdministrationExport.OfflineSerialNumber = this.GetOfflineSerialNumber();
                safetyAdministrationExport.Settings.ActivationOfFChangeHistory = _safetyAdministration.Settings.ActivationOfFChangeHistory;
                safetyAdministrationExport.Settings.CreateDriverInstanceDataBlocksWithoutPrefix = _safetyAdministration.Settings.CreateDriverInstanceDataBlocksWithoutPrefix;
                // Optional attributes: if the settings object does not list them, GetAttribute
                // returns null and the nullable field stays empty.
                safetyAdministrationExport.Settings.EnableConsistentUploadFromFCpu = (bool?)GetAttribute(_safetyAdministration.Settings, "EnableConsistentUploadFromFCpu");
                safetyAdministrationExport.Settings.SafetyModeCanBeDisabled = _safetyAdministration.Settings.SafetyModeCanBeDisabled;
                safetyAdministrationExport.Settings.SafetySystemVersionValue = _safetyAdministration.Settings.SafetySystemVersion.Value;
                safetyAdministrationExport.Settings.EnableFCommunicationIdTag = (bool?)GetAttribute(_safetyAdministration.Settings, "EnableFCommunicationIdTag");
                // Maps the engineering enum to the contract enum member by member; any other value
                // throws ArgumentOutOfRangeException, which the catch filter does not wrap.
                switch (_safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode)
                {
                    case Siemens.Engineering.Safety.BlockNumbersManagementMode.Manual:
                        safetyAdministrationExport.Settings.AssignmentOfBlockNumbers.ManagementMode = OpennessContracts.Enums.BlockNumbersManagementMode.Manual;
                        break;
                    case Siemens.Engineering.Safety.BlockNumbersManagementMode.Automatic:
                        safetyAdministrationExport.Settings.AssignmentOfBlockNumbers.ManagementMode = OpennessContracts.Enums.BlockNumbersManagementMode.Automatic;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(_safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode), _safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode, null);
                }
                // The From/To block number ranges are exported in both management modes.
                safetyAdministrationExport.Settings.AssignmentOfBlockNumbers.FromDB = _safetyAdministration.Settings.AssignmentOfBlockNumbers.FromDB;
                safetyAdministrationExport.Settings.AssignmentOfBlockNumbers.FromFB = _safetyAdministration.Settings.AssignmentOfBlockNumbers.FromFB;
                safetyAdministrationExport.Settings.AssignmentOfBlockNumbers.FromFC = _safetyAdministration.Settings.AssignmentOfBlockNumbers.FromFC;
                safetyAdministrationExport.Settings.AssignmentOfBlockNumbers.ToDB = _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToDB;
                safetyAdministrationExport.Settings.AssignmentOfBlockNumbers.ToFB = _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFB;
                safetyAdministrationExport.Settings.AssignmentOfBlockNumbers.ToFC = _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFC;
                // One record per existing runtime group; its four FOB integer attributes are
                // optional and become null when the group does not offer them.
                foreach (var item in _safetyAdministration.RuntimeGroups)
                {
                    OpennessContracts.Models.Serialization.RuntimeGroup runtimeGroupRecord = new OpennessContracts.Models.Serialization.RuntimeGroup()
                    {
                        Name = item.Name,
                        FOBCycleTime = (int?)GetAttribute(item, "FOBCycleTime"),
                        FOBEventClass = item.FOBEventClass,
                        FOBName = item.FOBName,
                        FOBNumber = (int?)GetAttribute(item, "FOBNumber"),
                        FOBPhaseShift = (int?)GetAttribute(item, "FOBPhaseShift"),
                        FOBPriority = (int?)GetAttribute(item, "FOBPriority"),
                        InfoDbName = item.InfoDbName,
                        MainSafetyBlockIDbName = item.MainSafetyBlockIDbName,
                        MainSafetyBlockName = item.MainSafetyBlockName,
                        MaximumCycleTime = item.MaximumCycleTime,
                        PostProcessingName = item.PostProcessingName,
                        PreProcessingName = item.PreProcessingName,
                        WarnCycleTime = item.WarnCycleTime,
                    };
                    safetyAdministrationExport.RuntimeGroups.Add(runtimeGroupRecord);
                }
                // The configuration is written only after every value has been read, so a failure
                // while reading leaves no new file behind (an older one is already deleted).
                BasicHelper.WriteXml(targetXmlFile, safetyAdministrationExport);
                _log.Debug($"Safety administration configuration exported to '{targetXmlFile}'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException newException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newException);
                throw newException;
            }
        }

        /// <summary>
        /// Imports safety administration configuration in the form of a directory structure
        /// </summary>
        public void ImportConfig(String importRootDirectory) 
        {
            _log.Info($"Importing safety administration configuration from '{importRootDirectory}'...");
            try
            {
                // Exact file name in the top directory only, so at most one file is processed; if
                // it is missing, nothing is changed and the method just logs completion.
                foreach (var safetyConfigurationFile in Directory.GetFiles(importRootDirectory, "SafetyAdministrationConfiguration.xml"))
                {
                    BasicHelper.GetNamespaces(safetyConfigurationFile);
                    // Deserializes the same model type that ExportConfig writes, so an exported
                    // file can be fed back unchanged.
                    OpennessContracts.Models.Serialization.SafetyAdministrationConfiguration saconf = BasicHelper.ReadXml<OpennessContracts.Models.Serialization.SafetyAdministrationConfiguration>(safetyConfigurationFile);
                    _safetyAdministration.Settings.ActivationOfFChangeHistory = saconf.Settings.ActivationOfFChangeHistory;
                    _safetyAdministration.Settings.CreateDriverInstanceDataBlocksWithoutPrefix = saconf.Settings.CreateDriverInstanceDataBlocksWithoutPrefix;
                    // Optional settings are written only when the file holds a value, so a file
                    // without them leaves the project's current values as they are.
                    if (saconf.Settings.EnableConsistentUploadFromFCpu.HasValue)
                    {
                        _safetyAdministration.Settings.SetAttribute("EnableConsistentUploadFromFCpu", saconf.Settings.EnableConsistentUploadFromFCpu);
                    }
                    if (saconf.Settings.EnableFCommunicationIdTag.HasValue)
                    {
                        _safetyAdministration.Settings.SetAttribute("EnableFCommunicationIdTag", saconf.Settings.EnableFCommunicationIdTag);
                    }
                    _safetyAdministration.Settings.SafetyModeCanBeDisabled = saconf.Settings.SafetyModeCanBeDisabled;
                    // The version is matched by Value against the versions the settings report as
                    // applicable; when none matches, the current version stays unchanged without a
                    // warning.
                    SafetySystemVersion setVersion = _safetyAdministration.Settings.GetApplicableSafetySystemVersions().FirstOrDefault(x => x.Value == saconf.Settings.SafetySystemVersionValue);
                    if (setVersion != null)
                    {
                        _safetyAdministration.Settings.SetAttribute("SafetySystemVersion", setVersion);
                    }
                    // Reverse mapping of the export switch; an unknown contract value throws
                    // before any block ranges or runtime groups are touched.
                    switch (saconf.Settings.AssignmentOfBlockNumbers.ManagementMode)
                    {
                        case OpennessContracts.Enums.BlockNumbersManagementMode.Manual:
                            _safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode = Siemens.Engineering.Safety.BlockNumbersManagementMode.Manual;
                            break;
                        case OpennessContracts.Enums.BlockNumbersManagementMode.Automatic:
                            _safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode = Siemens.Engineering.Safety.BlockNumbersManagementMode.Automatic;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(saconf.Settings.AssignmentOfBlockNumbers.ManagementMode), saconf.Settings.AssignmentOfBlockNumbers.ManagementMode, null);
                    }
                    // Imported ranges are applied only in Manual mode; in Automatic mode the
                    // From/To values in the file are ignored.
                    if (_safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode == Siemens.Engineering.Safety.BlockNumbersManagementMode.Manual)
                    {
                        // Upper bounds are first set to these fixed values, then the lower bounds
                        // are written, then the imported upper bounds; this way no new From value
                        // is ever paired with the project's old, possibly smaller To value.
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToDB = 59999;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFB = 65535;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFC = 65535;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.FromDB = saconf.Settings.AssignmentOfBlockNumbers.FromDB;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.FromFB = saconf.Settings.AssignmentOfBlockNumbers.FromFB;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.FromFC = saconf.Settings.AssignmentOfBlockNumbers.FromFC;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToDB = saconf.Settings.AssignmentOfBlockNumbers.ToDB;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFB = saconf.Settings.AssignmentOfBlockNumbers.ToFB;
                        _safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFC = saconf.Settings.AssignmentOfBlockNumbers.ToFC;
                    }
                    // ToList takes a snapshot so the collection is not enumerated while its groups
                    // are being deleted; every existing group is removed, not only the ones named
                    // in the file.
                    foreach (Siemens.Engineering.Safety.RuntimeGroup rungc in _safetyAdministration.RuntimeGroups.ToList())
                    {
                        rungc.Delete();
                    }
                    // Groups are recreated from the file in order; since the old ones are already
                    // gone, a group that is skipped below is simply absent after import.
                    foreach (var item in saconf.RuntimeGroups)
                    {
                        // Both the main safety block and its instance DB must exist in the PLC
                        // program; they are resolved by name only, ignoring folders.
                        var mainSafetyBlockName = GetProgramblockByName(item.MainSafetyBlockName);
                        var mainSafetyBlockIDbName = GetProgramblockByName(item.MainSafetyBlockIDbName);
                        if (mainSafetyBlockIDbName != null && mainSafetyBlockName != null)
                        {
                            // Create needs the resolved blocks, so the remaining properties can
                            // only be set afterwards on the new group.
                            var runtimeGroup = _safetyAdministration.RuntimeGroups.Create(item.Name, mainSafetyBlockName, mainSafetyBlockIDbName);
                            runtimeGroup.MaximumCycleTime = item.MaximumCycleTime;
                            // InfoDbName is assigned only when it differs from what Create
                            // produced.
                            if (runtimeGroup.InfoDbName != item.InfoDbName)
                            {
                                runtimeGroup.InfoDbName = item.InfoDbName;
                            }
                            runtimeGroup.WarnCycleTime = item.WarnCycleTime;
                            // FOB attributes are optional in the model; null entries keep whatever
                            // defaults the new group was created with.
                            if (item.FOBCycleTime.HasValue)
                            {
                                runtimeGroup.SetAttribute("FOBCycleTime", item.FOBCycleTime);
                            }
                            if (item.FOBNumber.HasValue)
                            {
                                runtimeGroup.SetAttribute("FOBNumber", item.FOBNumber);
                            }
                            if (item.FOBPhaseShift.HasValue)
                            {
                                runtimeGroup.SetAttribute("FOBPhaseShift", item.FOBPhaseShift);
                            }
                            if (item.FOBPriority.HasValue)
                            {
                                runtimeGroup.SetAttribute("FOBPriority", item.FOBPriority);
                            }
                            // A null processing block name in the file leaves the new group's
                            // default in place instead of clearing it.
                            if (item.PostProcessingName != null)
                            {
                                runtimeGroup.PostProcessingName = item.PostProcessingName;
                            }
                            if (item.PreProcessingName != null)
                            {
                                runtimeGroup.PreProcessingName = item.PreProcessingName;
                            }
                        }
                        else
                        {
                            // The skipped group is not reported to the caller; import continues
                            // with the next group.
                            _log.Warn("  function or data block could not be found");
                        }
                    }
                }
                _log.Debug($"Safety administration configuration imported from '{importRootDirectory}'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException newException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newException);
                throw newException;
            }
        }

        /// <summary>
        /// Enter the password to log on to safety offline program
        /// </summary>
        public void LoginToSafety(String password)
        {
            _log.Info($"Logging in to safety offline program...");
            try
            {
                Engineering.Safety.SafetyAdministration fsafetyadmin = _safetyAdministration as Engineering.Safety.SafetyAdministration;
                if (fsafetyadmin != null)
                {
                    // Without a password there is nothing to log on to, so the method warns and
                    // returns normally instead of throwing.
                    if (fsafetyadmin.IsSafetyOfflineProgramPasswordSet)
                    {
                        // secure the string
                        SecureString safetyPassword = BasicHelper.GetSecureString(password);
                        // A failed login is not turned into an error here: if the state does not
                        // change afterwards, only the final Debug line is logged.
                        fsafetyadmin.LoginToSafetyOfflineProgram(safetyPassword);
                        if (fsafetyadmin.IsLoggedOnToSafetyOfflineProgram)
                        {
                            _log.Debug($"Logged on to safety offline program");
                        }
                    }
                    else
                    {
                        _log.Warn($"Password is not set for the safety administration");
                    }
                }
                _log.Debug($"Safety login operation finished");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException newException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newException);
                throw newException;
            }
        }

        /// <summary>
        /// Looks up a block by name across the whole PLC program and returns the first match, or
        /// null when the PLC has no PLC software or no block has that name.
        /// </summary>
        private PlcBlock GetProgramblockByName(string name)
        {
            // Get plc software from plc
            PlcSoftware _plcSoftware = null;
            // The PLC software is reached through the device item's SoftwareContainer service; a
            // container holding other software also leads to null.
            var containerService = _plc.GetService<SoftwareContainer>();
            if (containerService != null && containerService.Software != null)
                if (containerService.Software as PlcSoftware != null)
                    _plcSoftware = containerService.Software as PlcSoftware;

            // The search collects block compositions first and only then looks for the name in
            // them, in the order collected.
            if (_plcSoftware != null)
            {
                // Get all composition of system user groups
                List<PlcBlockComposition> blockCompositionList = new List<PlcBlockComposition>(16);
                // Get all system user groups
                Stack<PlcBlockUserGroup> systemUserGroups = new Stack<PlcBlockUserGroup>(16);
                // get folder structure from name
                ReadOnlyCollection<string> folderCollection = BasicHelper.GetFolderStructure(null);
                // get root folder if folderStructure is empty
                if (folderCollection.Count <= 0)
                {
                    // Root blocks are added first, so a root block wins over a same-named block in
                    // any user group.
                    blockCompositionList.Add(_plcSoftware.BlockGroup.Blocks);
                    foreach (PlcBlockUserGroup usergroup in _plcSoftware.BlockGroup.Groups)
                    {
                        systemUserGroups.Push(usergroup);
                    }
                }
                else
                {
                    // get folder
                    int index = 0;
                    // Walks down the folder path one name per level, stopping early when a level
                    // is not found; the last group reached is the only starting point for the
                    // search below.
                    PlcBlockUserGroup folderFind = _plcSoftware.BlockGroup.Groups.Find(folderCollection[index++]);
                    while (folderFind != null && index < folderCollection.Count)
                    {
                        folderFind = folderFind.Groups.Find(folderCollection[index++]);
                    }
                    systemUserGroups.Push(folderFind);
                }
                // Depth-first walk with an explicit stack: each popped group adds its own blocks
                // and pushes its subgroups, so every nested group is visited once.
                while (systemUserGroups.Count > 0)
                {
                    PlcBlockUserGroup usergroup = systemUserGroups.Pop();
                    blockCompositionList.Add(usergroup.Blocks);
                    foreach (PlcBlockUserGroup subusergroup in usergroup.Groups)
                    {
                        systemUserGroups.Push(subusergroup);
                    }
                }
                // Compositions are searched in collection order, so with duplicate names across
                // groups the earliest visited group's block is returned.
                foreach (PlcBlockComposition composition in blockCompositionList)
                {
                    PlcBlock foundBlock = composition.Find(name);
                    if (foundBlock != null)
                    {
                        return foundBlock;
                    }
                }
            }
            // Reached when no PLC software was found or no composition holds a block with this
            // name; ImportConfig then skips the runtime group.
            return null;
        }
    }
}
