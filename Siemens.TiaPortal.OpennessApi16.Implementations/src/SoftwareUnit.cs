/*
 * Implements ISoftwareUnit over one PlcUnit engineering object. The read methods for program
 * blocks, tag tables, system blocks, data types and external sources share one pattern. They pick
 * either the unit's whole group tree or only the subtree named by BasicHelper.GetFolderStructure,
 * collect the item compositions of every group with a stack, and wrap each item in the matching
 * Implementations type. ImportConfiguration and ExportConfiguration copy the unit's name, author
 * and relations to and from a serialized SoftwareUnitConfiguration XML file, translating between
 * the contract and engineering relation enums. Compile runs the unit's ICompilable service and
 * logs messages collected through CompilerHelper. Many methods turn EngineeringException and
 * NonRecoverableException into OpennessAccessException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Abstracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Siemens.TiaPortal.OpennessContracts.Models;
using Siemens.TiaPortal.OpennessContracts.Models.ConfigurationModels;
using Relation = Siemens.TiaPortal.OpennessContracts.Models.Serialization.Relation;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    #region IPlcUnit

    /// <summary>
    /// Implementation of Interface <see cref="ISoftwareUnit"/>.
    /// </summary>
    public sealed class SoftwareUnit : BaseScripting, ISoftwareUnit
    {
        /// <summary>
        /// The wrapped unit; every member reads or changes the project through it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly PlcUnit _plcUnit;
        private ILog _log = LogManager.GetLogger(typeof(SoftwareUnit));

        /// <summary>
        /// The same PlcUnit and a logger are handed to BaseScripting; a null unit is rejected with
        /// ArgumentNullException.
        /// </summary>
        internal SoftwareUnit(PlcUnit plcUnit) : base(plcUnit, LogManager.GetLogger(typeof(SoftwareUnit)))
        {
            _plcUnit = plcUnit ?? throw new ArgumentNullException(nameof(plcUnit));
        }

        #region Overrides

        /// <summary>
        /// The unit is deleted from the project first, then this wrapper is disposed, so disposal
        /// happens only after a successful delete.
        /// </summary>
        protected override void InnerDelete()
        {
            _plcUnit.Delete();
            Dispose();
        }

        #endregion

        #region Interface methods

        /// <summary>
        /// Gets the name of Software Unit.
        /// </summary>
        /// <returns>The software unit name</returns>

        public string GetName()
        {
            // Engineering failures are logged with an empty message and then rethrown as
            // OpennessAccessException; the same pattern is used by the other wrapped methods
            // below.
            try
            {
                return _plcUnit.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException ne = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", ne);
                throw ne;
            }
        }

        /// <summary>
        /// Compiles the Plc software unit.
        /// </summary>

        public void Compile()
        {
            CompilerResult compileResult = null;
            // The log line is written before compiling; the outcome follows as separate Info
            // entries, one per message.
            this._log.Info("Compile the Software unit " + this._plcUnit.Name + ". Result: ");
            // The service is requested outside the try block, so a failure while obtaining it is
            // not caught here.
            ICompilable compiler = this._plcUnit.GetService<ICompilable>();
            List<string> messageList = new List<string>();
            CompilerHelper helper = new CompilerHelper();

            try
            {
                // Any exception from compiling is logged as an error and ends the method without
                // rethrowing, so callers see no failure from Compile itself.
                compileResult = compiler.Compile();
            }
            catch (Exception ex)
            {
                this._log.Error("ERROR: Compile failed with the following message: " + ex.ToString());
                return;
            }

            if (compileResult.Messages.Count > 0)
            {
                if (compileResult.Messages != null && compileResult.Messages.Count > 0)
                {
                    // One helper is reused for three passes; each pass builds a fresh list, so the
                    // log order is warnings, then errors, then success messages.
                    List<string> warningMessages = helper.GetCompilerMessages(compileResult, "Warning");
                    List<string> errorMessages = helper.GetCompilerMessages(compileResult, "Error");
                    List<string> successMessages = helper.GetCompilerMessages(compileResult, "Success");
                    messageList.AddRange(warningMessages);
                    messageList.AddRange(errorMessages);
                    messageList.AddRange(successMessages);
                    // Distinct removes repeated lines that occur when identical messages sit at
                    // different places in the result tree.
                    messageList = messageList.Distinct().ToList();
                }

                foreach (string message in messageList)
                {
                    this._log.Info((message ?? ""));
                }
            }
        }

        /// <summary>
        /// Gets the all program blocks.
        /// </summary>
        /// <returns>
        /// The program blocks.
        /// </returns>
        public IReadOnlyList<IProgramBlock> GetProgramBlocks()
        {
            // Items are wrapped as ProgramBlock objects; the returned list is a snapshot and is
            // not updated when the project changes.
            List<ProgramBlock> ret = new List<ProgramBlock>();
            List<PlcBlockComposition> blockCompositions = new List<PlcBlockComposition>(16);
            Stack<PlcBlockUserGroup> groups = new Stack<PlcBlockUserGroup>(16);
            // When a folder path is configured, only that folder and its subfolders are searched;
            // otherwise the whole block tree is.
            ReadOnlyCollection<string> pathElements = BasicHelper.GetFolderStructure();

            if (pathElements.Count > 0)
            {
                int index = 0;
                // Each path element is looked up by name among the children of the group found for
                // the previous element. For path ["A", "B"], group A is found among the root
                // groups and B among A's groups.
                var tmp = _plcUnit.BlockGroup.Groups.Find(pathElements[index++]);
                while (tmp != null && index < pathElements.Count)
                {
                    tmp = tmp.Groups.Find(pathElements[index++]);
                }

                // If a path element is missing, tmp is null and nothing is pushed, so no blocks
                // are returned.
                if (tmp != null)
                    groups.Push(tmp);
            }
            else
            {
                // Blocks directly under the root group are included only when no folder path is
                // set.
                blockCompositions.Add(_plcUnit.BlockGroup.Blocks);
                foreach (PlcBlockUserGroup group in _plcUnit.BlockGroup.Groups)
                {
                    groups.Push(group);
                }
            }

            // Stack-based depth-first walk: each popped group contributes its own block
            // composition and pushes its subgroups, so every group below the starting point is
            // visited once.
            while (groups.Count > 0)
            {
                PlcBlockUserGroup group = groups.Pop();
                blockCompositions.Add(group.Blocks);
                foreach (PlcBlockUserGroup subgroup in group.Groups)
                {
                    groups.Push(subgroup);
                }
            }

            // Blocks are wrapped only after the walk ends, in the order their compositions were
            // collected.
            foreach (PlcBlockComposition composition in blockCompositions)
            {
                foreach (PlcBlock block in composition)
                {
                    ret.Add(new Implementations.ProgramBlock(block));
                }
            }

            return ret;
        }

        /// <summary>
        /// Import a Unit configuration file to software unit
        /// </summary>
        /// <param name="importFilePath">Path to the import file (e.g. [ProjectPath\UnitConfigurationList.xml])</param>
        /// <exception cref="ArgumentNullException">importFilePath is null or empty.</exception>
        /// <exception cref="FileNotFoundException">The specified file could not be found.</exception>
        public void ImportConfiguration(string importFilePath)
        {
            // A null, empty or whitespace-only path is rejected before any file or project access.
            if (string.IsNullOrWhiteSpace(importFilePath))
            {
                throw new ArgumentNullException(nameof(importFilePath));
            }

            // FileNotFoundException is raised with a null message and the path as file name.
            if (!File.Exists(importFilePath))
            {
                throw new FileNotFoundException(null, importFilePath);
            }

            try
            {
                // The XML is read into the contract configuration model; errors from reading the
                // file are not among the exception types caught below.
                OpennessContracts.Models.Serialization.SoftwareUnitConfiguration importConfig = BasicHelper.ReadXml<OpennessContracts.Models.Serialization.SoftwareUnitConfiguration>(importFilePath);
                // Author and name are written to the unit before any relation is created, so they
                // remain changed if a later relation fails.
                _plcUnit.Author = importConfig.Author;
                _plcUnit.Name = importConfig.Name;
                // Each relation is created on the unit with its type translated from the contract
                // enum to the engineering enum; existing relations are not removed first.
                foreach (Relation relation in importConfig.Relations)
                {
                    switch (relation.RelationType)
                    {
                        case OpennessContracts.Enums.UnitRelationType.AssignedToCpu:
                            _plcUnit.Relations.Create(relation.RelatedObject, Siemens.Engineering.SW.Units.UnitRelationType.AssignedToCpu);
                            break;
                        case OpennessContracts.Enums.UnitRelationType.AssignedToIoshared:
                            _plcUnit.Relations.Create(relation.RelatedObject, Siemens.Engineering.SW.Units.UnitRelationType.AssignedToIoshared);
                            break;
                        case OpennessContracts.Enums.UnitRelationType.AssignedToIommodule:
                            _plcUnit.Relations.Create(relation.RelatedObject, Siemens.Engineering.SW.Units.UnitRelationType.AssignedToIommodule);
                            break;
                        default:
                            // An unknown relation type stops the import with
                            // ArgumentOutOfRangeException, which is not converted by the catch
                            // below; relations created before it remain on the unit.
                            throw new ArgumentOutOfRangeException(nameof(relation.RelationType), relation.RelationType, null);
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException ne = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", ne);
                throw ne;
            }
        }

        /// <summary>
        /// Import blocks from XML
        /// </summary>
        /// <param name="importRootDirectory">Import root folder</param>
        public void ImportBlocks(string importRootDirectory)
        {
        }

        /// <summary>
        /// Import PLC tag tables
        /// </summary>
        /// <param name="importRootDirectory"></param>
        public void ImportPlcTags(string importRootDirectory)
        {
        }

        /// <summary>
        /// Import data types
        /// </summary>
        /// <param name="importRootDirectory"></param>
        public void ImportDataTypes(string importRootDirectory)
        {
        }

        /// <summary>
        /// Copies .nvt files from importRootDirectory into the project's folder for this unit. It
        /// does nothing when no parent DeviceItem or parent project is found.
        /// </summary>
        private void ImportNamedValueTypes(string unitName, string importRootDirectory)
        {
            try
            {
                string parentDeviceName = GetParentDeviceName(_plcUnit);
                Project parentProject = BasicHelper.GetParentProject(_plcUnit);

                if (parentDeviceName != null && parentProject != null)
                {
                    // Target folder is <project directory>\src\<device
                    // name>\UNITS\<unitName>\TYPES.
                    string exportRootDirectory = System.IO.Path.Combine(parentProject.Path.Directory.FullName, "src", parentDeviceName, "UNITS", unitName, "TYPES");
                    string filter = "*.nvt";
                    // All subdirectories at any depth are listed up front; the top level is
                    // handled separately by the next loop.
                    string[] directories = Directory.GetDirectories(importRootDirectory, "*", SearchOption.AllDirectories);

                    // Top-level .nvt files are copied flat into the target folder, which is
                    // created on first use; existing files of the same name are overwritten.
                    foreach (var file in Directory.EnumerateFiles(importRootDirectory, filter))
                    {
                        // check if not null
                        if (!string.IsNullOrEmpty(file))
                        {
                            // check if the directory exists
                            if (!Directory.Exists(exportRootDirectory)) // if it doesn't exist, create
                                Directory.CreateDirectory(exportRootDirectory);

                            // copy file to export directory
                            File.Copy(file, System.IO.Path.Combine(exportRootDirectory, System.IO.Path.GetFileName(file)), true); // same file name -> true                                    
                        }
                    }

                    foreach (string dir in directories)
                    {
                        foreach (string file in Directory.EnumerateFiles(dir, filter))
                        {
                            string fileName = System.IO.Path.GetFileNameWithoutExtension(file);

                            // The file's directory is split on backslashes to recover the folder
                            // names below the import root.
                            string[] dirNameArr = System.IO.Path.GetDirectoryName(file).Split('\\');
                            string rootDir = new DirectoryInfo(importRootDirectory).Name;
                            // The relative part starts after the first path segment equal to the
                            // import root's folder name. For C:\in\types\A\B\x.nvt with root
                            // C:\in\types, the segments after "types" are A and B.
                            int startDirIndex = Array.IndexOf(dirNameArr, rootDir);

                            List<string> dirList = new List<string>();
                            for (int i = startDirIndex + 1; i < dirNameArr.Length; i++)
                            {
                                dirList.Add(dirNameArr[i]);
                            }

                            // The relative folder names, the file name without extension and the
                            // "nvt" extension are combined by BasicHelper.BuildPath into the
                            // target path under exportRootDirectory.
                            string dirPath = BasicHelper.BuildPath(exportRootDirectory, dirList, fileName, "nvt");

                            string dirPathWithoutFileName = System.IO.Path.GetDirectoryName(dirPath);
                            if (!Directory.Exists(dirPathWithoutFileName)) // if it doesn't exist, create
                                Directory.CreateDirectory(dirPathWithoutFileName);

                            // Overwrites any file already at the target path; file-system errors
                            // are not caught by the filter below.
                            File.Copy(file, dirPath, true);
                        }
                    }

                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException ne = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", ne);
                throw ne;
            }
        }

        /// <summary>
        /// Export current unit configuration in new file.
        /// Any existing file will be deleted.
        /// </summary>
        /// <param name="exportFilePath">Path to export file</param>
        /// <exception cref="ArgumentNullException">exportFilePath is null or empty.</exception>
        /// <exception cref="InvalidOperationException">The export directory could not be created.</exception>
        public void ExportConfiguration(string exportFilePath)
        {
            // Null, empty or whitespace-only paths are rejected before anything is created or
            // deleted.
            if (string.IsNullOrWhiteSpace(exportFilePath))
            {
                throw new ArgumentNullException(nameof(exportFilePath));
            }

            try
            {
                // GetDirectoryName returns null for a root path such as "C:\", which raises
                // InvalidOperationException instead of creating a directory.
                Directory.CreateDirectory(Path.GetDirectoryName(exportFilePath) ?? throw new InvalidOperationException());
                // An existing file is deleted before the new content is built, so a failure later
                // in this method leaves no export file at all.
                if (File.Exists(exportFilePath))
                {
                    File.Delete(exportFilePath);
                }

                // The configuration holds the unit's name, author and one Relation entry per unit
                // relation, in the order the relations are enumerated.
                OpennessContracts.Models.Serialization.SoftwareUnitConfiguration exportConfig = new Siemens.TiaPortal.OpennessContracts.Models.Serialization.SoftwareUnitConfiguration();
                exportConfig.Name = _plcUnit.Name;
                exportConfig.Author = _plcUnit.Author;
                exportConfig.Relations = new List<Relation>();
                foreach (Siemens.Engineering.SW.Units.PlcUnitRelation relation in _plcUnit.Relations)
                {
                    Relation relationTemp = new Relation();
                    switch (relation.RelationType)
                    {
                        case Siemens.Engineering.SW.Units.UnitRelationType.AssignedToCpu:
                            relationTemp.RelationType = OpennessContracts.Enums.UnitRelationType.AssignedToCpu;
                            break;
                        case Siemens.Engineering.SW.Units.UnitRelationType.AssignedToIoshared:
                            relationTemp.RelationType = OpennessContracts.Enums.UnitRelationType.AssignedToIoshared;
                            break;
                        case Siemens.Engineering.SW.Units.UnitRelationType.AssignedToIommodule:
                            relationTemp.RelationType = OpennessContracts.Enums.UnitRelationType.AssignedToIommodule;
                            break;
                        default:
                            // A relation type with no contract counterpart aborts the export with
                            // ArgumentOutOfRangeException, after the old file has already been
                            // deleted.
                            throw new ArgumentOutOfRangeException(nameof(relation.RelationType), relation.RelationType, null);
                    }
                    relationTemp.RelatedObject = relation.RelatedObject;
                    exportConfig.Relations.Add(relationTemp);
                }

                // The configuration is written to the path only after every relation has been
                // translated.
                BasicHelper.WriteXml(exportFilePath, exportConfig);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException ne = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", ne);
                throw ne;
            }
        }

        /// <summary>
        /// Gets the PLC tag tables.
        /// </summary>
        /// <returns>
        /// The tag tables.
        /// </returns>
        public IReadOnlyList<IPlcTagTable> GetPlcTagTables()
        {
            // Same folder-path selection and stack walk as GetProgramBlocks, applied to tag table
            // groups; unlike that method, failures here are not converted.
            List<PlcTagTable> ret = new List<PlcTagTable>();
            List<PlcTagTableComposition> tagTableCompositions = new List<PlcTagTableComposition>(16);
            Stack<PlcTagTableUserGroup> groups = new Stack<PlcTagTableUserGroup>(16);
            ReadOnlyCollection<string> pathElements = BasicHelper.GetFolderStructure();

            if (pathElements.Count > 0)
            {
                int index = 0;
                var tmp = _plcUnit.TagTableGroup.Groups.Find(pathElements[index++]);
                while (tmp != null && index < pathElements.Count)
                {
                    tmp = tmp.Groups.Find(pathElements[index++]);
                }

                // A path element that does not resolve leaves the stack empty, the same as for
                // blocks.
                if (tmp != null)
                    groups.Push(tmp);
            }
            else
            {
                // Tag tables directly under the root group are included only when no folder path
                // is set.
                tagTableCompositions.Add(_plcUnit.TagTableGroup.TagTables);
                foreach (PlcTagTableUserGroup group in _plcUnit.TagTableGroup.Groups)
                {
                    groups.Push(group);
                }
            }

            // Depth-first walk: each group contributes its tag tables and pushes its subgroups.
            while (groups.Count > 0)
            {
                PlcTagTableUserGroup group = groups.Pop();
                tagTableCompositions.Add(group.TagTables);
                foreach (PlcTagTableUserGroup subgroup in group.Groups)
                {
                    groups.Push(subgroup);
                }
            }

            foreach (PlcTagTableComposition composition in tagTableCompositions)
            {
                foreach (Siemens.Engineering.SW.Tags.PlcTagTable tagTable in composition)
                {
                    ret.Add(new Implementations.PlcTagTable(tagTable));
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the System blocks.
        /// </summary>
        /// <returns>
        /// The system blocks.
        /// </returns>
        public IReadOnlyList<ISystemBlock> GetSystemBlocks()
        {
            try
            {
                // Returns an empty list when the unit has no system block groups.
                List<SystemBlock> ret = new List<SystemBlock>();
                List<PlcBlockComposition> blockCompositions = new List<PlcBlockComposition>(16);
                Stack<PlcSystemBlockGroup> groups = new Stack<PlcSystemBlockGroup>(16);

                if (_plcUnit.BlockGroup.SystemBlockGroups != null && _plcUnit.BlockGroup.SystemBlockGroups.Count > 0)
                {
                    ReadOnlyCollection<string> pathElements = BasicHelper.GetFolderStructure();

                    if (pathElements.Count > 0)
                    {
                        int index = 0;
                        // Only the first system block group is searched; the folder path is
                        // resolved among its subgroups.
                        var tmp = _plcUnit.BlockGroup.SystemBlockGroups[0].Groups.Find(pathElements[index++]);
                        while (tmp != null && index < pathElements.Count)
                        {
                            tmp = tmp.Groups.Find(pathElements[index++]);
                        }
                        // A path element that does not resolve leaves the stack empty.
                        if (tmp != null)
                            groups.Push(tmp);
                    }
                    else
                    {
                        // Without a folder path, the subgroups of the first system block group are
                        // pushed. Blocks held directly in that first group are never collected,
                        // since its own Blocks composition is not added.
                        foreach (PlcSystemBlockGroup group in _plcUnit.BlockGroup.SystemBlockGroups[0].Groups)
                        {
                            groups.Push(group);
                        }
                    }

                    // Each subgroup's blocks are collected and its subgroups are pushed, so blocks
                    // at any depth below the starting point are included.
                    while (groups.Count > 0)
                    {
                        PlcSystemBlockGroup group = groups.Pop();
                        blockCompositions.Add(group.Blocks);
                        foreach (PlcSystemBlockGroup subgroup in group.Groups)
                        {
                            groups.Push(subgroup);
                        }
                    }
                }

                foreach (PlcBlockComposition composition in blockCompositions)
                {
                    foreach (PlcBlock block in composition)
                    {
                        ret.Add(new Implementations.SystemBlock(block));
                    }
                }

                return ret;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException ne = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", ne);
                throw ne;
            }
        }

        /// <summary>
        /// Gets userdefined dataTypes
        /// </summary>
        /// <returns>
        /// The userdefined dataTypes.
        /// </returns>
        public IReadOnlyList<IUserDataType> GetUserDataTypes()
        {
            try
            {
                // Data types come from user groups, following the same path selection as blocks,
                // plus system types when no folder path is set.
                List<UserDataType> ret = new List<UserDataType>();
                List<PlcTypeComposition> typeCompositions = new List<PlcTypeComposition>(16);
                Stack<PlcTypeUserGroup> groups = new Stack<PlcTypeUserGroup>(16);
                ReadOnlyCollection<string> pathElements = BasicHelper.GetFolderStructure();

                if (pathElements.Count > 0)
                {
                    int index = 0;
                    var tmp = _plcUnit.TypeGroup.Groups.Find(pathElements[index++]);
                    while (tmp != null && index < pathElements.Count)
                    {
                        tmp = tmp.Groups.Find(pathElements[index++]);
                    }

                    // A path that does not resolve pushes nothing; combined with the path check
                    // below, the result is then empty.
                    if (tmp != null)
                        groups.Push(tmp);
                }
                else
                {
                    // Types directly under the root type group are included only when no folder
                    // path is set.
                    typeCompositions.Add(_plcUnit.TypeGroup.Types);
                    foreach (PlcTypeUserGroup group in _plcUnit.TypeGroup.Groups)
                    {
                        groups.Push(group);
                    }
                }

                while (groups.Count > 0)
                {
                    PlcTypeUserGroup group = groups.Pop();
                    typeCompositions.Add(group.Types);
                    foreach (PlcTypeUserGroup subgroup in group.Groups)
                    {
                        groups.Push(subgroup);
                    }
                }

                // Types of the first system type group are added after all user types, and only
                // for the whole-tree case; a configured folder path excludes them.
                if (_plcUnit.TypeGroup.SystemTypeGroups != null && _plcUnit.TypeGroup.SystemTypeGroups.Count > 0 && pathElements.Count <= 0)
                {
                    typeCompositions.Add(_plcUnit.TypeGroup.SystemTypeGroups[0].Types);
                }

                foreach (PlcTypeComposition composition in typeCompositions)
                {
                    foreach (PlcType datatype in composition)
                    {
                        // System types are wrapped as UserDataType just like user-defined ones, so
                        // callers cannot tell them apart by wrapper type.
                        ret.Add(new Implementations.UserDataType(datatype));
                    }
                }

                return ret;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException ne = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", ne);
                throw ne;
            }
        }

        /// <summary>
        /// Gets external source files.
        /// </summary>
        /// <returns>
        /// The external source.
        /// </returns>
        public IReadOnlyList<IExternalSource> GetExternalSources()
        {
            try
            {
                List<ExternalSource> ret = new List<ExternalSource>();
                List<PlcExternalSourceComposition> externalScourceCompositions = new List<PlcExternalSourceComposition>(16);
                Stack<PlcExternalSourceGroup> groups = new Stack<PlcExternalSourceGroup>(16);
                ReadOnlyCollection<string> pathElements = BasicHelper.GetFolderStructure();

                if (pathElements.Count > 0)
                {
                    // The folder path is resolved among the external source groups the same way as
                    // for blocks.
                    int index = 0;
                    var tmp = _plcUnit.ExternalSourceGroup.Groups.Find(pathElements[index++]);
                    while (tmp != null && index < pathElements.Count)
                    {
                        tmp = tmp.Groups.Find(pathElements[index++]);
                    }

                    // A path element that does not resolve leaves the stack empty.
                    if (tmp != null)
                        groups.Push(tmp);
                }
                else
                {
                    // Sources directly under the root external source group are included only when
                    // no folder path is set.
                    externalScourceCompositions.Add(_plcUnit.ExternalSourceGroup.ExternalSources);
                    foreach (PlcExternalSourceUserGroup group in _plcUnit.ExternalSourceGroup.Groups)
                    {
                        groups.Push(group);
                    }
                }

                while (groups.Count > 0)
                {
                    // The stack holds the general group type, so user groups pushed from either
                    // branch are handled the same way.
                    PlcExternalSourceGroup group = groups.Pop();
                    externalScourceCompositions.Add(group.ExternalSources);
                    foreach (PlcExternalSourceUserGroup subgroup in group.Groups)
                    {
                        groups.Push(subgroup);
                    }
                }

                foreach (PlcExternalSourceComposition composition in externalScourceCompositions)
                {
                    foreach (PlcExternalSource externalSource in composition)
                    {
                        ret.Add(new Implementations.ExternalSource(externalSource));
                    }
                }

                return ret;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException ne = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", ne);
                throw ne;
            }
        }

        /// <summary>
        /// Gets the named value type. NotSupportedException is thrown because
        /// this method is currently not supported in current product version.
        /// </summary>
        /// <returns> The nameValueType. </returns>
        public IReadOnlyList<INamedValueType> GetNamedValueTypes()
        {
            // Always throws NotSupportedException with this message; no project access happens.
            const string NotSupportedExceptionMessage = "The method is not supported in this API version.";
            throw new NotSupportedException(NotSupportedExceptionMessage);
        }

        /// <summary>
        /// Climbs the Parent chain and returns the Name of the first ancestor that is a DeviceItem,
        /// or null when the chain ends without one; the object itself is not tested.
        /// </summary>
        private string GetParentDeviceName(IEngineeringObject obj)
        {
            if (obj.Parent == null)
                return null;

            if (obj.Parent is Siemens.Engineering.HW.DeviceItem)
            {
                return ((Siemens.Engineering.HW.DeviceItem)obj.Parent).Name;
            }
            return GetParentDeviceName(obj.Parent);
        }
        #endregion

        #region IExportableCrossReferences

        /// <summary>
        /// Export cross references
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path.</param>
        /// <param name="filter">The filter.</param>
        /// <exception cref="NotSupportedException">The method is not supported in this API version.</exception>
        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            // Always throws; neither argument is validated or used.
            const string NotSupportedExceptionMessage = "The method is not supported in this API version.";
            throw new NotSupportedException(NotSupportedExceptionMessage);
        }
        #endregion

        #region IGetProperties

        /// <summary>
        /// Gets the properties.
        /// </summary>
        /// <returns>
        /// The properties.
        /// </returns>
        public IReadOnlyList<string> GetProperties()
        {
            // Returns the attribute names the engineering object reports, in the order it reports
            // them.
            List<string> retList = new List<string>();

            try
            {
                foreach (Siemens.Engineering.EngineeringAttributeInfo attributeInfo in _plcUnit.GetAttributeInfos())
                {
                    retList.Add(attributeInfo.Name);
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Unlike the other wrapped methods, this conversion is thrown without being logged
                // first.
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return retList;
        }
        #endregion
    }

    #endregion

}
