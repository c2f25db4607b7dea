#region Usings

using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Library;
using Siemens.Engineering.Library.MasterCopies;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.Multiuser;
using Siemens.Engineering.SW;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using Siemens.Engineering.Compiler.Messages;

#endregion

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public sealed class GlobalLibrary : BaseScripting, IGlobalLibrary
    {
        #region Definitions

        /// <summary>
        /// Archive rejects an archive name longer than 88 characters before it builds any path.
        /// </summary>
        private const int MaxTiaPortalArchiveNameLength = 88;
        /// <summary>
        /// Archive compares this limit with the full target directory joined to the bare archive
        /// name, without the extension. For example, a 40-character directory plus the separator
        /// and an 88-character name gives 129, which passes.
        /// </summary>
        private const int MaxTiaPortalArchivePathLength = 251;

        /// <summary>
        /// Instance logger used for the Info, Debug, Warn and Error messages of every public
        /// operation.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(GlobalLibrary));
        /// <summary>
        /// The wrapped Openness library object that every public member reads from or acts on.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]private readonly Siemens.Engineering.Library.GlobalLibrary _globalLibrary;
        /// <summary>
        /// Portal used to find the first open project or local session, and to open another global
        /// library as an update destination.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]private readonly Siemens.Engineering.TiaPortal _portal;

        #endregion

        #region Fields

        /// <summary>
        /// Stays null until GetAvailableIUpdateProjectScopesInProject sets it. UpdateProject and
        /// HarmonizeProject pass it to Openness as the scopes the operation may touch.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]private List<IUpdateProjectScope> _updateProjectScopes;
        /// <summary>
        /// Rebuilt on each GetCompilerServices call from the ungrouped and grouped devices of the
        /// first local session's project.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]private List<Siemens.Engineering.HW.Device> _devices;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]private DeviceItem _deviceItem;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]private PlcSoftware _plc;
        /// <summary>
        /// Compile services collected by GetCompilerServices. The caller receives this same list
        /// instance, and the next call replaces it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]private List<ICompilable> _plcCompilerServices;
        /// <summary>
        /// Replaced by each GetCompilerMessages call and appended to by GetSubEntries as it walks
        /// the message tree, so the two must run in that order.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]private List<string> _compilerResults;

        #endregion

        #region Constructors

        /// <summary>
        /// Internal, so instances are created only within this assembly. A null library or a null
        /// portal throws ArgumentNullException.
        /// </summary>
        internal GlobalLibrary(Siemens.Engineering.Library.GlobalLibrary globalLibrary, Siemens.Engineering.TiaPortal portal) : base(globalLibrary, LogManager.GetLogger(typeof(GlobalLibrary)))
        {
            _globalLibrary = globalLibrary ?? throw new ArgumentNullException(nameof(globalLibrary));
            _portal = portal ?? throw new ArgumentNullException(nameof(portal));

            // Every lazily filled field starts as null; each one is populated only by the method
            // that uses it.
            _updateProjectScopes = null;
            _devices = null;
            _deviceItem = null;
            _plc = null;
            _plcCompilerServices = null;
        }

        #endregion

        #region Public members

        /// <summary>
        /// Recursively searches a folder composition for types whose name equals typeName exactly,
        /// using ==, so the match is case-sensitive. If a folder holds a match directly, that type
        /// is added and the folder's subfolders are skipped. Otherwise the search descends into
        /// them. Sibling folders are always checked, so several branches can each contribute a hit.
        /// Example: folder A holds T, and folder B holds subfolder C, which holds T; the result is
        /// [A.T, C.T].
        /// </summary>
        private List<Siemens.Engineering.Library.Types.LibraryType> TraverseUserFolders(
            LibraryTypeUserFolderComposition userFolderComposition,
            string typeName)
        {
            var foundTypes = new List<Siemens.Engineering.Library.Types.LibraryType>();
            var folders = new List<LibraryTypeFolder>();
            // Copies the composition into a plain list before iterating over it.
            folders.AddRange(userFolderComposition);

            foreach (LibraryTypeFolder folder in folders)
            {
                Siemens.Engineering.Library.Types.LibraryType found = null;

                var typesInFolder = new List<Siemens.Engineering.Library.Types.LibraryType>();
                var typeComposition = folder.Types;

                if (typeComposition.Count > 0)
                {
                    typesInFolder.AddRange(typeComposition);
                    // List.Find returns only the first match, so two types with the same name in
                    // one folder yield one entry.
                    found = typesInFolder.Find(libType => libType.Name == typeName);

                    if (found != null) foundTypes.Add(found);   // ← add & stop here
                }

                // ---- nothing found at this level → dive deeper ---------
                if (found == null)
                {
                    // Only reached when this folder had no direct match, so the recursion stops at
                    // the first level that contains the name.
                    var subFolders = folder.Folders;
                    if (subFolders.Count > 0)
                        foundTypes.AddRange(TraverseUserFolders(subFolders, typeName));
                }
            }
            return foundTypes;
        }

        /// <summary>
        /// Returning null from InitializeLifetimeService gives the remoted object an infinite
        /// lease, so it stays alive for as long as its application domain exists.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Deleting a global library through this wrapper is not supported.
        /// </summary>
        protected override void InnerDelete()
        {
            throw new NotSupportedException();
        }

        public string GetName()
        {
            _log.Info("Retrieving name of global library...");
            try
            {
                var result = _globalLibrary.Name;
                _log.Debug($"Global library name: '{result}'");
                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only the trimmed message is carried into the new exception, and a null message
                // stays null.
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        public string GetAuthor()
        {
            // Name is read for this log line before the try block, so an exception thrown by that
            // read propagates without being wrapped. The other property getters below follow the
            // same pattern.
            _log.Info($"Retrieving author of global library '{_globalLibrary.Name}'...");
            try
            {
                var result = _globalLibrary.Author;
                _log.Debug($"Global library author: '{result}'");
                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        public bool IsModified()
        {
            _log.Info($"Checking if global library '{_globalLibrary.Name}' is modified...");
            try
            {
                var result = _globalLibrary.IsModified;
                _log.Debug($"Global library '{_globalLibrary.Name}' modified state: {result}");
                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        public bool IsReadOnly()
        {
            _log.Info($"Checking if global library '{_globalLibrary.Name}' is read-only...");
            try
            {
                var result = _globalLibrary.IsReadOnly;
                _log.Debug($"Global library '{_globalLibrary.Name}' read-only state: {result}");
                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Returns the FileInfo that the Openness library reports as its location. Archive also
        /// uses that value to derive its archive extension.
        /// </summary>
        public FileInfo GetPath()
        {
            _log.Info($"Retrieving path of global library '{_globalLibrary.Name}'...");
            try
            {
                var result = _globalLibrary.Path;
                _log.Debug($"Global library path: '{result}'");
                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Copies types from this global library into a destination library. If libraryName is
        /// given, the destination is the global library of that name, opened through the portal.
        /// Otherwise it is the project library of the first open project or local session.
        /// typeGuids limits the copy to matching types; null copies all of them. The three enums
        /// are validated, mapped to their Openness counterparts, and passed unchanged. Unlike most
        /// methods here, a wrapped failure is rethrown without being logged.
        /// </summary>
        public void UpdateLibrary([Optional] List<string> typeGuids, [Optional] string libraryName, UpdateMode updateMode, DeleteMode deleteMode, ConflictMode conflictMode)
        {
            _log.Info($"Updating library '{libraryName}' (updateMode: '{updateMode}', deleteMode: '{deleteMode}', conflictMode: '{conflictMode}')...");
            IEnumerable<ILibraryTypeOrFolderSelection> updateSource = null;
            ILibrary destination = null;

            // enum parameter checks
            if (updateMode == default(UpdateMode))
                throw new ArgumentOutOfRangeException(nameof(updateMode), updateMode, null);
            if (!Enum.IsDefined(typeof(UpdateMode), updateMode))
                throw new InvalidEnumArgumentException(nameof(updateMode), (int)updateMode, typeof(UpdateMode));

            // For the delete mode, the member No is rejected by name rather than by the zero
            // value, so only Yes and OnlyUserVersions reach the mapping below.
            if (deleteMode == DeleteMode.No)
                throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
            if (!Enum.IsDefined(typeof(DeleteMode), deleteMode))
                throw new InvalidEnumArgumentException(nameof(deleteMode), (int)deleteMode, typeof(DeleteMode));

            if (conflictMode == default(ConflictMode))
                throw new ArgumentOutOfRangeException(nameof(conflictMode), conflictMode, null);
            if (!Enum.IsDefined(typeof(ConflictMode), conflictMode))
                throw new InvalidEnumArgumentException(nameof(conflictMode), (int)conflictMode, typeof(ConflictMode));

            try
            {
                Siemens.Engineering.Library.Types.ForceUpdateMode UpdateForce;
                // Maps the contract enum to the Openness enum one to one. The default branch only
                // catches values that passed the checks above but have no case here.
                switch (updateMode)
                {
                    case UpdateMode.Force:
                        UpdateForce = Siemens.Engineering.Library.Types.ForceUpdateMode.Force;
                        break;
                    case UpdateMode.ForceOnlyLibraryLinks:
                        UpdateForce = Siemens.Engineering.Library.Types.ForceUpdateMode.ForceOnlyLibraryLinks;
                        break;
                    case UpdateMode.No:
                        UpdateForce = Siemens.Engineering.Library.Types.ForceUpdateMode.No;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(updateMode), updateMode, null);
                }

                Siemens.Engineering.Library.Types.DeleteUnusedVersionsMode deleteModeOU;
                switch (deleteMode)
                {
                    case DeleteMode.Yes:
                        deleteModeOU = Siemens.Engineering.Library.Types.DeleteUnusedVersionsMode.Yes;
                        break;
                    case DeleteMode.OnlyUserVersions:
                        deleteModeOU = Siemens.Engineering.Library.Types.DeleteUnusedVersionsMode.OnlyUserVersions;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
                }

                Siemens.Engineering.Library.Types.StructureConflictResolutionMode StructConflict;
                switch (conflictMode)
                {
                    case ConflictMode.Generate:
                        StructConflict = Siemens.Engineering.Library.Types.StructureConflictResolutionMode.Generate;
                        break;
                    case ConflictMode.Merge:
                        StructConflict = Siemens.Engineering.Library.Types.StructureConflictResolutionMode.Merge;
                        break;
                    case ConflictMode.No:
                        StructConflict = Siemens.Engineering.Library.Types.StructureConflictResolutionMode.No;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(conflictMode), conflictMode, null);
                }


                
                if (!string.IsNullOrEmpty(libraryName))
                {
                    // Single throws InvalidOperationException when no library, or more than one,
                    // has exactly this name. That exception is not of a wrapped type, so it
                    // reaches the caller as is.
                    var globalLibraryInfo = _portal.GlobalLibraries.GetGlobalLibraryInfos().Single(info => info.Name == libraryName);
                    destination = _portal.GlobalLibraries.Open(globalLibraryInfo);
                }
                else
                {
                    // If there is neither a project nor a local session, this yields null, and the
                    // update is skipped further down.
                    destination = GetProjectOrLocalSession(_portal)?.ProjectLibrary;
                }
               

                if (destination != null)
                {
                    // An empty but non-null GUID list still takes the filtering path and produces
                    // an empty source; it does not fall back to a whole update.
                    if (typeGuids != null) // Part update
                    {
                        _log.Debug($"Filtering by {typeGuids.Count} type GUID(s)");
                        // The cast holds because EnumerateTypesInCurrentGlobalLibrary adds only
                        // entries from Types compositions, never folders.
                        var types = EnumerateTypesInCurrentGlobalLibrary().Cast<Siemens.Engineering.Library.Types.LibraryType>().ToList();
                        updateSource = GetTypesByGuid(typeGuids, types).ToList();
                    }
                    else // Whole update
                    {
                        updateSource = EnumerateTypesInCurrentGlobalLibrary().ToList();
                    }
                }

                // updateSource stays null only when no destination was found, so this branch is
                // skipped in exactly that case.
                if (updateSource != null)
                {
                    // The Openness call takes the source selection, the destination, and then the
                    // three mapped modes, in this order.
                    _globalLibrary.UpdateLibrary(updateSource, destination, UpdateForce, deleteModeOU, StructConflict );
                    _log.Debug($"Library '{libraryName}' updated successfully");
                }
                else
                {
                    _log.Warn("Update skipped: source is null");
                    _log.Debug("Library update finished without changes");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Pushes types from this global library into the first open project. Parameter validation
        /// and enum mapping match UpdateLibrary. The update scopes are the project's PLC software
        /// as collected into _updateProjectScopes. typeGuids limits the source to matching types,
        /// null means all types, and an empty list means none.
        /// </summary>
        public void UpdateProject(UpdateMode updateMode, DeleteMode deleteMode, ConflictMode conflictMode, [Optional] List<string> typeGuids)
        {
            // 1) Logging and basic parameter checks
            _log.Info($"Updating project from global library (updateMode: '{updateMode}', deleteMode: '{deleteMode}', conflictMode: '{conflictMode}')...");

            // enum parameter checks
            if (updateMode == default(UpdateMode))
            {
                throw new ArgumentOutOfRangeException(nameof(updateMode), updateMode, null);
            }
            if (!Enum.IsDefined(typeof(UpdateMode), updateMode))
            {
                throw new InvalidEnumArgumentException(nameof(updateMode), (int)updateMode, typeof(UpdateMode));
            }

            // As in UpdateLibrary, DeleteMode.No is refused outright instead of being mapped.
            if (deleteMode == DeleteMode.No )
            {
                throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
            }
            if (!Enum.IsDefined(typeof(DeleteMode), deleteMode))
            {
                throw new InvalidEnumArgumentException(nameof(deleteMode), (int)deleteMode, typeof(DeleteMode));
            }

            if (conflictMode == default(ConflictMode))
            {
                throw new ArgumentOutOfRangeException(nameof(conflictMode), conflictMode, null);
            }
            if (!Enum.IsDefined(typeof(ConflictMode), conflictMode))
            {
                throw new InvalidEnumArgumentException(nameof(conflictMode), (int)conflictMode, typeof(ConflictMode));
            }

            // 2) Convert parameters into library-specific enumerations
            try
            {
                Siemens.Engineering.Library.Types.ForceUpdateMode UpdateForce;
                switch (updateMode)
                {
                    case UpdateMode.Force:
                        UpdateForce = Siemens.Engineering.Library.Types.ForceUpdateMode.Force;
                        break;
                    case UpdateMode.ForceOnlyLibraryLinks:
                        UpdateForce = Siemens.Engineering.Library.Types.ForceUpdateMode.ForceOnlyLibraryLinks;
                        break;
                    case UpdateMode.No:
                        UpdateForce = Siemens.Engineering.Library.Types.ForceUpdateMode.No;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(updateMode), updateMode, null);
                }

                Siemens.Engineering.Library.Types.DeleteUnusedVersionsMode deleteModeOU;
                switch (deleteMode)
                {
                    case DeleteMode.Yes:
                        deleteModeOU = Siemens.Engineering.Library.Types.DeleteUnusedVersionsMode.Yes;
                        break;
                    case DeleteMode.OnlyUserVersions:
                        deleteModeOU = Siemens.Engineering.Library.Types.DeleteUnusedVersionsMode.OnlyUserVersions;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
                }

                Siemens.Engineering.Library.Types.StructureConflictResolutionMode StructConflict;
                switch (conflictMode)
                {
                    case ConflictMode.Generate:
                        StructConflict = Siemens.Engineering.Library.Types.StructureConflictResolutionMode.Generate;
                        break;
                    case ConflictMode.Merge:
                        StructConflict = Siemens.Engineering.Library.Types.StructureConflictResolutionMode.Merge;
                        break;
                    case ConflictMode.No:
                        StructConflict = Siemens.Engineering.Library.Types.StructureConflictResolutionMode.No;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(conflictMode), conflictMode, null);
                }

                // 3) Retrieve relevant objects
                // UpdateProjectScopes
                GetAvailableIUpdateProjectScopesInProject();

                // updateSource depending on guids
                IEnumerable<ILibraryTypeOrFolderSelection> updateSource;
                // Unlike UpdateLibrary, no destination check guards this step, so the Openness
                // call always runs, even with an empty scope list when no project is open.
                if (typeGuids != null) // Part update
                {
                    _log.Debug($"Filtering by {typeGuids.Count} type GUID(s)");
                    var types = EnumerateTypesInCurrentGlobalLibrary().Cast<Siemens.Engineering.Library.Types.LibraryType>().ToList();
                    updateSource = GetTypesByGuid(typeGuids, types).ToList();

                }
                else // Whole update
                {
                    updateSource = EnumerateTypesInCurrentGlobalLibrary().ToList();
                }

                // 4) Update
                _globalLibrary.UpdateProject(updateSource, _updateProjectScopes, UpdateForce, deleteModeOU, StructConflict);
                _log.Debug("Project updated successfully from global library");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Harmonizes the open project against this library's types, using the same GUID filtering
        /// and the same scope collection as UpdateProject. The options are not validated. Any value
        /// other than AddNewOutdated or OutdatedVersion, including an undefined one, falls through
        /// to OutdatedNotVersioned, because the default label shares that case.
        /// </summary>
        public void HarmonizeProject(LibraryHarmonizeOptions harmonizeOptions, List<string> typeGuids = null)
        {
           
            _log.Info($"Harmonizing project from global library (options: '{harmonizeOptions}')...");

            try
            {
                // Convert parameters into library-specific enumerations
                Siemens.Engineering.Library.Types.HarmonizeProjectOptions HarmonizeOptions;
                switch (harmonizeOptions)
                {
                    case LibraryHarmonizeOptions.AddNewOutdated:
                        HarmonizeOptions = Siemens.Engineering.Library.Types.HarmonizeProjectOptions.AddNewOutdated;
                        break;
                    case LibraryHarmonizeOptions.OutdatedVersion:
                        HarmonizeOptions = Siemens.Engineering.Library.Types.HarmonizeProjectOptions.OutdatedVersion;
                        break;
                    default:
                    case LibraryHarmonizeOptions.OutdatedNotVersioned:
                        HarmonizeOptions = Siemens.Engineering.Library.Types.HarmonizeProjectOptions.OutdatedNotVersioned;
                        break;
                }

                // This initial empty list is replaced in both branches below.
                IEnumerable<ILibraryTypeOrFolderSelection> updateSource = new List<ILibraryTypeOrFolderSelection>();
                // Define what is to be updated
                if (typeGuids != null) // Part update
                {
                    _log.Debug($"Filtering by {typeGuids.Count} type GUID(s)");
                    var types = EnumerateTypesInCurrentGlobalLibrary().Cast<Siemens.Engineering.Library.Types.LibraryType>().ToList();
                    updateSource = GetTypesByGuid(typeGuids, types).ToList();
                }
                else // Whole update
                {
                    updateSource = EnumerateTypesInCurrentGlobalLibrary().ToList();
                }

                // Obtain the scopes where operations are allowed
                GetAvailableIUpdateProjectScopesInProject();

                // Harmonize
                _globalLibrary.HarmonizeProject(updateSource, _updateProjectScopes, HarmonizeOptions);
                _log.Debug("Project harmonized successfully from global library");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Keeps each type whose Guid.ToString() value appears in guids, matching the strings
        /// exactly. Guid.ToString() gives lowercase hex with hyphens and no braces, so
        /// "3f2504e0-4f89-11d3-9a0c-0305e82c3301" matches but the same value in uppercase or in
        /// braces does not. Result order follows types, not guids. Repeated GUIDs do not repeat a
        /// type, and unknown GUIDs are silently ignored.
        /// </summary>
        private IEnumerable<ILibraryTypeOrFolderSelection> GetTypesByGuid(List<string> guids, List<Siemens.Engineering.Library.Types.LibraryType> types)
        {
            var lego = new List<ILibraryTypeOrFolderSelection>();

            // The local function's parameters shadow the outer ones, and it only appends to the
            // captured lego list.
            void TypeSearch(List<string> guids, List<Siemens.Engineering.Library.Types.LibraryType> types)
            {
                lego.AddRange(types.Where(x => guids.Contains(x.Guid.ToString())));
            }
            TypeSearch(guids, types);

            return lego;
        }

        /// <summary>
        /// Lists every type in the library: first the root folder's own types, then each user
        /// folder's types followed by those of its subfolders. Example: root type R; folder F with
        /// type T1 and subfolder G with type T2; the result is [R, T1, T2]. Folders themselves are
        /// never included.
        /// </summary>
        private IEnumerable<ILibraryTypeOrFolderSelection> EnumerateTypesInCurrentGlobalLibrary()
        {
            var result = new List<ILibraryTypeOrFolderSelection>();
            result.AddRange(_globalLibrary.TypeFolder.Types);
            result.AddRange(EnumerateTypesInProjectLibraryFolderComposition(_globalLibrary.TypeFolder.Folders));
            return result;
        }

        /// <summary>
        /// Recursive pre-order walk: a folder's own types are added before any of its subfolders'
        /// types, and siblings keep their composition order.
        /// </summary>
        private List<ILibraryTypeOrFolderSelection> EnumerateTypesInProjectLibraryFolderComposition(LibraryTypeUserFolderComposition typeFolders)
        {
            var result = new List<ILibraryTypeOrFolderSelection>();
            foreach (LibraryTypeUserFolder typeFolder in typeFolders)
            {
                result.AddRange(typeFolder.Types);
                result.AddRange(EnumerateTypesInProjectLibraryFolderComposition(typeFolder.Folders));
            }
            return result;
        }

        /// <summary>
        /// Sets _updateProjectScopes rather than returning a value. If the first project or local
        /// session yields a Project, every PlcSoftware found in it becomes a scope. Anything else,
        /// including null, gives an empty list, so the later Openness call receives no scopes.
        /// </summary>
        private void GetAvailableIUpdateProjectScopesInProject()
        {
            var project = GetProjectOrLocalSession(_portal);
            _updateProjectScopes = project switch
            {
                Siemens.Engineering.Project castedEngineeringObject => EnumeratePlcSoftware(castedEngineeringObject).Cast<IUpdateProjectScope>().ToList(),
                _ => new List<IUpdateProjectScope>(),
            };
        }

        /// <summary>
        /// Open projects take precedence over local sessions, and only the first entry of either
        /// collection is considered.
        /// </summary>
        private ProjectBase GetProjectOrLocalSession(Siemens.Engineering.TiaPortal portal)
        {
            if (portal.Projects.Count > 0)
                return portal.Projects.FirstOrDefault();
            if (portal.LocalSessions.Count > 0)
                return portal.LocalSessions.FirstOrDefault()?.Project;
            return null;
        }

        /// <summary>
        /// A lazy iterator over the project's PLC software: first the software under ungrouped
        /// devices, then the software found by walking the device groups depth-first. Callers
        /// materialize it with ToList right away.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftware(Siemens.Engineering.Project project)
        {
            if (project == null) yield break;
            foreach (var plcSoftware in EnumeratePlcSoftwareInDevices(project.Devices))
            {
                yield return plcSoftware;
            }
            foreach (var plcSoftware in EnumeratePlcSoftwareInGroups(project.DeviceGroups))
            {
                yield return plcSoftware;
            }
        }

        /// <summary>
        /// For each group, the software of its own devices is yielded before the recursion into its
        /// subgroups, so nesting of any depth is covered.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInGroups(DeviceUserGroupComposition groups)
        {
            foreach (DeviceUserGroup group in groups)
            {
                foreach (var plcSoftware in EnumeratePlcSoftwareInDevices(group.Devices))
                {
                    yield return plcSoftware;
                }
                foreach (var plcSoftware in EnumeratePlcSoftwareInGroups(group.Groups))
                {
                    yield return plcSoftware;
                }
            }
        }

        /// <summary>
        /// Starts the item search from each top-level device item of every device in the
        /// composition.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInDevices(DeviceComposition devices)
        {
            foreach (Siemens.Engineering.HW.Device device in devices)
            {
                foreach (DeviceItem deviceItem in device.DeviceItems)
                {
                    foreach (var plcSoftware in EnumeratePlcSoftwareInDeviceItems(deviceItem))
                    {
                        yield return plcSoftware;
                    }
                }
            }
        }

        /// <summary>
        /// Checks the item itself for a SoftwareContainer service, then recurses into its child
        /// items, so PLC software at any depth is found. Software that is not PlcSoftware fails the
        /// as-cast and is skipped.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInDeviceItems(DeviceItem deviceItem)
        {
            var SoftwareContainer = deviceItem.GetService<SoftwareContainer>();
            if (SoftwareContainer != null)
            {
                var plcSoftware = SoftwareContainer.Software as PlcSoftware;
                if (plcSoftware != null)
                {
                    yield return plcSoftware;
                }
            }
            foreach (DeviceItem innerDeviceItem in deviceItem.DeviceItems)
            {
                foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInDeviceItems(innerDeviceItem))
                {
                    yield return plcSoftware;
                }
            }
        }

        /// <summary>
        /// Collects the compile services of all devices in the first local session's project, so at
        /// least one local session must exist. Ungrouped devices come first, then the devices of
        /// all groups. Only devices that provide an ICompilable service are returned; device items
        /// are not queried. Each call replaces both _devices and _plcCompilerServices.
        /// </summary>
        internal List<ICompilable> GetCompilerServices()
        {
            _devices = new List<Siemens.Engineering.HW.Device>();
            // Add all devices of the projet
            _devices.AddRange(_portal.LocalSessions[0].Project.Devices);

            // Add all device user groups with their devices
            _plcCompilerServices = new List<ICompilable>();
            // An explicit stack walks the nested groups without recursion. Because the last pushed
            // group is popped first, group devices are added in reverse order of their siblings.
            var stack = new Stack<DeviceUserGroup>();
            foreach (var deviceUserGroup in _portal.LocalSessions[0].Project.DeviceGroups)
            {
                stack.Push(deviceUserGroup);
            }

            while (stack.Any())
            {
                DeviceUserGroup deviceGroup = stack.Pop();
                foreach (DeviceUserGroup innerDeviceGroup in deviceGroup.Groups)
                {
                    stack.Push(innerDeviceGroup);
                }
                // Devices are added only after the group's subgroups have been pushed, so a
                // subgroup's devices are added after its parent's.
                _devices.AddRange(deviceGroup.Devices);
            }

            foreach (var device in _devices)
            {
                // Only devices that provide the service are kept; for the others GetService yields
                // null, which is skipped.
                var compilerService = device.GetService<ICompilable>();
                if (compilerService != null)
                    _plcCompilerServices.Add(compilerService);
            }
            return _plcCompilerServices;
        }

        /// <summary>
        /// Flattens a compiler result into strings filtered by logLevel. Recognized levels are
        /// "Error", "Warning", "Information", "Success" and "All", compared case-sensitively. Any
        /// other string keeps only lines whose description contains "Compiling finished". Each
        /// top-level message's non-blank Path becomes the prefix "Path &gt; " for everything below
        /// it.
        /// </summary>
        internal List<string> GetCompilerMessages(CompilerResult compilerResult, string logLevel)
        {
            // Resets the shared list that GetSubEntries appends to.
            _compilerResults = new List<string>();

            // Declared outside the loop, so a top-level message with a blank path keeps the prefix
            // of the last message that had one.
            var messagePath = string.Empty;

            try
            {
                foreach (CompilerResultMessage message in compilerResult.Messages)
                {
                    // Trim(' ') strips only spaces, so a path made only of other whitespace still
                    // counts as non-blank.
                    if (message.Path != null && !string.IsNullOrEmpty(message.Path.Trim(' ')))
                    {
                        messagePath = message.Path + " > ";
                    }

                    GetRootPathes(message, messagePath, logLevel);
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return _compilerResults;
        }

        /// <summary>
        /// Simply forwards to GetSubEntries. The recursion in GetSubEntries goes through this
        /// method for messages with several children.
        /// </summary>
        internal void GetRootPathes(CompilerResultMessage compilerResultMessage, string rootPath, string logLevel)
        {
            GetSubEntries(compilerResultMessage, rootPath, logLevel);
        }

        /// <summary>
        /// Walks one message node. If its description is non-blank, the node is a leaf for output
        /// purposes: it may be added as "State: prefix description" and its children are not
        /// visited. Example: state Error, prefix "PLC_1 &gt; Program blocks &gt; ", description "X"
        /// gives "Error: PLC_1 &gt; Program blocks &gt; X". If the description is blank, the method
        /// descends, appending each child's non-blank Path to the prefix.
        /// </summary>
        internal void GetSubEntries(CompilerResultMessage compilerResultMessage, string messagePath, string logLevel)
        {
            var message = messagePath;

            // Only a non-blank description produces output. A node with a blank description yields
            // nothing itself and serves only as a path segment.
            if (!string.IsNullOrEmpty(compilerResultMessage.Description.Trim(' ')))
            {
                switch (logLevel)
                {
                    case "Error":
                        // At each specific level, a line is kept when its state matches or when
                        // its text contains "Compiling finished", so summary lines survive every
                        // filter.
                        if (compilerResultMessage.State == CompilerResultState.Error ||
                            compilerResultMessage.Description.Contains("Compiling finished"))
                        {
                            message = $"{compilerResultMessage.State}: {message}{compilerResultMessage.Description}";
                            _compilerResults.Add(message);
                        }

                        break;
                    case "Warning":
                        if (compilerResultMessage.State == CompilerResultState.Warning ||
                            compilerResultMessage.Description.Contains("Compiling finished"))
                        {
                            message = $"{compilerResultMessage.State}: {message}{compilerResultMessage.Description}";
                            _compilerResults.Add(message);
                        }

                        break;
                    case "Information":
                        if (compilerResultMessage.State == CompilerResultState.Information ||
                            compilerResultMessage.Description.Contains("Compiling finished"))
                        {
                            message = $"{compilerResultMessage.State}: {message}{compilerResultMessage.Description}";
                            _compilerResults.Add(message);
                        }

                        break;
                    case "Success":
                        if (compilerResultMessage.State == CompilerResultState.Success ||
                            compilerResultMessage.Description.Contains("Compiling finished"))
                        {
                            message = $"{compilerResultMessage.State}: {message}{compilerResultMessage.Description}";
                            _compilerResults.Add(message);
                        }

                        break;
                    // "All" keeps every described message regardless of state.
                    case "All":
                        message = $"{compilerResultMessage.State}: {message}{compilerResultMessage.Description}";
                        _compilerResults.Add(message);
                        break;
                    default:
                        if (compilerResultMessage.Description.Contains("Compiling finished"))
                        {
                            message = $"{compilerResultMessage.State}: {message}{compilerResultMessage.Description}";
                            _compilerResults.Add(message);
                        }

                        break;
                }
                // Returning here means the children of a described message are never visited.
                return;
            }

            // With several children, each recursion builds its own prefix from the unchanged
            // message, so siblings do not see each other's path segments.
            if (compilerResultMessage.Messages.Count > 1)
            {
                foreach (CompilerResultMessage compilerMessage in compilerResultMessage.Messages)
                {
                    if (compilerMessage.Path != null &&
                        !string.IsNullOrEmpty(compilerMessage.Path.Trim(' ')))
                    {
                        GetRootPathes(compilerMessage, message + compilerMessage.Path + " > ", logLevel);
                    }
                    else
                        GetRootPathes(compilerMessage, message, logLevel);
                }
            }

            // With exactly one child, the prefix is extended in place and the recursion calls
            // GetSubEntries directly. The output is the same as in the branch above.
            if (compilerResultMessage.Messages.Count == 1)
            {
                foreach (CompilerResultMessage compilerMessage1 in compilerResultMessage.Messages)
                {
                    if (compilerMessage1.Path != null &&
                        !string.IsNullOrEmpty(compilerMessage1.Path.Trim(' ')))
                    {
                        message = message + compilerMessage1.Path + " > ";
                    }

                    GetSubEntries(compilerMessage1, message, logLevel);
                }
            }
        }

        /// <summary>
        /// Saves the library through its UserGlobalLibrary form. Failures are logged with their
        /// trimmed message and then rethrown as OpennessAccessException.
        /// </summary>
        public void Save()
        {
            _log.Info($"Saving global library '{_globalLibrary.Name}'...");
            try
            {
                (_globalLibrary as Siemens.Engineering.Library.UserGlobalLibrary).Save();                
                _log.Info("Library saved successfully");
               
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message?.Trim() ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Writes a compressed archive of the library to targetDirectoryPath. The checks run in
        /// this order: a blank directory, a name over 88 characters, a combined path over 251
        /// characters, a directory that does not exist, and a subdirectory that already has the
        /// archive name. An existing archive file is deleted only when deleteExistingArchive is
        /// true; otherwise InvalidOperationException is thrown. None of these argument and file
        /// errors are wrapped.
        /// </summary>
        public void Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive)
        {
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException(nameof(targetDirectoryPath));
            }

            // A null archiveName fails here, on Length, before any other check.
            if (archiveName.Length > MaxTiaPortalArchiveNameLength)
            {
                throw new ArgumentOutOfRangeException(nameof(archiveName) , "The archive name is too long");
            }

            var targetDirectory = new DirectoryInfo(targetDirectoryPath);
            var directory = Path.Combine(targetDirectory.FullName, archiveName);

            if (directory.Length > MaxTiaPortalArchivePathLength)
            {
                throw new ArgumentOutOfRangeException(nameof(targetDirectoryPath), "The archive path is too long.");
            }
            if (!targetDirectory.Exists)
            {
                throw new DirectoryNotFoundException("The directory " + targetDirectoryPath + " does not exist.");
            }
            if (Directory.Exists(directory))
            {
                throw new InvalidOperationException("The archive " + archiveName + " cannot be stored next to a directory with the same name.");
            }

            // The archive extension is ".z" plus the library file's extension without its dot. For
            // example, a library extension ".abc" with the name "MyLib" gives "MyLib.zabc". An
            // empty extension would make Substring(1) throw, so the library path must have one.
            var archive = archiveName + ".z" + _globalLibrary.Path.Extension.Substring(1);
            var archivePath = Path.Combine(targetDirectory.FullName, archive);

            if (File.Exists(archivePath))
            {
                if (deleteExistingArchive)
                {
                    _log.Info($"Deleting existing archive file: '{archivePath}'");
                    // Exceptions thrown by File.Delete are not of a wrapped type and reach the
                    // caller unchanged.
                    File.Delete(archivePath);
                }
                else
                {
                    _log.Error($"The archive '{archivePath}' already exists.");
                    throw new InvalidOperationException("The archive " + archivePath + " already exists.");
                }
            }

            _log.Info($"Archiving global library to '{archivePath}'...");
            try
            {
                (_globalLibrary as Siemens.Engineering.Library.UserGlobalLibrary).Archive(targetDirectory, archive, LibraryArchivationMode.DiscardRestorableDataAndCompressed);
                _log.Debug($"Global library archived successfully to '{archive}'");

            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message?.Trim() ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Cleans up unused content of a user global library. An empty folderPath selects the root
        /// folder's subfolders and types. Otherwise the path is resolved through BasicHelper and
        /// ImportHelper, and that folder's direct subfolders and types are selected, not the folder
        /// itself. An unknown folder, or a library that is not a UserGlobalLibrary, is logged and
        /// returns without throwing.
        /// </summary>
        public void CleanUp(string folderPath)
        {
            _log.Info($"Cleaning up global library (folder: '{folderPath}')...");
            try
            {
                if (_globalLibrary is Siemens.Engineering.Library.UserGlobalLibrary)
                {
                    var typesToBeCleaned = new List<ILibraryTypeOrFolderSelection>();
                    if (!string.IsNullOrEmpty(folderPath))
                    {
                        var folderStructure = BasicHelper.GetFolderStructure(folderPath).ToList();
                        var typeFolder = ImportHelper.GetLibraryTypeFolderStructure(_globalLibrary.TypeFolder, folderStructure);
                        if (typeFolder != null)
                        {
                            // Folders are added before types; both go into one selection list
                            // passed to CleanUpLibrary.
                            typesToBeCleaned.AddRange(typeFolder.Folders);
                            typesToBeCleaned.AddRange(typeFolder.Types);
                        }
                        else
                        {
                            _log.Error($"Folder '{folderPath}' not found in global library");
                            return;
                        }
                    }
                    else
                    {
                        typesToBeCleaned.AddRange(_globalLibrary.TypeFolder.Folders);
                        typesToBeCleaned.AddRange(_globalLibrary.TypeFolder.Types);
                    }

                    ((Siemens.Engineering.Library.UserGlobalLibrary)_globalLibrary).CleanUpLibrary(typesToBeCleaned);
                    _log.Debug("Global library cleaned up successfully");
                }
                else
                {
                    _log.Info("Only user global libraries can be cleaned up");
                    _log.Debug("Global library cleanup finished without changes");
                    return;
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }

        }
        /// <summary>
        /// Resolves folderPath through BasicHelper.GetFolderStructure and hands the parts to
        /// ImportHelper.CreateOrGetLibraryTypeFolderStructure under the root type folder. An empty
        /// path, or a library that is not a UserGlobalLibrary, is logged and returns without
        /// throwing.
        /// </summary>
        public void CreateFolder(string folderPath)
        {
            _log.Info($"Creating library type folder at '{folderPath}'...");
            try
            {
                if (_globalLibrary is Siemens.Engineering.Library.UserGlobalLibrary)
                {
                    if (!string.IsNullOrEmpty(folderPath))
                    {
                        var folderStructure = BasicHelper.GetFolderStructure(folderPath);
                        var result = ImportHelper.CreateOrGetLibraryTypeFolderStructure(_globalLibrary.TypeFolder, folderStructure.ToList());
                        // A null result is not reported; only a non-null result is logged.
                        if (result != null)
                        {
                            _log.Debug($"Library type folder at '{folderPath}' created or already existed");
                        }
                    }
                    else
                    {
                        _log.Error("Given folder path is empty");
                        return;
                    }
                }
                else
                {
                    _log.Warn("Only user global libraries can have folders created");
                    return;
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Deletes the type folder at folderPath. Unlike CreateFolder and CleanUp, it does not
        /// check for UserGlobalLibrary first. An empty path or an unknown folder is only logged,
        /// and the final debug line runs on every non-throwing path.
        /// </summary>
        public void DeleteFolder(string folderPath)
        {
            _log.Info($"Deleting library type folder at '{folderPath}'...");
            try
            {
                if (!string.IsNullOrEmpty(folderPath))
                {
                    var folderStructure = BasicHelper.GetFolderStructure(folderPath).ToList();
                    var typeFolder = ImportHelper.GetLibraryTypeFolderStructure(_globalLibrary.TypeFolder, folderStructure);
                    if (typeFolder != null)
                    {
                        typeFolder.Delete();
                        _log.Debug($"Library type folder '{folderPath}' deleted successfully");
                    }
                    else
                    {
                        _log.Error($"Folder '{folderPath}' not found in global library");
                    }
                }
                else
                {
                    _log.Error("Given folder path is empty");
                }

                _log.Debug($"Delete folder operation finished for '{folderPath}'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Wraps every type of the library in a LibraryType and returns a read-only view. The order
        /// follows GetLibraryTypesComposition: root types first, then folders in stack order.
        /// </summary>
        public IReadOnlyList<ILibraryType> GetTypes()
        {
            _log.Info($"Retrieving library types from global library '{_globalLibrary.Name}'...");
            try
            {
                var types = new List<OpennessApi21_1.Implementations.LibraryType>();

                foreach (var typeComposition in GetLibraryTypesComposition())
                {
                    foreach (var type in typeComposition)
                    {
                        _log.Debug($"Found library type: '{type.Name}'");
                        types.Add(new LibraryType(type));
                    }
                }

                _log.Debug($"Retrieved {types.Count} library type(s) from global library '{_globalLibrary.Name}'");
                return types.AsReadOnly();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }
        
        /// <summary>
        /// Searches each type composition in GetLibraryTypesComposition order and returns the first
        /// match that Find reports. A missing type is logged as a warning and yields null instead
        /// of an exception.
        /// </summary>
        public ILibraryType FindLibraryType(string name)
        {
            _log.Info($"Searching for library type '{name}' in global library '{_globalLibrary.Name}'...");
            OpennessApi21_1.Implementations.LibraryType result = null;
            try
            {
                foreach (var typeComposition in GetLibraryTypesComposition())
                {
                    var foundType = typeComposition.Find(name);
                    if (foundType != null)
                    {
                        result = new LibraryType(foundType);
                        break;
                    }
                }

                if (result == null)
                {
                    _log.Warn($"Library type '{name}' could not be found");
                }
                else
                {
                    _log.Debug($"Library type '{name}' found successfully");
                }

                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        public void CloseGlobalLibrary()
        {
            // The direct cast throws InvalidCastException for a library that is not a
            // UserGlobalLibrary, and that exception is not wrapped.
            _log.Info($"Closing global library '{_globalLibrary.Name}'...");
            try
            {
                ((Siemens.Engineering.Library.UserGlobalLibrary)_globalLibrary).Close();
                _log.Debug("Global library closed successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Exports library texts to exportFilePath. The languages come from the primary project's
        /// settings, so First throws when no open project is primary. sourceLanguage and
        /// targetLanguages are culture names; when they are omitted, the project's editing language
        /// and active languages are used. A language the project does not support is logged and
        /// ends the method without exporting. paths and typeGuids can be combined; they select
        /// folders and types as export objects.
        /// </summary>
        public void ExportLibraryTexts(string exportFilePath, [Optional] string sourceLanguage, [Optional] List<string> targetLanguages, [Optional] List<string> paths, [Optional] List<string> typeGuids)
        {
            try
            {
                _log.Info($"Starting export of library texts. Source language: '{sourceLanguage}', Target language: '{targetLanguages}', Export file: '{exportFilePath}'");
                Language editingLanguage = null;
                List<Language> targetLanguagesEngineering = null;
                
                // A global library belongs to no project; the languages are those of the project
                // open in the library's portal.
                var projectLanguageSettings = _portal.Projects.First(e => e.IsPrimary).LanguageSettings;

                var exportObjects = new List<IEngineeringObject>();
                if (sourceLanguage != null)
                {
                    // CultureInfo.GetCultureInfo throws CultureNotFoundException for an unknown
                    // culture name. That exception is not wrapped.
                    editingLanguage = projectLanguageSettings.Languages.Find(CultureInfo.GetCultureInfo(sourceLanguage));
                    if (editingLanguage == null)
                    {
                        _log.Error($"Source language '{sourceLanguage}' is not part of the project supported languages.");
                        return;
                    }
                }
                else
                {                    
                    editingLanguage = projectLanguageSettings.EditingLanguage;
                }

                if (targetLanguages != null)
                {
                    targetLanguagesEngineering = new List<Language>();
                    foreach (var language in targetLanguages)
                    {
                        var lang = projectLanguageSettings.Languages.Find(CultureInfo.GetCultureInfo(language));
                        if (lang == null)
                        {
                            _log.Error($"Target language '{language}' is not part of the project supported languages.");
                            return;
                        }
                        targetLanguagesEngineering.Add(lang);
                    }
                }
                else
                {
                    targetLanguagesEngineering = projectLanguageSettings.ActiveLanguages.ToList();
                }

                var exportFile = new FileInfo(exportFilePath);
                // If either filter list is given, even an empty one, the overload with export
                // objects is used, and it may then receive an empty object list.
                if (paths != null || typeGuids != null)
                {
                    if (paths != null)
                    {
                        foreach (var path in paths)
                        {
                            // Each path is resolved the same way as in CleanUp. A single unknown
                            // folder aborts the entire export.
                            var typeFolder = ImportHelper.GetLibraryTypeFolderStructure(_globalLibrary.TypeFolder, BasicHelper.GetFolderStructure(path).ToList());
                            if (typeFolder != null)
                            {
                                exportObjects.Add(typeFolder);
                            }
                            else
                            {
                                _log.Error($"Folder: {path} not found in project library");
                                return;
                            }
                        }

                    }
                    if (typeGuids != null)
                    {
                        var lego = new List<ILibraryTypeOrFolderSelection>();
                        var types = EnumerateTypesInCurrentGlobalLibrary().Cast<Siemens.Engineering.Library.Types.LibraryType>().ToList();
                        lego.AddRange(GetTypesByGuid(typeGuids, types));
                        foreach (var lib in lego)
                        {
                            // The cast is valid because GetTypesByGuid returns only LibraryType
                            // entries taken from the library.
                            exportObjects.Add((IEngineeringObject)lib);
                        }
                    }

                    ((Siemens.Engineering.Library.UserGlobalLibrary)_globalLibrary).ExportLibraryTexts(exportFile, editingLanguage, targetLanguagesEngineering, exportObjects);
                }
                else
                {
                    ((Siemens.Engineering.Library.UserGlobalLibrary)_globalLibrary).ExportLibraryTexts(exportFile, editingLanguage, targetLanguagesEngineering);
                }

                // The result is confirmed only by checking that the file exists. A missing file
                // produces a warning, not an exception.
                if (File.Exists(exportFilePath))
                {
                    _log.Debug($"Successfully exported project texts to '{exportFile.FullName}'.");
                }
                else
                {
                    _log.Warn($"Export operation completed, but file '{exportFile.FullName}' does not exist.");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Imports texts from importFilePath into the user global library and maps the result state
        /// to a ReturnCode. The argument and file checks sit inside the try block, but their
        /// exceptions are not of a wrapped type, so they reach the caller unchanged.
        /// </summary>
        public ReturnCode ImportLibraryTexts(string importFilePath, bool updateSourceLanguage)
        {
            try
            {
                // Stays at LibraryTextImportFail for any result state that the switch below does
                // not list.
                var returnCode = ReturnCode.LibraryTextImportFail;
                if (string.IsNullOrWhiteSpace(importFilePath))
                {
                    throw new ArgumentNullException(nameof(importFilePath));
                }
                if( !File.Exists(importFilePath))
                {
                    throw new FileNotFoundException(null, importFilePath);
                }

                _log.Info($"Starting import of project texts. Import file: '{importFilePath}', Update source language: {updateSourceLanguage}");

                var importFile = new FileInfo(importFilePath);
                var importResult = ((Siemens.Engineering.Library.UserGlobalLibrary)_globalLibrary).ImportLibraryTexts(importFile, updateSourceLanguage);
                switch (importResult.State)
                {
                    case LibraryTextResultState.Fail:
                        _log.Error("Importing project texts failed with error.");
                        returnCode = ReturnCode.LibraryTextImportFail;
                        break;

                    case LibraryTextResultState.Success:
                        _log.Debug("Importing project texts completed successfully.");
                        returnCode = ReturnCode.LibraryTextImportSuccess;
                        break;

                    case LibraryTextResultState.Warning:
                        _log.Warn("Importing project texts completed with warning.");
                        returnCode = ReturnCode.LibraryTextImportWarning;
                        break;
                }

                _log.Debug($"Library text import finished with result: {returnCode}");
                return returnCode;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Returns the Types composition of the root folder and of every user folder, including
        /// empty ones. The walk uses a stack, so later siblings are visited before earlier ones.
        /// Example: root folders A and B, where A holds A1, give the order root, B, A, A1. The
        /// initial capacity of 16 only presizes the stack.
        /// </summary>
        private List<LibraryTypeComposition> GetLibraryTypesComposition()
        {
            var objects = new List<LibraryTypeComposition>();

            var stack = new Stack<LibraryTypeFolder>(16);
            objects.Add(_globalLibrary.TypeFolder.Types);       // root-level types

            // push root folders
            foreach (LibraryTypeUserFolder fld in _globalLibrary.TypeFolder.Folders)
                stack.Push(fld);

            // iterative depth-first
            while (stack.Count > 0)
            {
                // Each popped folder contributes its types before its children are pushed, so a
                // parent always precedes its descendants.
                var current = stack.Pop();

                // 1)  add the types found in this folder
                objects.Add(current.Types);

                // 2)  schedule its sub-folders
                foreach (LibraryTypeUserFolder child in current.Folders)
                    stack.Push(child);
            }

            return objects;
        }
        #endregion

    }
}
