/*
 * Wraps the safety administration of one PLC device item: it reads the logon and password state,
 * exports the settings and runtime groups to an XML file, and applies such a file back.
 * ExportConfig copies values into a SafetyAdministrationConfiguration model, reading optional
 * attributes through GetAttribute so missing ones become null, and writes the model with
 * BasicHelper.WriteXml. ImportConfig reads that model back, writes the settings, deletes all
 * existing runtime groups and recreates them. It resolves each group's blocks by name through
 * GetProgramblockByName, which searches the PLC software's block groups. Engineering and
 * non-recoverable exceptions are logged and rethrown as OpennessAccessException.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Safety;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Enums = Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessApi18.Implementations
{
    /// <inheritdoc cref="ISafetyAdministration" />
    public sealed class SafetyAdministration : MarshalByRefObject, ISafetyAdministration
    {
        /// <summary>
        /// Base file name shared by export and import: export writes it with an xml extension, and
        /// import searches the given folder for this name plus .xml.
        /// </summary>
        private const string _safetyAdministrationConfigurationFileName = "SafetyAdministrationConfiguration";

        /// <summary>
        /// Safety Administration
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Safety.SafetyAdministration _safetyAdministration;

        /// <summary>
        /// Plc which is holding this SafetyAdministration
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DeviceItem _plc;

        /// <summary>
        /// _log
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(SafetyAdministration));

        /// <summary>
        /// Initializes a new instance of the <see cref="SafetyAdministration"/> class.
        /// </summary>
        /// <param name="safetyAdministration">The safety administration.</param>
        internal SafetyAdministration(Engineering.Safety.SafetyAdministration safetyAdministration, DeviceItem plc)
        {
            // Both the safety administration and the owning PLC are required; the PLC is kept so
            // that blocks can be resolved by name during import.
            this._safetyAdministration = safetyAdministration ?? throw new ArgumentNullException(nameof(safetyAdministration));
            this._plc = plc ?? throw new ArgumentNullException(nameof(plc));
        }

        /// <inheritdoc/>
        public bool IsLoggedOnToSafetyOfflineProgram()
        {
            var VarResult = false;

            // Engineering and non-recoverable exceptions are logged and rethrown as
            // OpennessAccessException carrying only the trimmed message, and other exceptions pass
            // through. The same pattern repeats in the other members.
            try
            {
                VarResult = this._safetyAdministration.IsLoggedOnToSafetyOfflineProgram;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var NewVarOpennessException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, NewVarOpennessException);
                throw NewVarOpennessException;
            }

            return VarResult;
        }

        /// <inheritdoc/>
        public bool IsSafetyOfflineProgramPasswordSet()
        {
            var VarResult = false;

            try
            {
                VarResult = this._safetyAdministration.IsSafetyOfflineProgramPasswordSet;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var NewVarOpennessException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, NewVarOpennessException);
                throw NewVarOpennessException;
            }

            return VarResult;
        }

        /// <inheritdoc/>
        public string? GetOfflineSerialNumber()
        {
            try
            {
                // Read through the engineering object's own GetAttribute rather than the checking
                // wrapper below, so no existence check is made here; a value that is not a string
                // yields null through as.
                return this._safetyAdministration.GetAttribute("OfflineSerialNumber") as string;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var NewVarOpennessException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, NewVarOpennessException);
                throw NewVarOpennessException;
            }
        }

        /// <inheritdoc/>
        public object? GetAttribute(IEngineeringObject obj, string name)
        {
            // The attribute is read only when the object lists one with exactly this name,
            // compared case-sensitively; otherwise null is returned, so callers can treat
            // attributes a device does not offer as optional. obj is dereferenced directly and
            // must not be null.
            if (obj.GetAttributeInfos().FirstOrDefault(x => x.Name == name) != null)
            {
                return obj.GetAttribute(name);
            }

            return null;
        }

        /// <inheritdoc/>
        public void ExportConfig(string targetDirectoryPath)
        {
            // The file path is built before the try block, so any exception from
            // BasicHelper.BuildPath propagates without being wrapped.
            string fileName = BasicHelper.BuildPath(targetDirectoryPath, default, _safetyAdministrationConfigurationFileName, "xml");

            try
            {
                // The target folder is created if it is missing and an older export is deleted, so
                // the XML is written to a new file.
                Directory.CreateDirectory(BasicHelper.NameToPathName(targetDirectoryPath));
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                var output = new SafetyAdministrationConfiguration();
                output.IsSafetyOfflineProgramPasswordSet = this._safetyAdministration.IsSafetyOfflineProgramPasswordSet;
                // The serial number is read through GetOfflineSerialNumber and may be null.
                output.OfflineSerialNumber = this.GetOfflineSerialNumber();

                output.Settings.ActivationOfFChangeHistory = this._safetyAdministration.Settings.ActivationOfFChangeHistory;
                output.Settings.CreateDriverInstanceDataBlocksWithoutPrefix = this._safetyAdministration.Settings.CreateDriverInstanceDataBlocksWithoutPrefix;
                // Optional settings use GetAttribute with a nullable cast, so a setting this
                // device does not offer is stored as null rather than failing; a present value of
                // another type throws InvalidCastException.
                output.Settings.EnableConsistentUploadFromFCpu = (bool?)this.GetAttribute(this._safetyAdministration.Settings, "EnableConsistentUploadFromFCpu");
                output.Settings.SafetyModeCanBeDisabled = this._safetyAdministration.Settings.SafetyModeCanBeDisabled;
                // Only the numeric Value of the safety system version is stored; ImportConfig maps
                // it back to a version object.
                output.Settings.SafetySystemVersionValue = this._safetyAdministration.Settings.SafetySystemVersion.Value;
                output.Settings.EnableFCommunicationIdTag = (bool?)this.GetAttribute(this._safetyAdministration.Settings, "EnableFCommunicationIdTag");

                // The engineering enum is mapped member by member to the contract enum. Any other
                // value throws ArgumentOutOfRangeException, which the catch filter does not wrap.
                switch (this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode)
                {
                    case BlockNumbersManagementMode.Automatic:
                        output.Settings.AssignmentOfBlockNumbers.ManagementMode = Enums.BlockNumbersManagementMode.Automatic;
                        break;
                    case BlockNumbersManagementMode.Manual:
                        output.Settings.AssignmentOfBlockNumbers.ManagementMode = Enums.BlockNumbersManagementMode.Manual;
                        break;
                    default: throw new ArgumentOutOfRangeException(nameof(this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode), this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode, null);
                }

                // The From and To bounds are exported in either management mode, but ImportConfig
                // applies them only in Manual mode.
                output.Settings.AssignmentOfBlockNumbers.FromDB = this._safetyAdministration.Settings.AssignmentOfBlockNumbers.FromDB;
                output.Settings.AssignmentOfBlockNumbers.FromFB = this._safetyAdministration.Settings.AssignmentOfBlockNumbers.FromFB;
                output.Settings.AssignmentOfBlockNumbers.FromFC = this._safetyAdministration.Settings.AssignmentOfBlockNumbers.FromFC;
                output.Settings.AssignmentOfBlockNumbers.ToDB = this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ToDB;
                output.Settings.AssignmentOfBlockNumbers.ToFB = this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFB;
                output.Settings.AssignmentOfBlockNumbers.ToFC = this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFC;

                // Each runtime group is copied into a contract model. Its FOB cycle time, number,
                // phase shift and priority are optional attributes read as int? and may be null.
                foreach (Engineering.Safety.RuntimeGroup runtimeGroup in this._safetyAdministration.RuntimeGroups)
                {
                    var group = new Siemens.TiaPortal.OpennessContracts.Models.Serialization.RuntimeGroup
                    {
                        Name = runtimeGroup.Name,
                        FOBCycleTime = (int?)this.GetAttribute(runtimeGroup, "FOBCycleTime"),
                        FOBEventClass = runtimeGroup.FOBEventClass,
                        FOBName = runtimeGroup.FOBName,
                        FOBNumber = (int?)this.GetAttribute(runtimeGroup, "FOBNumber"),
                        FOBPhaseShift = (int?)this.GetAttribute(runtimeGroup, "FOBPhaseShift"),
                        FOBPriority = (int?)this.GetAttribute(runtimeGroup, "FOBPriority"),
                        InfoDbName = runtimeGroup.InfoDbName,
                        MainSafetyBlockIDbName = runtimeGroup.MainSafetyBlockIDbName,
                        MainSafetyBlockName = runtimeGroup.MainSafetyBlockName,
                        MaximumCycleTime = runtimeGroup.MaximumCycleTime,
                        PostProcessingName = runtimeGroup.PostProcessingName,
                        PreProcessingName = runtimeGroup.PreProcessingName,
                        WarnCycleTime = runtimeGroup.WarnCycleTime
                    };
                    output.RuntimeGroups.Add(group);
                }

                // The file is written only after the whole model is built, so a failure above
                // leaves no new file, although any earlier export was already deleted.
                BasicHelper.WriteXml(fileName, output);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var NewVarOpennessException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, NewVarOpennessException);
                throw NewVarOpennessException;
            }
        }

        /// <inheritdoc/>
        public void ImportConfig(string importRootDirectory)
        {
            try
            {
                // The pattern has no wildcards and subfolders are not searched. If no matching
                // file exists, nothing is imported, and a missing folder throws
                // DirectoryNotFoundException, which is not wrapped.
                var files = Directory.GetFiles(importRootDirectory, $"{_safetyAdministrationConfigurationFileName}.xml");
                foreach (var filePath in files)
                {
                    BasicHelper.GetNamespaces(filePath);
                    // The file is read into the same model type that ExportConfig writes.
                    var saconf = (SafetyAdministrationConfiguration)BasicHelper.ReadXml<SafetyAdministrationConfiguration>(filePath);

                    this._safetyAdministration.Settings.ActivationOfFChangeHistory = saconf.Settings.ActivationOfFChangeHistory;
                    this._safetyAdministration.Settings.CreateDriverInstanceDataBlocksWithoutPrefix = saconf.Settings.CreateDriverInstanceDataBlocksWithoutPrefix;
                    // Optional settings are written only when the file holds a value, so settings
                    // exported as null keep their current value on the target.
                    if (saconf.Settings.EnableConsistentUploadFromFCpu != null)
                    {
                        this._safetyAdministration.Settings.SetAttribute("EnableConsistentUploadFromFCpu", saconf.Settings.EnableConsistentUploadFromFCpu);
                    }

                    if (saconf.Settings.EnableFCommunicationIdTag != null)
                    {
                        this._safetyAdministration.Settings.SetAttribute("EnableFCommunicationIdTag", saconf.Settings.EnableFCommunicationIdTag);
                    }

                    this._safetyAdministration.Settings.SafetyModeCanBeDisabled = saconf.Settings.SafetyModeCanBeDisabled;

                    // The version is looked up by its numeric Value among the versions the target
                    // accepts; with no match, the current version stays unchanged.
                    var version = this._safetyAdministration.Settings.GetApplicableSafetySystemVersions().FirstOrDefault(x => x.Value == saconf.Settings.SafetySystemVersionValue);
                    if (version != null)
                    {
                        this._safetyAdministration.Settings.SetAttribute("SafetySystemVersion", version);
                    }

                    // A value outside the two known modes throws ArgumentOutOfRangeException,
                    // unwrapped, after the settings above have already been written.
                    switch (saconf.Settings.AssignmentOfBlockNumbers.ManagementMode)
                    {
                        case Enums.BlockNumbersManagementMode.Automatic:
                            this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode = BlockNumbersManagementMode.Automatic;
                            break;
                        case Enums.BlockNumbersManagementMode.Manual:
                            this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode = BlockNumbersManagementMode.Manual;
                            break;
                        default: throw new ArgumentOutOfRangeException(nameof(saconf.Settings.AssignmentOfBlockNumbers.ManagementMode), saconf.Settings.AssignmentOfBlockNumbers.ManagementMode, null);
                    }

                    // Block ranges are applied only in Manual mode. The upper bounds are first set
                    // to 59999 for DB and 65535 for FB and FC, then the saved lower bounds and
                    // finally the saved upper bounds are written. Each assignment goes straight to
                    // the engineering object, so the order decides which intermediate ranges it
                    // sees.
                    if (this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ManagementMode == BlockNumbersManagementMode.Manual)
                    {
                        this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ToDB = 59999;
                        this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFB = 65535;
                        this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFC = 65535;
                        this._safetyAdministration.Settings.AssignmentOfBlockNumbers.FromDB = saconf.Settings.AssignmentOfBlockNumbers.FromDB;
                        this._safetyAdministration.Settings.AssignmentOfBlockNumbers.FromFB = saconf.Settings.AssignmentOfBlockNumbers.FromFB;
                        this._safetyAdministration.Settings.AssignmentOfBlockNumbers.FromFC = saconf.Settings.AssignmentOfBlockNumbers.FromFC;
                        this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ToDB = saconf.Settings.AssignmentOfBlockNumbers.ToDB;
                        this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFB = saconf.Settings.AssignmentOfBlockNumbers.ToFB;
                        this._safetyAdministration.Settings.AssignmentOfBlockNumbers.ToFC = saconf.Settings.AssignmentOfBlockNumbers.ToFC;
                    }

                    // delete all before import
                    foreach (var runtimeGroup in this._safetyAdministration.RuntimeGroups.ToList())
                    {
                        runtimeGroup.Delete();
                    }

                    foreach (var group in saconf.RuntimeGroups)
                    {
                        // Both blocks are looked up by name across the PLC's program blocks; the
                        // block named by MainSafetyBlockIDbName is passed as the third argument to
                        // Create.
                        var mainSafetyBlock = this.GetProgramblockByName(group.MainSafetyBlockName);
                        var mainInfoBlock = this.GetProgramblockByName(group.MainSafetyBlockIDbName);
                        // A group whose blocks cannot both be found is skipped with a warning, so
                        // the import can end with fewer groups than the file lists.
                        if (mainInfoBlock != null && mainSafetyBlock != null)
                        {
                            var runtimeGroup = this._safetyAdministration.RuntimeGroups.Create(group.Name, mainSafetyBlock, mainInfoBlock);
                            runtimeGroup.MaximumCycleTime = group.MaximumCycleTime;
                            // Create gives the group an info data block name, and the saved name
                            // is written only when it differs.
                            if (runtimeGroup.InfoDbName != group.InfoDbName)
                            {
                                runtimeGroup.InfoDbName = group.InfoDbName;
                            }

                            runtimeGroup.WarnCycleTime = group.WarnCycleTime;
                            // FOB attributes and the pre- and post-processing names are applied
                            // only when the file holds a value, while the maximum and warn cycle
                            // times are always written.
                            if (group.FOBCycleTime != null)
                            {
                                runtimeGroup.SetAttribute("FOBCycleTime", group.FOBCycleTime);
                            }

                            if (group.FOBNumber != null)
                            {
                                runtimeGroup.SetAttribute("FOBNumber", group.FOBNumber);
                            }

                            if (group.FOBPhaseShift != null)
                            {
                                runtimeGroup.SetAttribute("FOBPhaseShift", group.FOBPhaseShift);
                            }

                            if (group.FOBPriority != null)
                            {
                                runtimeGroup.SetAttribute("FOBPriority", group.FOBPriority);
                            }

                            if (group.PostProcessingName != null)
                            {
                                runtimeGroup.PostProcessingName = group.PostProcessingName;
                            }

                            if (group.PreProcessingName != null)
                            {
                                runtimeGroup.PreProcessingName = group.PreProcessingName;
                            }
                        }
                        else
                        {
                            this._log.Warn("  function or data block could not be found");
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var NewVarOpennessException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, NewVarOpennessException);
                throw NewVarOpennessException;
            }
        }

        /// <summary>
        /// Gets the Programblock with specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        private PlcBlock? GetProgramblockByName(string name)
        {
            PlcSoftware? plcSoftware = null;

            // The block lookup needs PlcSoftware behind the PLC's software container; without it
            // the method returns null.
            SoftwareContainer? container = this._plc.GetService<SoftwareContainer>();
            if (container != null && container.Software != null && container.Software is PlcSoftware softwareContainer)
            {
                plcSoftware = container.Software as PlcSoftware;
            }

            if (plcSoftware != null)
            {
                var blockCompositions = new List<PlcBlockComposition>(16);
                var groups = new Stack<PlcBlockUserGroup>(16);
                // When BasicHelper.GetFolderStructure yields segments, the search covers only the
                // user group reached by following them down from the top block group, plus all of
                // its subgroups. Otherwise the root block list and every top-level user group are
                // searched.
                var folderStructure = BasicHelper.GetFolderStructure(null);
                if (folderStructure.Count > 0)
                {
                    var groupPos = 0;
                    PlcBlockUserGroup? group = plcSoftware.BlockGroup.Groups.Find(folderStructure[groupPos++]);
                    while (group != null && groupPos < folderStructure.Count)
                    {
                        group = group.Groups.Find(folderStructure[groupPos++]);
                    }

                    groups.Push(group);
                }
                else
                {
                    blockCompositions.Add(plcSoftware.BlockGroup.Blocks);
                    foreach (PlcBlockUserGroup visitedGroup in plcSoftware.BlockGroup.Groups)
                    {
                        groups.Push(visitedGroup);
                    }
                }

                // Depth-first walk: each popped group adds its own blocks and pushes its
                // subgroups, so every nested level is collected.
                while (groups.Count > 0)
                {
                    PlcBlockUserGroup groupToVisit = groups.Pop();
                    blockCompositions.Add(groupToVisit.Blocks);

                    foreach (PlcBlockUserGroup visitedGroup in groupToVisit.Groups)
                    {
                        groups.Push(visitedGroup);
                    }
                }

                // Compositions are searched in the order they were collected, root blocks first
                // when included, then groups in pop order. The first block with the given name is
                // returned, and null when none matches.
                foreach (PlcBlockComposition blockGroup in blockCompositions)
                {
                    PlcBlock block = blockGroup.Find(name);

                    if (block != null)
                    {
                        return block;
                    }
                }
            }

            return null;
        }
    }
}
