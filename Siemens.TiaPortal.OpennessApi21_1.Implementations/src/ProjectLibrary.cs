/*
 * Wraps an engineering project library behind the contracts interface so that callers can drive it
 * through a remoting proxy. It lists library types and master copies, finds types by name, and
 * cleans up, creates and deletes type folders. It imports document files from a directory tree
 * into PLC software and turns them into library types. It updates a global library or the project
 * from the library, harmonizes the project, and exports and imports library texts. Most public
 * methods follow one pattern: log, map contract enums to engineering enums, build a selection,
 * call the engineering method, and rethrow EngineeringException or NonRecoverableException as
 * OpennessAccessException. The selection is either the root type folder or the types whose GUID
 * matches. UpdateProject and HarmonizeProject refresh the shared _updateProjectScopes field just
 * before the engine call, filling it with every PLC software found in the owning project.
 */
namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using log4net;
    using Siemens.Engineering;
    using Siemens.Engineering.HW;
    using Siemens.Engineering.HW.Features;
    using Siemens.Engineering.Library;
    using Siemens.Engineering.Library.MasterCopies;
    using Siemens.Engineering.Library.Types;
    using Siemens.Engineering.SW;
    using Siemens.TiaPortal.OpennessContracts;
    using Siemens.TiaPortal.OpennessContracts.Enums;
    using Siemens.TiaPortal.OpennessContracts.Interfaces;

    /// <inheritdoc/>
    public sealed class ProjectLibrary : MarshalByRefObject, IProjectLibrary
    {
        /// <summary>
        /// One log4net logger for the class, so every message from any instance is tagged with this
        /// type.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(ProjectLibrary));

        /// <summary>
        /// Copy Library of this project
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("SonarLint", "S1450:Private fields only used as local variables in methods should become local variables", Justification = "implementation class")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("SonarLint", "S4487:Remove this unread private field '_projectLibrary' or refactor the code to use its value.", Justification = "implementation class")]
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.ProjectLibrary _projectLibrary;

        /// <summary>
        /// The same engineering object as _projectLibrary, seen through the ILibrary interface;
        /// only the constructor that takes a contract IProjectLibrary assigns it.
        /// </summary>
        private readonly Siemens.Engineering.Library.ILibrary _iProjectLibrary;

        /// <summary>
        /// Stays null until SetAvailableIUpdateProjectScopesInProject runs, and is replaced on each
        /// UpdateProject or HarmonizeProject call. It is then passed to the engine as the list of
        /// scopes to update.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("SonarQube", "S4487:Remove this unread private field '_updateProjectScopes' or refactor the code to use its value.", Justification = "Initialized and used during Update in project of PLC")]
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private List<Siemens.Engineering.Library.Types.IUpdateProjectScope> _updateProjectScopes;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectLibrary"/> class.
        /// </summary>
        /// <param name="projectLibrary">The instance of the project library.</param>
        /// <exception cref="ArgumentNullException"></exception>
        internal ProjectLibrary(Siemens.Engineering.Library.ProjectLibrary projectLibrary)
        {
            // A null library is rejected at once, so every later member can dereference
            // _projectLibrary without a check.
            _projectLibrary = projectLibrary ?? throw new ArgumentNullException(nameof(projectLibrary));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectLibrary"/> class with a project library instance as interface <see cref="Siemens.Engineering.Library.ILibrary"/>.
        /// </summary>
        /// <param name="projectLibrary">The instance of the project library.</param>
        internal ProjectLibrary(Siemens.TiaPortal.OpennessContracts.Interfaces.IProjectLibrary projectLibrary)
        {
            // The argument must be this concrete wrapper class; any other IProjectLibrary
            // implementation fails the cast with InvalidCastException. Both wrappers then share
            // one engineering library object, so changes made through either are seen by both.
            _projectLibrary = ((ProjectLibrary)projectLibrary)._projectLibrary;
            _iProjectLibrary = _projectLibrary;
        }

        /// <inheritdoc/>
        [System.Security.SecurityCritical]
        public override object? InitializeLifetimeService()
        {
            // Must always be null to guarantee the api does not
            // time out and lose connection to the service
            return null;
        }

        /// <inheritdoc/>
        public void CleanUp(LibraryCleanUpMode mode, string? folderPath)
        {
            // Logged before validation, so a call that fails still leaves its mode and folder in
            // the log.
            _log.Info($"Cleaning up project library (mode: '{mode}', folder: '{folderPath}')...");
            try
            {
                // Any mode other than OnlyEmptyDirectories, including undefined numeric values,
                // ends up as Recursive, so this method never rejects a mode.
                Siemens.Engineering.Library.Types.CleanUpMode cleanUpMode = Siemens.Engineering.Library.Types.CleanUpMode.Recursive;
                switch (mode)
                {
                    case LibraryCleanUpMode.OnlyEmptyDirectories:
                        cleanUpMode = Siemens.Engineering.Library.Types.CleanUpMode.OnlyEmptyDirectories;
                        break;
                    case LibraryCleanUpMode.Recursive:
                        cleanUpMode = Siemens.Engineering.Library.Types.CleanUpMode.Recursive;
                        break;
                    default:
                        cleanUpMode = Siemens.Engineering.Library.Types.CleanUpMode.Recursive;
                        break;
                }

                // The selection holds the children of the chosen folder (its subfolders and
                // types), not the folder itself.
                var defaultFolderSelection = new List<ILibraryTypeOrFolderSelection>();
                if (!string.IsNullOrEmpty(folderPath))
                {
                    // The path is split into folder names by BasicHelper and resolved downward
                    // from the root type folder, with nothing created on the way. The
                    // null-forgiving operator is sound because the emptiness check above has
                    // passed.
                    var folder = ImportHelper.GetLibraryTypeFolderStructure(_projectLibrary.TypeFolder, BasicHelper.GetFolderStructure(folderPath!).ToList());
                    if (folder != null)
                    {
                        defaultFolderSelection.AddRange(folder.Folders);
                        defaultFolderSelection.AddRange(folder.Types);
                    }
                    else
                    {
                        // A missing folder is not thrown as an error: the method logs and returns,
                        // and nothing in the library is cleaned.
                        _log.Error("Folder '" + folderPath + "' not found in project library");
                        _log.Debug("Project library cleanup finished without changes");
                        return;
                    }
                }
                else
                {
                    // Without a path, every top-level folder and type of the root type folder is
                    // selected, so the cleanup covers the whole type tree.
                    defaultFolderSelection.AddRange(_projectLibrary.TypeFolder.Folders);
                    defaultFolderSelection.AddRange(_projectLibrary.TypeFolder.Types);
                }

                _projectLibrary.CleanUpLibrary(defaultFolderSelection, cleanUpMode);
                _log.Debug("Project library cleaned up successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // The filter wraps only these two engineering exception types; any other
                // exception, such as an IO or argument error, reaches the caller unchanged. The
                // new exception keeps only the trimmed message (null stays null), and it is logged
                // before being thrown.
                var openessApiEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openessApiEx);
                throw openessApiEx;
            }
        }

        /// <inheritdoc/>
        public IReadOnlyList<Siemens.TiaPortal.OpennessContracts.Interfaces.ILibraryType> GetTypes()
        {
            // Flattens the type compositions from GetLibraryTypesComposition into one list of
            // contract LibraryType wrappers, one per engineering type.
            _log.Info("Retrieving library types from project library...");
            try
            {
                var listOfTypes = new List<LibraryType>();

                // Root folder types come first, then user folders in the stack order of
                // GetLibraryTypesComposition. With root folders A and B, where A holds A1, the
                // order is root, B, A, A1.
                foreach (LibraryTypeComposition group in GetLibraryTypesComposition())
                {
                    foreach (Siemens.Engineering.Library.Types.LibraryType type in group)
                    {
                        _log.Debug($"Found library type: '{type.Name}'");
                        listOfTypes.Add(new LibraryType(type));
                    }
                }

                _log.Debug($"Retrieved {listOfTypes.Count} library type(s) from project library");
                // AsReadOnly wraps the freshly built list, so the caller cannot add to or remove
                // from the result.
                return listOfTypes.AsReadOnly();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessApiEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openessApiEx);
                throw openessApiEx;
            }
        }

        /// <inheritdoc/>
        public IReadOnlyList<Siemens.TiaPortal.OpennessContracts.Interfaces.IMasterCopy> GetMasterCopies()
        {
            // Same walk as GetTypes, over the master copy folder tree, wrapping each engineering
            // master copy in a contract MasterCopy.
            _log.Info("Retrieving master copies from project library...");
            try
            {
                var listOfMasterCopies = new List<MasterCopy>();

                foreach (MasterCopyComposition group in GetMasterCopiesComposition())
                {
                    foreach (Siemens.Engineering.Library.MasterCopies.MasterCopy item in group)
                    {
                        _log.Debug($"Found master copy: '{item.Name}'");
                        listOfMasterCopies.Add(new MasterCopy(item));
                    }
                }

                // The count covers master copies at every folder depth, because each composition
                // from GetMasterCopiesComposition belongs to one folder of the tree.
                _log.Debug($"Retrieved {listOfMasterCopies.Count} master cop(y/ies) from project library");
                return listOfMasterCopies.AsReadOnly();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessApiEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openessApiEx);
                throw openessApiEx;
            }
        }

        /// <inheritdoc/>
        public Siemens.TiaPortal.OpennessContracts.Interfaces.ILibraryType? FindLibraryType(string name)
        {
            // Returns null instead of throwing when no folder holds the name; the absence is only
            // logged as a warning.
            _log.Info("Searching for library type '" + name + "'...");
            LibraryType? libraryType = null;
            try
            {
                foreach (LibraryTypeComposition composition in GetLibraryTypesComposition())
                {
                    // Each composition holds the types of one folder, so each folder is tried in
                    // turn. The first hit wins in the same order as GetTypes, which means a name
                    // found in the root folder shadows the same name in any user folder.
                    var item = composition.Find(name);
                    if (item != null)
                    {
                        libraryType = new LibraryType(item);
                        break;
                    }
                }

                if (libraryType == null)
                {
                    _log.Warn("Library type '" + name + "' could not be found");
                }
                else
                {
                    _log.Debug("Library type '" + name + "' found successfully");
                }

                _log.Debug("Library type search finished for '" + name + "'");
                return libraryType;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessApiEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openessApiEx);
                throw openessApiEx;
            }
        }

        /// <inheritdoc/>
        public void Import(string importRootDirectory, string? deviceName, string softwareUnitName, string plcGroupPath, string libraryFolderPath)
        {
            // Import entry point: it resolves the target PLC software and the root library folder,
            // then hands the directory tree to CreateSubFoldersAndParse.
            _log.Info($"Importing library types from '{importRootDirectory}' (device: '{deviceName}', unit: '{softwareUnitName}', group: '{plcGroupPath}', libraryFolder: '{libraryFolderPath}')...");
            try
            {
                // Both the owning project and the software container of the named device are
                // located by BasicHelper; ParseAndImportDir later checks whether that container
                // holds PLC software.
                var project = BasicHelper.GetParentProject(_projectLibrary);
                var softwareContainer = BasicHelper.GetSoftwareContainerByDeviceName(deviceName, project);

                var rootFolder = _projectLibrary.TypeFolder;
                List<string> groups = new List<string>();
                // The block group path for files in the top directory; CreateSubFolders extends a
                // copy of it with one name per subdirectory level.
                groups = BasicHelper.GetFolderStructure(plcGroupPath).ToList();

                // When a library folder path is given, its folder chain is created where missing
                // and used as the root; otherwise types land directly in the project library's
                // root type folder.
                if (!string.IsNullOrEmpty(libraryFolderPath))
                {
                    var groupsfoldernames = BasicHelper.GetFolderStructure(libraryFolderPath);
                    rootFolder = ImportHelper.CreateOrGetLibraryTypeFolderStructure(_projectLibrary.TypeFolder, groupsfoldernames.ToList());
                }

                CreateSubFoldersAndParse(rootFolder, importRootDirectory, groups, softwareContainer, softwareUnitName);
                _log.Debug($"Library types imported successfully from '{importRootDirectory}'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessApiEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openessApiEx);
                throw openessApiEx;
            }
        }

        /// <summary>
        /// Imports the documents (.s7dcl with their .s7res) of the directory into the PLC software of
        /// the device, or into its software unit: blocks into the block group of the group path,
        /// PLC data types into the root type group. Each imported object becomes a library type in
        /// the folder. A file that fails is logged and the next one is taken.
        /// </summary>
        private void ParseAndImportDir(LibraryTypeFolder? folder, string directory, List<string> groups, SoftwareContainer? softwareContainer, string softwareUnitName)
        {
            // A null folder, a null container or non-PLC software ends this directory with a
            // warning and imports nothing. CreateSubFolders still visits subdirectories when the
            // folder is non-null, so each of them logs the same warning.
            if (folder == null || !(softwareContainer?.Software is PlcSoftware plcSoftware))
            {
                _log.Warn($"No PLC software found, nothing imported from '{directory}'");
                return;
            }

            // By default, blocks and PLC data types go into the root block group and root type
            // group of the PLC software.
            Siemens.Engineering.SW.Blocks.PlcBlockGroup blockGroup = plcSoftware.BlockGroup;
            Siemens.Engineering.SW.Types.PlcTypeGroup typeGroup = plcSoftware.TypeGroup;
            // A non-empty unit name redirects both groups into that software unit; an unknown unit
            // name skips the directory with a warning.
            if (!string.IsNullOrEmpty(softwareUnitName))
            {
                var unit = BasicHelper.GetSoftwareUnitByName(softwareUnitName, plcSoftware);
                if (unit == null)
                {
                    _log.Warn($"Software unit '{softwareUnitName}' not found, nothing imported from '{directory}'");
                    return;
                }
                blockGroup = unit.BlockGroup;
                typeGroup = unit.TypeGroup;
            }

            // The group path is created or fetched beneath the chosen block group; for example
            // ["Lib","Motors"] gives Lib/Motors. If the helper returns null, the base group is
            // used.
            blockGroup = ImportHelper.CreateOrGetBlockGroupStructure(blockGroup, groups) ?? blockGroup;

            // Only the top-level .s7dcl files of this directory are taken here; subdirectories are
            // handled by CreateSubFolders.
            foreach (string file in System.IO.Directory.GetFiles(directory, "*.s7dcl"))
            {
                // The import takes the directory plus a document name without its extension, so
                // Pump.s7dcl is imported as 'Pump' from its own directory.
                string name = System.IO.Path.GetFileNameWithoutExtension(file);
                try
                {
                    // An Error result logs each message and skips the file, so no library type is
                    // created for it; other states fall through to type creation.
                    var result = blockGroup.Blocks.ImportFromDocuments(new System.IO.DirectoryInfo(directory), name, Siemens.Engineering.SW.Blocks.ImportDocumentOptions.None);
                    if (result.State == Siemens.Engineering.SW.DocumentResultState.Error)
                    {
                        foreach (var message in result.Messages)
                        {
                            _log.Error($"Import message: {message}");
                        }
                        continue;
                    }

                    // The imported object is looked up first among the blocks of the target block
                    // group, then among the PLC types of the type group. The cast gives both sides
                    // of ?? one type. Any exception from Create is caught below.
                    folder.Types.Create((IEngineeringObject)blockGroup.Blocks.Find(name) ?? typeGroup.Types.Find(name));
                    _log.Debug($"Library type '{name}' created from '{file}'");
                }
                catch (Exception ex)
                {
                    // Every per-file exception is swallowed after logging and the loop continues.
                    // Exceptions can escape this method only from the steps before the loop, such
                    // as listing the directory or creating the block groups.
                    _log.Error($"'{file}' cannot be imported: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Any exception from this subtree is logged and thrown on, so the import stops there.
        /// </summary>
        private void CreateSubFoldersAndParse(Siemens.Engineering.Library.Types.LibraryTypeFolder? folder, string directory, List<string> groups, SoftwareContainer? softwareContainer, string softwareUnitName)
        {
            // Files of a directory are imported before its subdirectories are visited, so
            // parent-level types exist before nested ones are created.
            try
            {
                ParseAndImportDir(folder, directory, groups, softwareContainer, softwareUnitName);
                CreateSubFolders(folder, directory, groups, softwareContainer, softwareUnitName);
            }
            catch (Exception ex)
            {
                // Each recursion level logs the message again before rethrowing, so a failure
                // three levels deep appears three times in the log. The bare throw keeps the
                // original stack trace.
                _log.Error(ex.Message ?? "");
                throw;
            }
        }

        /// <summary>
        /// Mirrors each subdirectory as a library user folder with the same name under
        /// parentFolder, reusing an existing folder of that name. The block group path is extended
        /// by that name before recursing. For example, with plcGroupPath "Lib", files in
        /// Motors/Pumps go to block group Lib/Motors/Pumps and library folder Motors/Pumps.
        /// </summary>
        private void CreateSubFolders(Siemens.Engineering.Library.Types.LibraryTypeFolder? parentFolder, string directory, List<string> groups, SoftwareContainer? softwareContainer, string softwareUnitName)
        {
            if (parentFolder != null)
            {
                // currentFolder never changes inside the loop, so every subdirectory of this
                // directory becomes a sibling folder under parentFolder.
                Siemens.Engineering.Library.Types.LibraryTypeFolder currentFolder = parentFolder;
                var subDirectories = System.IO.Directory.GetDirectories(directory);
                foreach (string subDirectory in subDirectories)
                {
                    string folderName = System.IO.Path.GetFileName(subDirectory);
                    // A fresh copy per subdirectory, so names added for one sibling never leak
                    // into the next sibling's group path.
                    var newGroups = new List<string>(groups);
                    newGroups.Add(folderName);

                    // Folder lookup is by exact name, so an existing folder is reused and
                    // re-import of the same tree adds no duplicate folders.
                    if (currentFolder.Folders.Find(System.IO.Path.GetFileName(subDirectory)) == null)
                    {
                        LibraryTypeUserFolder subFolder = currentFolder.Folders.Create(folderName);
                        CreateSubFoldersAndParse(subFolder, subDirectory, newGroups, softwareContainer, softwareUnitName);
                    }
                    else
                    {
                        CreateSubFoldersAndParse(currentFolder.Folders.Find(folderName), subDirectory, newGroups, softwareContainer, softwareUnitName);
                    }
                }
            }
        }

        /// <summary>
        /// Iterative depth-first walk with a stack; 16 is only the initial capacity and the stack
        /// grows as needed. The root's types are added first. Each popped folder then adds its
        /// types and pushes its subfolders, so the last subfolder pushed is visited first.
        /// </summary>
        private List<LibraryTypeComposition> GetLibraryTypesComposition()
        {
            List<LibraryTypeComposition> groups = new List<LibraryTypeComposition>();

            System.Collections.Generic.Stack<Siemens.Engineering.Library.Types.LibraryTypeFolder> stack = new System.Collections.Generic.Stack<Siemens.Engineering.Library.Types.LibraryTypeFolder>(16);

            // poll TypeFolder
            groups.Add(_projectLibrary.TypeFolder.Types);
            foreach (LibraryTypeUserFolder item in _projectLibrary.TypeFolder.Folders)
            {
                stack.Push(item);
            }

            while (stack.Count > 0)
            {
                Siemens.Engineering.Library.Types.LibraryTypeFolder current = stack.Pop();
                groups.Add(current.Types);

                foreach (LibraryTypeUserFolder item in current.Folders)
                {
                    stack.Push(item);
                }
            }

            return groups;
        }

        /// <summary>
        /// Same stack walk as GetLibraryTypesComposition, over master copy folders, yielding one
        /// MasterCopyComposition per folder with the root folder first.
        /// </summary>
        private List<MasterCopyComposition> GetMasterCopiesComposition()
        {
            List<MasterCopyComposition> groups = new List<MasterCopyComposition>();

            System.Collections.Generic.Stack<Siemens.Engineering.Library.MasterCopies.MasterCopyFolder> stack = new System.Collections.Generic.Stack<Siemens.Engineering.Library.MasterCopies.MasterCopyFolder>(16);

            // poll MasterCopyFolder
            groups.Add(_projectLibrary.MasterCopyFolder.MasterCopies);
            foreach (MasterCopyUserFolder item in _projectLibrary.MasterCopyFolder.Folders)
            {
                stack.Push(item);
            }

            while (stack.Count > 0)
            {
                Siemens.Engineering.Library.MasterCopies.MasterCopyFolder current = stack.Pop();
                groups.Add(current.MasterCopies);

                foreach (MasterCopyUserFolder item in current.Folders)
                {
                    stack.Push(item);
                }
            }

            return groups;
        }

        /// <inheritdoc/>
        public void UpdateLibrary([Optional] List<string>? typeGuids, string libraryName, UpdateMode updateMode, DeleteMode deleteMode, ConflictMode conflictMode)
        {
            // Unknown values throw ArgumentOutOfRangeException and undefined numeric values throw
            // InvalidEnumArgumentException. Neither matches the catch filter, so both reach the
            // caller unwrapped and before any engine call.
            _log.Info($"Updating library '{libraryName}' (updateMode: '{updateMode}', deleteMode: '{deleteMode}', conflictMode: '{conflictMode}')...");
            try
            {
                if (updateMode == UpdateMode.Unknown)
                {
                    throw new ArgumentOutOfRangeException(nameof(updateMode), updateMode, null);
                }

                // Enum.IsDefined catches casts such as (UpdateMode)99 that would otherwise fall
                // into the default branches below.
                var updateModeType = typeof(UpdateMode);
                if (!Enum.IsDefined(updateModeType, updateMode))
                {
                    throw new System.ComponentModel.InvalidEnumArgumentException(nameof(updateMode), (int)updateMode, updateModeType);
                }
                if (deleteMode == DeleteMode.Unknown)
                {
                    throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
                }

                var deleteModeType = typeof(DeleteMode);
                if (!Enum.IsDefined(deleteModeType, deleteMode))
                {
                    throw new System.ComponentModel.InvalidEnumArgumentException(nameof(deleteMode), (int)deleteMode, deleteModeType);
                }
                if (conflictMode == ConflictMode.Unknown)
                {
                    throw new ArgumentOutOfRangeException(nameof(conflictMode), conflictMode, null);
                }

                var conflictModeType = typeof(ConflictMode);
                if (!Enum.IsDefined(conflictModeType, conflictMode))
                {
                    throw new System.ComponentModel.InvalidEnumArgumentException(nameof(conflictMode), (int)conflictMode, conflictModeType);
                }

                StructureConflictResolutionMode structureConflictResolutionMode;
                DeleteUnusedVersionsMode deleteUnusedVersionsMode;
                ForceUpdateMode forceUpdateMode;

                // Any defined value that has no case here, besides those already rejected, also
                // ends in ArgumentOutOfRangeException.
                switch (updateMode)
                {
                    case UpdateMode.Copy:
                        forceUpdateMode = ForceUpdateMode.CopyOnly;
                        break;
                    case UpdateMode.Update:
                        forceUpdateMode = ForceUpdateMode.UpdateOnly;
                        break;
                    case UpdateMode.CopyAndUpdate:
                        forceUpdateMode = ForceUpdateMode.CopyAndUpdate;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(updateMode), updateMode, null);
                }

                // The contract's Global maps to the engine's Full deletion of unused versions.
                switch (deleteMode)
                {
                    case DeleteMode.Scoped:
                        deleteUnusedVersionsMode = DeleteUnusedVersionsMode.Scoped;
                        break;
                    case DeleteMode.Global:
                        deleteUnusedVersionsMode = DeleteUnusedVersionsMode.Full;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
                }

                // Skip maps to the engine's CreateNew mode rather than to a mode that leaves the
                // conflict untouched.
                switch (conflictMode)
                {
                    case ConflictMode.Fail:
                        structureConflictResolutionMode = StructureConflictResolutionMode.FailOnConflicts;
                        break;
                    case ConflictMode.Skip:
                        structureConflictResolutionMode = StructureConflictResolutionMode.CreateNew;
                        break;
                    case ConflictMode.Override:
                        structureConflictResolutionMode = StructureConflictResolutionMode.OverrideExisting;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(conflictMode), conflictMode, null);
                }

                // With no GUID filter, the root type folder alone is selected, which covers every
                // type in the library.
                var selection = new List<ILibraryTypeOrFolderSelection>();
                if (typeGuids != null)
                {
                    _log.Debug($"Filtering by {typeGuids.Count} type GUID(s)");
                    // All types at every folder depth are flattened, then filtered by GUID.
                    // Unmatched GUIDs are dropped silently, and an empty list gives an empty
                    // selection.
                    List<Siemens.Engineering.Library.Types.LibraryType> types = EnumerateTypesInProjectLibrary().Cast<Siemens.Engineering.Library.Types.LibraryType>().ToList();
                    selection = GetTypesByGuid(typeGuids, types).ToList();
                }
                else
                {
                    selection.Add(_projectLibrary.TypeFolder);
                }

                // Resolved by exact name among the portal's global libraries; null is passed on to
                // the engine unchanged when no library matches.
                Siemens.Engineering.Library.GlobalLibrary? library = GetGlobalLibrary(libraryName);

                _projectLibrary.UpdateLibrary(selection, library, forceUpdateMode, deleteUnusedVersionsMode, structureConflictResolutionMode);
                _log.Debug($"Library '{libraryName}' updated successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessApiEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openessApiEx);
                throw openessApiEx;
            }
        }

        /// <inheritdoc/>
        public void UpdateProject(DeleteMode deleteMode, [Optional] List<string>? typeGuids)
        {
            // Only deleteMode is validated here; its Unknown and undefined values throw before any
            // engine call, outside the catch filter.
            _log.Info($"Updating project from library (deleteMode: '{deleteMode}')...");
            try
            {
                if (deleteMode == DeleteMode.Unknown)
                {
                    throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
                }

                var deleteModeType = typeof(DeleteMode);
                if (!Enum.IsDefined(deleteModeType, deleteMode))
                {
                    throw new System.ComponentModel.InvalidEnumArgumentException(nameof(deleteMode), (int)deleteMode, deleteModeType);
                }

                DeleteUnusedVersionsMode deleteUnusedVersionsMode;
                switch (deleteMode)
                {
                    case DeleteMode.Scoped:
                        deleteUnusedVersionsMode = DeleteUnusedVersionsMode.Scoped;
                        break;
                    case DeleteMode.Global:
                        deleteUnusedVersionsMode = DeleteUnusedVersionsMode.Full;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
                }

                var selection = new List<ILibraryTypeOrFolderSelection>();
                if (typeGuids != null)
                {
                    _log.Debug($"Filtering by {typeGuids.Count} type GUID(s)");
                    List<Siemens.Engineering.Library.Types.LibraryType> types = EnumerateTypesInProjectLibrary().Cast<Siemens.Engineering.Library.Types.LibraryType>().ToList();
                    selection = GetTypesByGuid(typeGuids, types).ToList();
                }
                else
                {
                    selection.Add(_projectLibrary.TypeFolder);
                }

                // Must run before the engine call, so the scope list reflects the PLC software
                // present in the project right now.
                SetAvailableIUpdateProjectScopesInProject();

                _projectLibrary.UpdateProject(selection, _updateProjectScopes, deleteUnusedVersionsMode);
                _log.Debug("Project updated successfully from library");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessApiEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openessApiEx);
                throw openessApiEx;
            }
        }

        /// <inheritdoc/>
        public void HarmonizeProject(LibraryHarmonizeOptions harmonizeOptions, List<string>? typeGuids = null)
        {
            // No validation is done: AddOnly and any other value, including undefined ones, map to
            // the engine's Default options.
            _log.Info($"Harmonizing project (options: '{harmonizeOptions}')...");
            try
            {
                HarmonizeProjectOptions harmonizeProjectOptions;
                switch (harmonizeOptions)
                {
                    case LibraryHarmonizeOptions.ExactlyAsLibrary:
                        harmonizeProjectOptions = HarmonizeProjectOptions.ExactlyAsLibrary;
                        break;
                    case LibraryHarmonizeOptions.ImproveOnly:
                        harmonizeProjectOptions = HarmonizeProjectOptions.ImproveOnly;
                        break;
                    case LibraryHarmonizeOptions.AddOnly:
                    default:
                        harmonizeProjectOptions = HarmonizeProjectOptions.Default;
                        break;
                }

                var selection = new List<ILibraryTypeOrFolderSelection>();
                if (typeGuids != null)
                {
                    _log.Debug($"Filtering by {typeGuids.Count} type GUID(s)");
                    List<Siemens.Engineering.Library.Types.LibraryType> types = EnumerateTypesInProjectLibrary().Cast<Siemens.Engineering.Library.Types.LibraryType>().ToList();
                    selection = GetTypesByGuid(typeGuids, types).ToList();
                }
                else
                {
                    selection.Add(_projectLibrary.TypeFolder);
                }

                // Harmonization uses the same freshly gathered scope list as UpdateProject, which
                // is every PLC software in the owning project.
                SetAvailableIUpdateProjectScopesInProject();

                _projectLibrary.HarmonizeProject(selection, _updateProjectScopes, harmonizeProjectOptions);
                _log.Debug("Project harmonized successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessApiEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openessApiEx);
                throw openessApiEx;
            }
        }

        /// <inheritdoc/>
        public void CreateFolder(string folderPath)
        {
            // An empty path only logs an error and returns normally; the caller receives no
            // exception.
            _log.Info($"Creating library type folder (path: '{folderPath}')...");
            try
            {
                if (!string.IsNullOrEmpty(folderPath))
                {
                    _log.Info("Creating library type folder at '" + folderPath + "'...");
                    // The helper creates missing segments and returns existing ones, so calling
                    // this twice with the same path leaves one folder chain.
                    Siemens.Engineering.Library.Types.LibraryTypeUserFolder? folder = ImportHelper.CreateOrGetLibraryTypeFolderStructure(_projectLibrary.TypeFolder, BasicHelper.GetFolderStructure(folderPath).ToList());
                    if (folder != null)
                    {
                        _log.Info("Library type folder at '" + folderPath + "' created or already existed");
                    }
                    _log.Debug("Create folder operation finished for '" + folderPath + "'");
                }
                else
                {
                    _log.Error("Given folder path is empty");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessApiEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openessApiEx);
                throw openessApiEx;
            }
        }

        /// <inheritdoc/>
        public void DeleteFolder(string folderPath)
        {
            // A missing folder or an empty path is only logged as an error; the call still returns
            // normally.
            _log.Info($"Deleting library type folder (path: '{folderPath}')...");
            try
            {
                if (!string.IsNullOrEmpty(folderPath))
                {
                    _log.Info("Deleting library type folder at '" + folderPath + "'...");
                    Siemens.Engineering.Library.Types.LibraryTypeUserFolder? folder = ImportHelper.GetLibraryTypeFolderStructure(_projectLibrary.TypeFolder, BasicHelper.GetFolderStructure(folderPath).ToList());
                    if (folder != null)
                    {
                        // Deleting the user folder goes through the engine; whatever it holds
                        // beneath it is handled by the engine's own Delete.
                        folder.Delete();
                        _log.Info("Library type folder '" + folderPath + "' deleted successfully");
                    }
                    else
                    {
                        _log.Error("Folder '" + folderPath + "' not found in project library");
                    }
                }
                else
                {
                    _log.Error("Given folder path is empty");
                }
                _log.Debug("Delete folder operation finished for '" + folderPath + "'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessApiEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openessApiEx);
                throw openessApiEx;
            }
        }

        /// <inheritdoc/>
        public void ExportLibraryTexts(string exportFilePath, [Optional] string? sourceLanguage, [Optional] List<string>? targetLanguages, [Optional] List<string>? paths, [Optional] List<string>? typeGuids)
        {
            try
            {
                _log.Info($"Starting export of library texts. Source language: '{sourceLanguage}', Target language: '{targetLanguages}', Export file: '{exportFilePath}'");

                // Source and targets are resolved against the project's language settings. A
                // culture name unknown to .NET makes CultureInfo.GetCultureInfo throw
                // CultureNotFoundException, which passes through unwrapped.
                Language? source = null;
                List<Language>? targetLanguagesValue = null;

                var projectLanguageSettings = BasicHelper.GetParentProject(_projectLibrary).LanguageSettings;

                var rootList = new List<Siemens.Engineering.IEngineeringObject>();

                if (!string.IsNullOrWhiteSpace(sourceLanguage))
                {
                    source = projectLanguageSettings.Languages.Find(System.Globalization.CultureInfo.GetCultureInfo(sourceLanguage!));
                    // An unknown source language stops the export with an exception, whereas
                    // unknown target languages below are only logged and skipped.
                    if (source == null)
                    {
                        var info = "Source language '" + sourceLanguage + "' is not part of the project supported languages.";
                        _log.Error(info);
                        throw new OpennessAccessException(info);
                    }
                }
                else
                {
                    // Without a source language, the project's reference language is used.
                    source = projectLanguageSettings.ReferenceLanguage;
                }

                // If none of the given target cultures is a project language, an empty list is
                // passed to the export.
                if (targetLanguages != null)
                {
                    targetLanguagesValue = new List<Language>();
                    foreach (var languageKey in targetLanguages)
                    {
                        Language? language = projectLanguageSettings.Languages.Find(System.Globalization.CultureInfo.GetCultureInfo(languageKey));
                        if (language == null)
                        {
                            _log.Error("Target language '" + languageKey + "' is not part of the project supported languages.");
                        }
                        else
                        {
                            targetLanguagesValue.Add(language);
                        }
                    }
                }
                else
                {
                    // Without a target list, all active languages of the project are exported.
                    targetLanguagesValue = projectLanguageSettings.ActiveLanguages.ToList();
                }

                var exportFile = new System.IO.FileInfo(exportFilePath);
                // When either filter is given, the export is limited to the listed folders plus
                // the matched types, combined in one root list; otherwise the whole library is
                // exported. If nothing matches, an empty root list is passed.
                if (paths != null || typeGuids != null)
                {
                    if (paths != null)
                    {
                        foreach (var path in paths)
                        {
                            Siemens.Engineering.Library.Types.LibraryTypeUserFolder? folder = ImportHelper.GetLibraryTypeFolderStructure(_projectLibrary.TypeFolder, BasicHelper.GetFolderStructure(path).ToList());
                            if (folder != null)
                            {
                                rootList.Add(folder);
                            }
                            else
                            {
                                _log.Error("Folder: " + path + " not found in project library");
                            }
                        }
                    }

                    if (typeGuids != null)
                    {
                        var selection = new List<ILibraryTypeOrFolderSelection>();
                        List<Siemens.Engineering.Library.Types.LibraryType> types = EnumerateTypesInProjectLibrary().Cast<Siemens.Engineering.Library.Types.LibraryType>().ToList();
                        selection.AddRange(GetTypesByGuid(typeGuids, types));
                        foreach (Siemens.Engineering.Library.Types.ILibraryTypeOrFolderSelection selectedType in selection)
                        {
                            // The selection holds engineering LibraryType objects from
                            // EnumerateTypesInProjectLibrary, and the cast lets them join the
                            // folders in one root list.
                            rootList.Add((Siemens.Engineering.IEngineeringObject)selectedType);
                        }
                    }

                    _projectLibrary.ExportLibraryTexts(exportFile, source, targetLanguagesValue, rootList);
                }
                else
                {
                    _projectLibrary.ExportLibraryTexts(exportFile, source, targetLanguagesValue);
                }

                // Only logs whether the file exists afterwards; a missing file is a warning, not
                // an exception.
                if (System.IO.File.Exists(exportFilePath))
                {
                    _log.Debug($"Successfully exported project texts to '{exportFile.FullName}'.");
                }
                else
                {
                    _log.Warn($"Export operation completed, but file '{exportFile.FullName}' does not exist.");
                }
                _log.Debug($"Library text export finished for '{exportFilePath}'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessApiEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openessApiEx);
                throw openessApiEx;
            }
        }

        /// <inheritdoc/>
        public ReturnCode ImportLibraryTexts(string importFilePath, bool updateSourceLanguage)
        {
            try
            {
                // The result stays Error for any result state not handled in the switch.
                var result = ReturnCode.Error;
                // Blank paths throw ArgumentNullException and missing files throw
                // FileNotFoundException; neither matches the catch filter, so both reach the
                // caller as they are.
                if (string.IsNullOrWhiteSpace(importFilePath))
                {
                    throw new ArgumentNullException(nameof(importFilePath));
                }

                if (!System.IO.File.Exists(importFilePath))
                {
                    throw new System.IO.FileNotFoundException(null, importFilePath);
                }

                _log.Info($"Starting import of project texts. Import file: '{importFilePath}', Update source language: {updateSourceLanguage}");

                var importFile = new System.IO.FileInfo(importFilePath);
                // Failed, Success and Warning map one-to-one onto ReturnCode, and each is logged
                // at a matching level.
                switch (_projectLibrary.ImportLibraryTexts(importFile, updateSourceLanguage).State)
                {
                    case LibraryTextResultState.Failed:
                        _log.Error("Importing project texts failed with error.");
                        result = ReturnCode.Error;
                        break;

                    case LibraryTextResultState.Success:
                        _log.Debug("Importing project texts completed successfully.");
                        result = ReturnCode.Success;
                        break;

                    case LibraryTextResultState.Warning:
                        _log.Warn("Importing project texts completed with warning.");
                        result = ReturnCode.Warning;
                        break;

                    default:
                        break;
                }

                _log.Debug($"Library text import finished with result: {result}");
                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessApiEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openessApiEx);
                throw openessApiEx;
            }
        }

        /// <summary>
        /// A type matches when its Guid.ToString() is in the list. That string is the lowercase
        /// hyphenated form, so "{ABC...}" or uppercase input does not match. Results follow the
        /// order of the types list, and a GUID repeated in the input still yields its type once.
        /// </summary>
        private IEnumerable<Siemens.Engineering.Library.Types.ILibraryTypeOrFolderSelection> GetTypesByGuid(List<string>? guids, List<Siemens.Engineering.Library.Types.LibraryType>? types)
        {
            var typesByGuid = new List<Siemens.Engineering.Library.Types.ILibraryTypeOrFolderSelection>();
            typesByGuid.AddRange(types.Where(x => guids.Contains(x.Guid.ToString())));
            return typesByGuid;
        }

        /// <summary>
        /// Get the available scopes within the project
        /// </summary>
        private void SetAvailableIUpdateProjectScopesInProject()
        {
            // When no ProjectBase is found above the library, EnumeratePlcSoftware yields nothing
            // and the scope list becomes empty.
            var projectOrLocalSession = GetProjectOrLocalSession();

            _updateProjectScopes = EnumeratePlcSoftware(projectOrLocalSession).Cast<Siemens.Engineering.Library.Types.IUpdateProjectScope>().ToList();
        }

        /// <summary>
        /// Climbs the Parent chain from the library and returns the first ProjectBase, or null when
        /// the top is reached first.
        /// </summary>
        private ProjectBase? GetProjectOrLocalSession()
        {
            Siemens.Engineering.IEngineeringObject? parent = _projectLibrary.Parent;
            while (parent != null)
            {
                if (parent is ProjectBase projectbase)
                {
                    return projectbase;
                }

                parent = parent.Parent;
            }

            return null;
        }

        /// <summary>
        /// Lazy enumeration: PLC software of top-level devices comes first, then that of device
        /// groups at any depth.
        /// </summary>
        private static IEnumerable<Siemens.Engineering.SW.PlcSoftware> EnumeratePlcSoftware(ProjectBase? project)
        {
            if (project == null)
                yield break;

            foreach (Siemens.Engineering.SW.PlcSoftware plcSoftware in EnumeratePlcSoftwareInDevices(project.Devices))
            {
                yield return plcSoftware;
            }

            foreach (Siemens.Engineering.SW.PlcSoftware plcSoftware in EnumeratePlcSoftwareInGroups(project.DeviceGroups))
            {
                yield return plcSoftware;
            }
        }

        /// <summary>
        /// Depth-first: each group yields its own devices' PLC software before that of its
        /// subgroups.
        /// </summary>
        private static IEnumerable<Siemens.Engineering.SW.PlcSoftware> EnumeratePlcSoftwareInGroups(Siemens.Engineering.HW.DeviceUserGroupComposition? groups)
        {
            foreach (Siemens.Engineering.HW.DeviceUserGroup group in groups)
            {
                foreach (Siemens.Engineering.SW.PlcSoftware plcSoftware in EnumeratePlcSoftwareInDevices(group.Devices))
                {
                    yield return plcSoftware;
                }

                foreach (Siemens.Engineering.SW.PlcSoftware plcSoftware in EnumeratePlcSoftwareInGroups(group.Groups))
                {
                    yield return plcSoftware;
                }
            }
        }

        /// <summary>
        /// Each device's top-level device items are searched recursively, because PLC software can
        /// sit on nested items.
        /// </summary>
        private static IEnumerable<Siemens.Engineering.SW.PlcSoftware> EnumeratePlcSoftwareInDevices(Siemens.Engineering.HW.DeviceComposition? devices)
        {
            foreach (Siemens.Engineering.HW.Device device in devices)
            {
                foreach (Siemens.Engineering.HW.DeviceItem deviceItem in device.DeviceItems)
                {
                    foreach (Siemens.Engineering.SW.PlcSoftware plcSoftware in EnumeratePlcSoftwareInDeviceItems(deviceItem))
                    {
                        yield return plcSoftware;
                    }
                }
            }
        }

        private static IEnumerable<Siemens.Engineering.SW.PlcSoftware> EnumeratePlcSoftwareInDeviceItems(Siemens.Engineering.HW.DeviceItem? deviceItem)
        {
            // The software container service is looked up on each item; items without one yield
            // nothing of their own but are still descended.
            Siemens.Engineering.HW.Features.SoftwareContainer? softwareContainer = deviceItem.GetService<Siemens.Engineering.HW.Features.SoftwareContainer>();
            if (softwareContainer != null)
            {
                // Only PlcSoftware is yielded; other software kinds held by a container are passed
                // over.
                if (softwareContainer.Software is Siemens.Engineering.SW.PlcSoftware softwareOfDeviceItem)
                {
                    yield return softwareOfDeviceItem;
                }
            }

            // Nested items are searched after the item's own software, giving a depth-first
            // pre-order over the device item tree.
            foreach (Siemens.Engineering.HW.DeviceItem innerDeviceItem in deviceItem.DeviceItems)
            {
                foreach (Siemens.Engineering.SW.PlcSoftware plcSoftware in EnumeratePlcSoftwareInDeviceItems(innerDeviceItem))
                {
                    yield return plcSoftware;
                }
            }
        }

        /// <summary>
        /// Matches types by exact, case-sensitive name across the whole library tree, so types with
        /// the same name in different folders are all selected.
        /// </summary>
        private IEnumerable<Siemens.Engineering.Library.Types.ILibraryTypeOrFolderSelection> GetSelectedSourceTypes(List<string>? typeNames)
        {
            var selectedTypes = new List<Siemens.Engineering.Library.Types.ILibraryTypeOrFolderSelection>();
            IEnumerable<Siemens.Engineering.Library.Types.LibraryType> allTypesInFolderPath = EnumerateTypesInProjectLibrary().Cast<Siemens.Engineering.Library.Types.LibraryType>();
            selectedTypes.AddRange(allTypesInFolderPath.Where(x => typeNames.Contains(x.Name)));

            return selectedTypes;
        }

        /// <summary>
        /// Root types come first, then user folder types in depth-first pre-order following
        /// composition order, unlike the stack order of GetLibraryTypesComposition.
        /// </summary>
        private IEnumerable<Siemens.Engineering.Library.Types.ILibraryTypeOrFolderSelection> EnumerateTypesInProjectLibrary()
        {
            var typesInFolder = new List<Siemens.Engineering.Library.Types.ILibraryTypeOrFolderSelection>();
            typesInFolder.AddRange(_projectLibrary.TypeFolder.Types);
            typesInFolder.AddRange(EnumerateTypesInProjectLibraryFolderComposition(_projectLibrary.TypeFolder.Folders));
            return typesInFolder;
        }

        /// <summary>
        /// Recursion depth equals the folder nesting depth; each folder's own types precede those
        /// of its subfolders.
        /// </summary>
        private List<Siemens.Engineering.Library.Types.ILibraryTypeOrFolderSelection> EnumerateTypesInProjectLibraryFolderComposition(Siemens.Engineering.Library.Types.LibraryTypeUserFolderComposition typeFolders)
        {
            var typesInFolder = new List<Siemens.Engineering.Library.Types.ILibraryTypeOrFolderSelection>();
            foreach (Siemens.Engineering.Library.Types.LibraryTypeUserFolder typeFolder in typeFolders)
            {
                typesInFolder.AddRange(typeFolder.Types);
                typesInFolder.AddRange(EnumerateTypesInProjectLibraryFolderComposition(typeFolder.Folders));
            }

            return typesInFolder;
        }

        /// <summary>
        /// Climbs from the library's parent up to the TiaPortal object, whose open global libraries
        /// are searched for the given name.
        /// </summary>
        private Siemens.Engineering.Library.GlobalLibrary? GetGlobalLibrary(string libraryName)
        {
            Siemens.Engineering.IEngineeringObject? iParent = _projectLibrary.Parent;

            do
            {
                iParent = iParent.Parent;
            } while (!(iParent is Siemens.Engineering.TiaPortal) && iParent != null);

            // Returns null whenever the climb ends without reaching a TiaPortal object.
            var tiaPortalParent = iParent as Siemens.Engineering.TiaPortal;
            if (!(iParent is Siemens.Engineering.TiaPortal))
            {
                return null;
            }

            Siemens.Engineering.Library.GlobalLibraryComposition? globalLibraries = tiaPortalParent?.GlobalLibraries;
            if (globalLibraries == null)
            {
                return null;
            }

            // Exact, case-sensitive name comparison; the first of several libraries with the same
            // name is returned, and null when none matches.
            return globalLibraries.FirstOrDefault(portalGlobalLibrary => (portalGlobalLibrary.Name == libraryName));
        }
    }
}
