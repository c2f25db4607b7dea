/*
 * Wraps one TIA Portal Openness PLC software unit behind the ISoftwareUnit contract. Through it a
 * caller can read the unit's name, attributes and contents, compile or delete it, import and
 * export its configuration, and export its cross references. The content getters walk the unit's
 * block, tag table, type and external source group trees with an explicit stack, then wrap each
 * object they find in a contract model. Named value type files are copied into a TYPES folder
 * under the project's src directory, keyed by parent device name and unit name, and are read back
 * from the same folder. Many members turn EngineeringException and NonRecoverableException into
 * OpennessAccessException with the trimmed message, while other exceptions pass through unchanged.
 */
using System;
using System.Collections.Generic;
using Siemens.Engineering;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;


using System.IO;
using System.Linq;
using log4net;
using CrossReferenceFilter = Siemens.TiaPortal.OpennessContracts.Enums.CrossReferenceFilter;
using GeneralImportOptions = Siemens.TiaPortal.OpennessContracts.Enums.GeneralImportOptions;
using Relation = Siemens.TiaPortal.OpennessContracts.Models.Serialization.Relation;
using UnitRelationType = Siemens.TiaPortal.OpennessContracts.Enums.UnitRelationType;


namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Provides an interface to access software unit related functionality in Openness
    /// </summary>
    public sealed class SoftwareUnit : BaseScripting, ISoftwareUnit
    {
        #region Fields

        /// <summary>
        /// The CA2213 suppression marks that this class does not dispose the wrapped Openness unit,
        /// and DebuggerBrowsable hides the field from debugger views. Every member reads from or
        /// writes to this one object.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA2213")]
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly PlcUnitBase _plcUnit;

        /// <summary>
        /// Logger for this class's own messages; the base class gets its logger through a separate
        /// GetLogger call for the same type.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(SoftwareUnit));

        #endregion

        /// <summary>
        /// Initializes a new instance of <see cref="SoftwareUnit"/>.
        /// </summary>
        /// <param name="plcUnit">Underlying SW unit</param>
        internal SoftwareUnit(PlcUnitBase plcUnit) : base(plcUnit, LogManager.GetLogger(typeof(SoftwareUnit)))
        {
            // A null unit is rejected with ArgumentNullException, so no later member needs its own
            // null check on _plcUnit.
            _plcUnit = plcUnit ?? throw new ArgumentNullException(nameof(plcUnit));
        }

        #region Privates

        /// <summary>
        /// Deletion happens only when the wrapped unit is a PlcUnit; for any other PlcUnitBase the
        /// call does nothing and the wrapper is not disposed.
        /// </summary>
        protected override void InnerDelete()
        {
            if (_plcUnit is PlcUnit unit)
            {
                unit.Delete();
                // Dispose runs only after the Openness delete has returned, so a delete that
                // throws leaves this wrapper undisposed.
                Dispose();
            }
        }
        #endregion

        #region ISoftwareUnit

        /// <summary>
        /// Retrieves the name of the software unit
        /// </summary>
        public string GetName()
        {
            _log.Info("Retrieving software unit name...");
            try
            {
                // Reading Name goes through the Openness object and can throw; only the two
                // Openness exception types are converted below.
                string name = _plcUnit.Name;
                _log.Debug($"Retrieved software unit name: '{name}'");
                return name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Callers then need to handle only OpennessAccessException; the original exception
                // is logged through the wrapper but is not attached as an inner exception.
                var error = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", error);
                throw error;
            }
        }

        /// <summary>
        /// Executes compilation for the software unit
        /// </summary>
        public IExecutionResult Compile()
        {
            // This default-constructed result is what the caller gets when the unit offers no
            // ICompilable service, together with a warning in the log rather than an exception.
            IExecutionResult result = new ExecutionResult();

            _log.Info($"Compiling software unit '{_plcUnit.Name}'...");

            // GetService returns null when the object does not provide the requested service,
            // which is the case tested next.
            var service = _plcUnit.GetService<ICompilable>();
            if (service != null)
            {
                // BasicHelper.Compile runs the compilation and builds the result that is handed
                // back; exceptions from it are not wrapped here.
                result = BasicHelper.Compile(service, _log);
                _log.Info($"Compilation of software unit '{_plcUnit.Name}' completed");
                return result;
            }

            _log.Warn($"Warning: Software unit '{_plcUnit.Name}' has no compiler service available");

            return result;
        }

        /// <summary>
        /// Retrieves all program blocks from language folder
        /// </summary>
        public IReadOnlyList<IProgramBlock> GetProgramBlocks()
        {
            _log.Info($"Retrieving program blocks from software unit '{_plcUnit.Name}'...");
            var progBlocks = new List<ProgramBlock>();

            // Compositions are collected first and expanded into wrappers only after the whole
            // tree walk has finished; the capacity of 16 is only a sizing hint.
            var blockComps = new List<PlcBlockComposition>(16);
            var groupStack = new Stack<PlcBlockUserGroup>(16);

            // An empty folder structure means the whole unit is searched; otherwise its entries
            // name nested groups to descend into, one level per entry.
            var folderStructure = BasicHelper.GetFolderStructure(null);

            if (folderStructure.Count <= 0)
            {
                // Unfiltered case: the root group's own blocks come first, then every top-level
                // user group is queued for the walk below.
                blockComps.Add(_plcUnit.BlockGroup.Blocks);
                foreach (var group in _plcUnit.BlockGroup.Groups)
                {
                    groupStack.Push(group);
                }
            }
            else
            {
                // If we want a subfolder search, push the folder and check for subfolders:
                int i = 0;
                // Each entry is looked up one level below the previous match; for entries A and B
                // this finds group A under the root, then B under A. If a level has no match,
                // cBlock becomes null, the loop stops, nothing is pushed and the method returns an
                // empty list. In this filtered case the root's own blocks are never included.
                var cBlock = _plcUnit.BlockGroup.Groups.Find(folderStructure[i++]);
                while (cBlock != null && i < folderStructure.Count)
                {
                    cBlock = cBlock.Groups.Find(folderStructure[i++]);
                }

                if (cBlock != null)
                {
                    groupStack.Push(cBlock);
                }
            }

            // Depth-first walk with an explicit stack: each popped group adds its blocks and
            // pushes its subgroups, so groups at any depth are visited once. Because the last
            // pushed group is popped first, with top-level groups A then B the blocks of B's
            // subtree are listed before those of A's.
            while (groupStack.Count > 0)
            {
                var curBlock = groupStack.Pop();
                blockComps.Add(curBlock.Blocks);

                foreach (var group in curBlock.Groups)
                {
                    groupStack.Push(group);
                }
            }

            foreach (var blockComp in blockComps)
            {
                foreach (var block in blockComp)
                {
                    _log.Debug($"Found program block: '{block.Name}'");
                    // Each Openness block gets its own ProgramBlock wrapper, and the List itself
                    // is returned as the read-only result.
                    progBlocks.Add(new ProgramBlock(block));
                }
            }

            _log.Debug($"Retrieved {progBlocks.Count} program blocks from software unit '{_plcUnit.Name}'");
            return progBlocks;
        }

        /// <summary>
        /// Imports the configuration of a software unit from file.
        /// </summary>
        /// <param name="importFilePath">The path of XML configuration file that contains the contract data.</param>
        public void ImportConfiguration(string importFilePath)
        {
            _log.Info($"Importing software unit configuration from '{importFilePath}'...");

            // Whitespace-only paths count as missing and raise ArgumentNullException before the
            // file system is touched. This check and the FileNotFoundException below sit outside
            // the try, so they reach the caller unwrapped.
            if (string.IsNullOrWhiteSpace(importFilePath))
            {
                throw new ArgumentNullException(nameof(importFilePath));
            }

            if (!File.Exists(importFilePath))
            {
                throw new FileNotFoundException(null, importFilePath);
            }

            try
            {
                // The whole XML file is deserialized into SoftwareUnitConfiguration before any
                // property of the unit is changed.
                var resourceData =
                    BasicHelper.ReadXml<SoftwareUnitConfiguration>(importFilePath);

                // Properties are written in the order Author, Name, NamespacePreset, and then
                // relations are created one by one. If a later step throws, the values already
                // written stay on the unit.
                _plcUnit.Author = resourceData.Author;
                _plcUnit.Name = resourceData.Name;
                _plcUnit.NamespacePreset = resourceData.NamespacePreset;

                foreach (var relation in resourceData.Relations)
                {
                    _log.Debug($"Creating relation '{relation.RelatedObject}' of type '{relation.RelationType}'");
                    // The contract enum is mapped case by case onto the Openness UnitRelationType.
                    // An unmapped value throws ArgumentOutOfRangeException, which the catch filter
                    // below does not match, so it propagates unchanged.
                    switch (relation.RelationType)
                    {
                        case UnitRelationType.Uses:
                            _plcUnit.Relations.Create(relation.RelatedObject, Engineering.SW.Units.UnitRelationType.Uses);
                            break;
                        case UnitRelationType.UsedBy:
                            _plcUnit.Relations.Create(relation.RelatedObject, Engineering.SW.Units.UnitRelationType.UsedBy);
                            break;
                        case UnitRelationType.Isolated:
                            _plcUnit.Relations.Create(relation.RelatedObject,
                                Engineering.SW.Units.UnitRelationType.Isolated);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(relation.RelationType), relation.RelationType, null);
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var error = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", error);
                throw error;
            }

            _log.Debug($"Software unit configuration imported successfully from '{importFilePath}'");
        }

        /// <summary>
        /// Imports blocks from the given root directory into this software unit.
        /// </summary>
        public void ImportBlocks(string importRootDirectory, GeneralImportOptions importOptions)
        {
            _log.Info($"Start importing blocks from '{importRootDirectory}'");
            // Both the unit's block group and its external source group are handed to
            // ImportHelper; the returned file count is used only for the log message.
            int numImportedFiles = ImportHelper.CreateBlockGroupsAndImportFiles(_plcUnit.BlockGroup, _plcUnit.ExternalSourceGroup, importRootDirectory, importOptions, _log);
            _log.Debug($"Finished importing blocks ({numImportedFiles} files imported)");
        }

        /// <summary>
        /// Imports PLC tags from the given root directory into this software unit
        /// </summary>
        public void ImportPlcTags(string importRootDirectory, GeneralImportOptions importOptions)
        {
            _log.Info($"Start importing PLC tags from '{importRootDirectory}'");
            // Only the tag table group is passed here, and the imported file count is used only
            // for logging.
            int numImportedFiles = ImportHelper.CreateTagGroupAndImportFiles(_plcUnit.TagTableGroup, importRootDirectory, importOptions, _log);
            _log.Debug($"Finished importing PLC tags from ({numImportedFiles} files imported)");
        }

        /// <summary>
        /// Imports data types from the given root directory into this software unit.
        /// </summary>
        public void ImportDataTypes(string importRootDirectory, GeneralImportOptions importOptions)
        {
            // Named value type files are copied before the data type import starts; if that copy
            // step throws, no data types are imported.
            ImportNamedValueTypes(_plcUnit.Name, importRootDirectory);

            _log.Info($"Start importing data types from '{importRootDirectory}'");

            // Types receive the same external source group that ImportBlocks passes to its helper.
            int numImportedFiles = ImportHelper.CreateTypeGroupsAndImportFiles(_plcUnit.TypeGroup, _plcUnit.ExternalSourceGroup, importRootDirectory, importOptions, _log);
            _log.Debug($"Finished importing data types ({numImportedFiles} files imported)");
        }

        /// <summary>
        /// Imports named value types from the given file or subdirectory into this software unit.
        /// </summary>
        private void ImportNamedValueTypes(string unitName, string importRootDirectory)
        {
            try
            {
                _log.Debug($"Importing named value types for unit '{unitName}' from '{importRootDirectory}'");

                // Both values are needed to build the target folder. When the unit has no
                // DeviceItem ancestor or no parent project, the whole copy is skipped without an
                // error or a log warning.
                var parentDeviceName = GetParentDeviceName(_plcUnit);
                var project = BasicHelper.GetParentProject(_plcUnit);

                if (parentDeviceName != null && project != null)
                {
                    // The target is the project directory joined with src, the device name, UNITS,
                    // the unit name and TYPES; GetNamedValueTypes reads the same folder, so copied
                    // files show up there. For project directory C:\P, device PLC_1 and unit U1
                    // this is C:\P\src\PLC_1\UNITS\U1\TYPES.
                    var typeDir = Path.Combine(new[] { project.Path.Directory.FullName, "src", parentDeviceName, "UNITS", unitName, "TYPES" });
                    string pattern = "*.nvt";

                    // AllDirectories lists every nested folder, while EnumerateFiles below looks
                    // only at one folder's top level, so each .nvt file is visited exactly once.
                    var subDirectories = Directory.GetDirectories(importRootDirectory, "*", SearchOption.AllDirectories);
                    var rootNvtFiles = Directory.EnumerateFiles(importRootDirectory, pattern);

                    foreach (string fullFileName in rootNvtFiles)
                    {
                        if (!string.IsNullOrEmpty(fullFileName))
                        {
                            // TYPES is created only when at least one root-level file exists;
                            // files from subfolders create their own destination folder further
                            // down.
                            if (!Directory.Exists(typeDir))
                            {
                                Directory.CreateDirectory(typeDir);
                            }

                            _log.Debug($"Copying named value type file '{Path.GetFileName(fullFileName)}'");
                            // Root-level files land directly in TYPES, and overwrite is true, so a
                            // file with the same name already there is replaced.
                            File.Copy(fullFileName, Path.Combine(typeDir, Path.GetFileName(fullFileName)), true);
                        }
                    }

                    foreach (var subDirectory in subDirectories)
                    {
                        var subdirNvtFiles = Directory.EnumerateFiles(subDirectory, pattern);

                        foreach (string fullFileName in subdirNvtFiles)
                        {
                            string nvtName = Path.GetFileNameWithoutExtension(fullFileName);
                            // The path is split on its separators, and the folders after the import
                            // root's own name are recreated under TYPES. For root C:\in\types and
                            // file C:\in\types\A\B\x.nvt, this gives folders A and B, and the file
                            // goes to TYPES\A\B\x.nvt.
                            var folderStructure = Path.GetDirectoryName(fullFileName)?.Split('\\', '/');
                            // The position of the import root's folder name in the split path
                            // marks where the part to recreate begins; only the segments after it
                            // are kept.
                            var dirName = new DirectoryInfo(importRootDirectory).Name;
                            var fileIndex = Array.IndexOf(folderStructure, dirName);

                            List<string> folders = new List<string>();
                            for (int i = fileIndex + 1; i < folderStructure.Length; i++)
                            {
                                folders.Add(folderStructure[i]);
                            }

                            // BuildPath combines the TYPES folder, the recreated subfolders, the
                            // file's base name and the nvt extension into the destination file
                            // path.
                            var destFullFile = BasicHelper.BuildPath(typeDir, folders, nvtName, "nvt");

                            var dir = Path.GetDirectoryName(destFullFile);
                            // The nested destination folder, including any missing parents, is
                            // created before copying, and existing files are overwritten as at the
                            // root.
                            if (!Directory.Exists(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }

                            _log.Debug($"Copying named value type file '{Path.GetFileName(fullFileName)}' to '{dir}'");
                            File.Copy(fullFileName, destFullFile, true);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only Openness exceptions are wrapped; file system exceptions from the copying,
                // such as IOException or UnauthorizedAccessException, reach the caller unchanged.
                var error = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", error);
                throw error;
            }
        }

        /// <summary>
        /// Exports the configuration data which is required to create a new software unit on an instance of
        /// server with the same contracts.
        /// </summary>
        /// <param name="exportFilePath">The export XML file path.</param>
        public void ExportConfiguration(string exportFilePath)
        {
            _log.Info($"Exporting software unit configuration to '{exportFilePath}'...");

            // This check is outside the try, so an empty or whitespace path raises
            // ArgumentNullException before any directory is created.
            if (string.IsNullOrWhiteSpace(exportFilePath))
            {
                throw new ArgumentNullException(nameof(exportFilePath));
            }

            try
            {
                //// Prepare the File directory for export
                Directory.CreateDirectory(Path.GetDirectoryName(exportFilePath) ?? throw new InvalidOperationException());
                // Any existing file is deleted so the XML goes to a fresh file. A path with no
                // directory part has already raised InvalidOperationException above, which the
                // catch filter does not match.
                if (File.Exists(exportFilePath))
                {
                    File.Delete(exportFilePath);
                }

                // Captures what ImportConfiguration reads back (Name, Author, NamespacePreset and
                // the relations), plus a safety flag that ImportConfiguration does not apply.
                var exportData = new SoftwareUnitConfiguration();
                exportData.Name = _plcUnit.Name;
                exportData.Author = _plcUnit.Author;
                exportData.NamespacePreset = _plcUnit.NamespacePreset;

                // SafetyUnit is set only when the unit is a PlcSafetyUnit; for any other unit it
                // keeps the model's default value.
                if (_plcUnit is PlcSafetyUnit)
                {
                    exportData.SafetyUnit = true;
                }

                exportData.Relations = new List<Relation>();
                foreach (var relation in _plcUnit.Relations)
                {
                    var relationModel = new Relation();
                    // Reverse of the mapping in ImportConfiguration, so an exported file can
                    // recreate the same relations. An unknown Openness relation type throws
                    // ArgumentOutOfRangeException before anything is written.
                    switch (relation.RelationType)
                    {
                        case Engineering.SW.Units.UnitRelationType.Uses:
                            relationModel.RelationType = UnitRelationType.Uses;
                            break;
                        case Engineering.SW.Units.UnitRelationType.UsedBy:
                            relationModel.RelationType = UnitRelationType.UsedBy;
                            break;
                        case Engineering.SW.Units.UnitRelationType.Isolated:
                            relationModel.RelationType = UnitRelationType.Isolated;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(relation.RelationType), relation.RelationType, null);
                    }

                    relationModel.RelatedObject = relation.RelatedObject;

                    _log.Debug($"Exporting relation '{relationModel.RelatedObject}' of type '{relationModel.RelationType}'");

                    exportData.Relations.Add(relationModel);
                }


                // The file is written only after every relation has been mapped, so a mapping
                // failure leaves no file, since any old one was already deleted.
                BasicHelper.WriteXml(exportFilePath, exportData);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var error = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", error);
                throw error;
            }

            _log.Debug($"Software unit configuration exported successfully");
        }

        /// <summary>
        /// Retrieves all the plctagtables from tag tables folder 
        /// </summary>
        public IReadOnlyList<IPlcTagTable> GetPlcTagTables()
        {
            _log.Info($"Retrieving PLC tag tables from software unit '{_plcUnit.Name}'...");
            var tagTables = new List<PlcTagTable>();

            // Same walk as GetProgramBlocks, applied to tag table groups. Unfiltered, the root tag
            // tables come first, followed by every nested user group; filtered, only the named
            // subgroup's subtree is returned. Openness exceptions here are not wrapped.
            var tagTableComps = new List<PlcTagTableComposition>(16);
            var groupStack = new Stack<PlcTagTableUserGroup>(16);

            var folderStructure = BasicHelper.GetFolderStructure(null);

            if (folderStructure.Count <= 0)
            {
                tagTableComps.Add(_plcUnit.TagTableGroup.TagTables);
                foreach (var group in _plcUnit.TagTableGroup.Groups)
                {
                    groupStack.Push(group);
                }
            }
            else
            {
                // If we want a subfolder search, push the folder and check for subfolders:
                int i = 0;
                // Descends one group level per folder entry; a missing level leaves cBlock null,
                // so nothing is pushed and the result is empty.
                var cBlock = _plcUnit.TagTableGroup.Groups.Find(folderStructure[i++]);
                while (cBlock != null && i < folderStructure.Count)
                {
                    cBlock = cBlock.Groups.Find(folderStructure[i++]);
                }

                if (cBlock != null)
                {
                    groupStack.Push(cBlock);
                }
            }

            // Each popped group adds its tag tables and queues its subgroups, so groups at any
            // depth are reached.
            while (groupStack.Count > 0)
            {
                var curGroup = groupStack.Pop();
                tagTableComps.Add(curGroup.TagTables);

                foreach (var group in curGroup.Groups)
                {
                    groupStack.Push(group);
                }
            }

            foreach (var tagTableComp in tagTableComps)
            {
                foreach (var tagTable in tagTableComp)
                {
                    _log.Debug($"Found PLC tag table: '{tagTable.Name}'");
                    // Every Openness tag table is wrapped in a PlcTagTable before being returned.
                    tagTables.Add(new PlcTagTable(tagTable));
                }
            }

            _log.Debug($"Retrieved {tagTables.Count} PLC tag tables from software unit '{_plcUnit.Name}'");
            return tagTables;
        }

        /// <summary>
        /// Retrieves system blocks.
        /// </summary>
        public IReadOnlyList<ISystemBlock> GetSystemBlocks()
        {
            try
            {
                _log.Info($"Retrieving system blocks from software unit '{_plcUnit.Name}'...");
                var sysBlocks = new List<SystemBlock>();

                var blockComps = new List<PlcBlockComposition>(16);
                var groupStack = new Stack<PlcSystemBlockGroup>(16);

                // Without any system block group the method returns an empty list; when there are
                // several, only the first is searched.
                if (_plcUnit.BlockGroup.SystemBlockGroups != null && _plcUnit.BlockGroup.SystemBlockGroups.Count > 0)
                {
                    var folderStructure = BasicHelper.GetFolderStructure(null);

                    if (folderStructure.Count <= 0)
                    {
                        // Push all sub-groups of "System Blockgroups" group (otherwise only "System Blocks" group returned):
                        foreach (var group in _plcUnit.BlockGroup.SystemBlockGroups[0].Groups)
                        {
                            // Only subgroups of the first system block group are queued. Blocks
                            // held directly in that group itself are not collected in either
                            // branch.
                            groupStack.Push(group);
                        }
                    }
                    else
                    {
                        // If we want a subfolder search, push the folder and check for subfolders:
                        int i = 0;
                        // Folder names are resolved relative to the first system block group, not
                        // to the unit's user block group.
                        var cBlock = _plcUnit.BlockGroup.SystemBlockGroups[0].Groups.Find(folderStructure[i++]);
                        while (cBlock != null && i < folderStructure.Count)
                        {
                            cBlock = cBlock.Groups.Find(folderStructure[i++]);
                        }

                        if (cBlock != null)
                        {
                            groupStack.Push(cBlock);
                        }
                    }

                    // Same stack walk as for program blocks: each popped system group adds its
                    // blocks and queues its subgroups.
                    while (groupStack.Count > 0)
                    {
                        var curBlock = groupStack.Pop();
                        blockComps.Add(curBlock.Blocks);

                        foreach (var group in curBlock.Groups)
                        {
                            groupStack.Push(group);
                        }
                    }

                    foreach (var blockComp in blockComps)
                    {
                        foreach (var block in blockComp)
                        {
                            _log.Debug($"Found system block: '{block.Name}'");
                            // System blocks are wrapped in SystemBlock instead of ProgramBlock, so
                            // callers can tell them apart from user blocks.
                            sysBlocks.Add(new SystemBlock(block));
                        }
                    }
                }

                _log.Debug($"Retrieved {sysBlocks.Count} system blocks from software unit '{_plcUnit.Name}'");
                return sysBlocks;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var error = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", error);
                throw error;
            }
        }

        /// <summary>
        /// Retrieves user data types.
        /// </summary>
        public IReadOnlyList<IUserDataType> GetUserDataTypes()
        {
            try
            {
                _log.Info($"Retrieving user data types from software unit '{_plcUnit.Name}'...");
                var userDataTypes = new List<UserDataType>();

                var plcTypeComps = new List<PlcTypeComposition>(16);
                var groupStack = new Stack<PlcTypeUserGroup>(16);

                var folderStructure = BasicHelper.GetFolderStructure(null);

                if (folderStructure.Count <= 0)
                {
                    // Unfiltered case: the root type group's own types come first, then every
                    // top-level user type group is queued.
                    plcTypeComps.Add(_plcUnit.TypeGroup.Types);
                    foreach (var group in _plcUnit.TypeGroup.Groups)
                    {
                        groupStack.Push(group);
                    }
                }
                else
                {
                    // If we want a subfolder search, push the folder and check for subfolders:
                    int i = 0;
                    // Descends one type group level per folder entry; if any level is missing, no
                    // user types are collected.
                    var cBlock = _plcUnit.TypeGroup.Groups.Find(folderStructure[i++]);
                    while (cBlock != null && i < folderStructure.Count)
                    {
                        cBlock = cBlock.Groups.Find(folderStructure[i++]);
                    }

                    if (cBlock != null)
                    {
                        groupStack.Push(cBlock);
                    }
                }

                // Each popped type group adds its types and queues its subgroups, so groups at any
                // depth are reached.
                while (groupStack.Count > 0)
                {
                    var curBlock = groupStack.Pop();
                    plcTypeComps.Add(curBlock.Types);

                    foreach (var group in curBlock.Groups)
                    {
                        groupStack.Push(group);
                    }
                }

                // Built-in system types come from the first system type group. They are added
                // after all user groups and only when no folder filter is set, and only that
                // group's direct Types are read, not its subgroups. They are also returned as
                // UserDataType wrappers.
                if (_plcUnit.TypeGroup.SystemTypeGroups != null && _plcUnit.TypeGroup.SystemTypeGroups.Count > 0 && folderStructure.Count <= 0)
                {
                    plcTypeComps.Add(_plcUnit.TypeGroup.SystemTypeGroups[0].Types);
                }

                foreach (var plcTypeComp in plcTypeComps)
                {
                    foreach (var plcType in plcTypeComp)
                    {
                        _log.Debug($"Found user data type: '{plcType.Name}'");
                        userDataTypes.Add(new UserDataType(plcType));
                    }
                }

                _log.Debug($"Retrieved {userDataTypes.Count} user data types from software unit '{_plcUnit.Name}'");
                return userDataTypes;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var error = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", error);
                throw error;
            }
        }

        /// <summary>
        /// Retrieves external sources.
        /// </summary>
        public IReadOnlyList<IExternalSource> GetExternalSources()
        {
            try
            {
                _log.Info($"Retrieving external sources from software unit '{_plcUnit.Name}'...");
                var externalSources = new List<ExternalSource>();

                var plcESComps = new List<PlcExternalSourceComposition>(16);
                var groupStack = new Stack<PlcExternalSourceGroup>(16);

                var folderStructure = BasicHelper.GetFolderStructure(null);

                if (folderStructure.Count <= 0)
                {
                    // Unfiltered case: the root external sources come first, then every top-level
                    // external source group is queued.
                    plcESComps.Add(_plcUnit.ExternalSourceGroup.ExternalSources);
                    foreach (var group in _plcUnit.ExternalSourceGroup.Groups)
                    {
                        groupStack.Push(group);
                    }
                }
                else
                {
                    // If we want a subfolder search, push the folder and check for subfolders:
                    int i = 0;
                    // Descends one external source group level per folder entry; a missing level
                    // yields an empty result.
                    var cES = _plcUnit.ExternalSourceGroup.Groups.Find(folderStructure[i++]);
                    while (cES != null && i < folderStructure.Count)
                    {
                        cES = cES.Groups.Find(folderStructure[i++]);
                    }

                    if (cES != null)
                    {
                        groupStack.Push(cES);
                    }
                }

                // Each popped group adds its external sources and queues its subgroups.
                while (groupStack.Count > 0)
                {
                    var curGroup = groupStack.Pop();
                    plcESComps.Add(curGroup.ExternalSources);

                    foreach (var group in curGroup.Groups)
                    {
                        groupStack.Push(group);
                    }
                }

                foreach (var plcESComp in plcESComps)
                {
                    foreach (var plcES in plcESComp)
                    {
                        _log.Debug($"Found external source: '{plcES.Name}'");
                        externalSources.Add(new ExternalSource(plcES));
                    }
                }

                _log.Debug($"Retrieved {externalSources.Count} external sources from software unit '{_plcUnit.Name}'");
                return externalSources;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var error = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", error);
                throw error;
            }
        }

        /// <summary>
        /// Retrieves named value types.
        /// </summary>
        public IReadOnlyList<INamedValueType> GetNamedValueTypes()
        {
            try
            {
                _log.Info($"Retrieving named value types from software unit '{_plcUnit.Name}'...");
                var namedValueTypes = new List<NamedValueType>();

                var parentDeviceName = GetParentDeviceName(_plcUnit);
                var project = BasicHelper.GetParentProject(_plcUnit);

                if (parentDeviceName != null && project != null)
                {
                    // Same folder ImportNamedValueTypes writes to. A missing folder, or a unit
                    // with no device ancestor or project, yields an empty list rather than an
                    // error.
                    var typeDir = Path.Combine(new[] { project.Path.Directory.FullName, "src", parentDeviceName, "UNITS", _plcUnit.Name, "TYPES" });

                    if (Directory.Exists(typeDir))
                    {
                        string pattern = "*.nvt";

                        // Every nested folder is listed and scanned only at its top level, so each
                        // file appears once: root-level files first, then folders in the order
                        // GetDirectories returns them.
                        var subDirectories = Directory.GetDirectories(typeDir, "*", SearchOption.AllDirectories);
                        var rootNvtFiles = Directory.EnumerateFiles(typeDir, pattern);

                        foreach (string fullFileName in rootNvtFiles)
                        {
                            if (!string.IsNullOrEmpty(fullFileName))
                            {
                                _log.Debug($"Found named value type file: '{Path.GetFileName(fullFileName)}'");
                                // Each NamedValueType is built from the file's full path; only
                                // files whose name ends in .nvt are picked up.
                                namedValueTypes.Add(new NamedValueType(fullFileName));
                            }
                        }

                        foreach (var subDirectory in subDirectories)
                        {
                            var subdirNvtFiles = Directory.EnumerateFiles(subDirectory, pattern);

                            foreach (string fullFileName in subdirNvtFiles)
                            {
                                if (!string.IsNullOrEmpty(fullFileName))
                                {
                                    _log.Debug($"Found named value type file: '{Path.GetFileName(fullFileName)}'");
                                    namedValueTypes.Add(new NamedValueType(fullFileName));
                                }
                            }
                        }
                    }
                }

                _log.Debug($"Retrieved {namedValueTypes.Count} named value types from software unit '{_plcUnit.Name}'");
                return namedValueTypes;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var error = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", error);
                throw error;
            }
        }

        /// <summary>
        /// Gets the parent device name of an object if parent is of type <see cref="DeviceItem"/>.
        /// Recursive method.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private string GetParentDeviceName(IEngineeringObject obj)
        {
            // Walks up Parent one level per call until it finds a DeviceItem and returns that
            // item's Name; an object with no parent ends the walk with null. The recursion depth
            // equals the number of levels to that ancestor.
            if (obj.Parent == null)
            {
                return null;
            }

            if (obj.Parent is DeviceItem deviceItem)
            {
                return deviceItem.Name;
            }
            else
            {
                return GetParentDeviceName(obj.Parent);
            }
        }

        #endregion

        #region IExportCrossReferences

        /// <summary>
        /// Writes the cross reference table into an XML-file.
        /// </summary>
        /// <param name="targetDirectoryPath">File direcotry where cross reference XML-file shall be exported.</param>
        /// <param name="filter"><see cref="CrossReferenceFilter"/>.</param>
        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            _log.Info($"Export cross references for software unit '{_plcUnit.Name}' ...");

            try
            {
                Engineering.CrossReference.CrossReferenceFilter filterValue;
                // A missing service is not an error: the method logs a warning, writes no file and
                // returns normally.
                var service = _plcUnit.GetService<CrossReferenceService>();

                if (service != null)
                {
                    // The contract filter is mapped one to one onto the Openness filter. Any other
                    // value throws ArgumentOutOfRangeException, which the catch filter does not
                    // match.
                    switch (filter)
                    {
                        case CrossReferenceFilter.Local:
                            filterValue = Engineering.CrossReference.CrossReferenceFilter.Local;
                            break;
                        case CrossReferenceFilter.Global:
                            filterValue = Engineering.CrossReference.CrossReferenceFilter.Global;
                            break;
                        case CrossReferenceFilter.Direct:
                            filterValue = Engineering.CrossReference.CrossReferenceFilter.Direct;
                            break;
                        case CrossReferenceFilter.All:
                            filterValue = Engineering.CrossReference.CrossReferenceFilter.All;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(filter), filter, null);
                    }

                    // The file name is the unit name with the suffix _XRef and the extension xml,
                    // placed in the target folder with no subfolders; for unit Conveyor this gives
                    // Conveyor_XRef.xml.
                    string fullPath = BasicHelper.BuildPath(targetDirectoryPath, null, $"{_plcUnit.Name}_XRef", "xml");

                    // The Openness cross reference result is converted into the serializable
                    // CrossReferences model, and that model is what WriteXml writes.
                    CrossReferences crossReferenceData = BasicHelper.GetCrossReferences(service.GetCrossReferences(filterValue));
                    BasicHelper.WriteXml(fullPath, crossReferenceData);

                    _log.Debug($"Cross references for software unit '{_plcUnit.Name}' exported successfully to '{fullPath}'.");
                }
                else
                {
                    _log.Warn($"Warning: Software unit '{_plcUnit.Name}' has no cross reference service available. Export skipped.");
                }

                _log.Debug($"Cross reference export finished for software unit '{_plcUnit.Name}'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var error = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", error);
                throw error;
            }
        }

        /// <summary>
        /// Gets a list of the attribute names of a software unit.
        /// </summary>
        /// <returns>All software unit attribute names.</returns>
        public IReadOnlyList<string> GetProperties()
        {
            _log.Info($"Retrieving properties of software unit '{_plcUnit.Name}'...");

            var properties = new List<string>();
            try
            {
                // Only attribute names are collected, in the order GetAttributeInfos returns them;
                // no attribute values are read.
                foreach (var attributeInfo in _plcUnit.GetAttributeInfos())
                {
                    _log.Debug($"Found property: '{attributeInfo.Name}'");
                    properties.Add(attributeInfo.Name);
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Unlike the other wrapping members, this one throws the OpennessAccessException
                // without first writing an error log entry.
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug($"Retrieved {properties.Count} properties from software unit '{_plcUnit.Name}'");

            return properties;
        }

        #endregion
    }
}
