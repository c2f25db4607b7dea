/*
 * Wraps a TIA Portal Openness global library behind the IGlobalLibrary contract, exposing its
 * name, author, state flags and path, saving and archiving it, and listing or searching its
 * library types. Each accessor reads one property of the wrapped library and turns
 * EngineeringException or NonRecoverableException into an OpennessAccessException carrying the
 * trimmed message, logging it first; any other exception passes through unchanged. Type lookups
 * share GetLibraryTypesComposition, which flattens the folder tree into a list of type
 * compositions that GetTypes and FindLibraryType then scan and wrap as LibraryType objects.
 * Several contract members throw NotSupportedException unconditionally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Siemens.Engineering.Library;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Library.MasterCopies;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.Compiler;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// Class <c>GlobalLibrary</c> implements access to the TIA Portal global library type.
    /// </summary>
    public sealed class GlobalLibrary : BaseScripting, IGlobalLibrary
    {
        /// <summary>TIA Portal archives have limitations on the length of a project or library name.</summary>
        private const int MaxTiaPortalArchiveNameLength = 88;

        /// <summary>The path of the resulting archive file includes a tmp file. Thus it has to be shorter than 260 characters which is the OS reality.</summary>
        private const int MaxTiaPortalArchivePathLength = 251;

        /// <summary>
        /// The wrapped Openness library that every member reads from or acts on; the attribute
        /// hides it from the debugger view.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.GlobalLibrary _globalLibrary;
        /// <summary>
        /// Portal instance passed in at construction; the constructor refuses a null value.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.TiaPortal _portal;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<string> _compilerResults;

        /// <summary>
        /// Instance logger for the Info, Warn and Error messages below, separate from the logger
        /// handed to the base class.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(GlobalLibrary));

        ///<inheritdoc/>
        internal GlobalLibrary(Siemens.Engineering.Library.GlobalLibrary globalLibrary, Siemens.Engineering.TiaPortal portal) : base(globalLibrary, LogManager.GetLogger(typeof(GlobalLibrary)))
        {
            // Null checks run only after the base constructor has been given globalLibrary; a null
            // library or portal ends construction with ArgumentNullException naming the parameter,
            // unless the base constructor throws earlier.
            this._globalLibrary = globalLibrary ?? throw new ArgumentNullException(nameof(globalLibrary));
            this._portal = portal ?? throw new ArgumentNullException(nameof(portal));
        }

        /// <summary>Recursively traverses the provided user folder to find the specified library type  </summary>
        /// <param name="userFolderComposition">User folder composition that should be traversed.</param>
        /// <param name="typeName">Name of the type.</param>
        /// <returns>List containing all library types that match the type name.</returns>
        private List<Siemens.Engineering.Library.Types.LibraryType> TraverseUserFolders(LibraryTypeUserFolderComposition userFolderComposition, string typeName)
        {
            // Matches from every folder at this level are collected; a folder's subfolders are
            // searched only when that folder itself holds no type with the name.
            var libraryTypes = new List<Siemens.Engineering.Library.Types.LibraryType>();

            var tempFolders = new List<LibraryTypeFolder>();
            tempFolders.AddRange(userFolderComposition);
            
            foreach (var folder in tempFolders)
            {
                Siemens.Engineering.Library.Types.LibraryType foundType = null;

                var temListOfLibraryTypes = new List<Siemens.Engineering.Library.Types.LibraryType>();
                var typesComposition = folder.Types;
                if (typesComposition.Count > 0)
                {
                    temListOfLibraryTypes.AddRange(typesComposition);
                    // Name comparison is exact and case-sensitive, and List.Find returns only the
                    // first match, so at most one type per folder is added.
                    foundType = temListOfLibraryTypes.Find(libType => libType.Name == typeName);
                    if (foundType != null)
                        libraryTypes.Add(foundType);
                }

                // For example, with a type X in folder A and another X in A's subfolder B, only
                // the one in A is returned; if A has none, the search descends into B.
                if (foundType == null)
                {
                    var nestedUserFolderComposition = folder.Folders;
                    if (nestedUserFolderComposition.Count > 0)
                        libraryTypes.AddRange(TraverseUserFolders(nestedUserFolderComposition, typeName));
                }
            }
            return libraryTypes;
        }

        /// <inheritdoc />
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            _log.Info($"Initialize...");
            // Returning null gives this remoting object an infinite lifetime lease, so a client's
            // proxy does not expire while the object is idle.
            return null;
        }

        /// <summary>
        /// Gets the name of this library
        /// </summary>
        /// <returns>The name of the libraryy.</returns>
        public string GetName()
        {
            _log.Info("");
            try
            {
                return _globalLibrary.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Engineering failures are rethrown as OpennessAccessException with the trimmed
                // message so callers see a single exception type; the same mapping is repeated in
                // the accessors below.
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }

        /// <summary>
        /// Gets the author
        /// </summary>
        /// <returns>The author of the library.</returns>
        public string GetAuthor()
        {
            _log.Info("");
            try
            {
                return _globalLibrary.Author;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }

        /// <inheritdoc/>
        public bool IsModified()
        {
            _log.Info("");
            try
            {
                return _globalLibrary.IsModified;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }

        /// <inheritdoc />
        public bool IsReadOnly()
        {
            _log.Info("");
            try
            {
                return _globalLibrary.IsReadOnly;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }

        /// <inheritdoc />
        public FileInfo GetPath()
        {
            _log.Info("");
            try
            {
                return _globalLibrary.Path;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }

        /// <inheritdoc />
        public void UpdateLibrary([Optional] List<string> typeGuids, [Optional] string libraryName, UpdateMode updateMode, DeleteMode deleteMode, ConflictMode conflictMode)
        {
            // Always throws; callers of the update, harmonize, folder and close members of the
            // contract get NotSupportedException from this wrapper.
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <inheritdoc />
        public void UpdateProject(UpdateMode updateMode, DeleteMode deleteMode, ConflictMode conflictMode, [Optional] List<string> typeGuids)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <inheritdoc />
        public void HarmonizeProject(HarmonizeOptions harmonizeOptions, List<string> typeGuids = null)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Saves global library.
        /// </summary>
        public void Save()
        {
            // Saving goes through the UserGlobalLibrary type, hence the cast; engineering failures
            // are logged and rethrown as OpennessAccessException.
            try
            {
                (_globalLibrary as UserGlobalLibrary).Save();
                _log.Info("Library saved!");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                _log.Error(e.Message?.Trim() ?? "");
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        /// <inheritdoc />
        public void Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive)
        {
            // Validation runs in a fixed order before any file is touched: directory argument,
            // name length, combined path length, directory existence, then a clash with a
            // same-named directory; a whitespace-only directory also gives ArgumentNullException.
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException(nameof(targetDirectoryPath));
            }

            // The limit is 88 characters, so a 90-character name fails here even when the full
            // path would fit.
            if (archiveName.Length > MaxTiaPortalArchiveNameLength)
            {
                throw new ArgumentOutOfRangeException(nameof(archiveName), $@"The archive name is too long");
            }

            var archiveDirectory = new DirectoryInfo(targetDirectoryPath);
            // The length check uses the directory plus the bare archive name, before the extension
            // is added; a 200-character directory and a 60-character name give 261 with the
            // separator, which exceeds 251.
            if (Path.Combine(archiveDirectory.FullName, archiveName).Length > MaxTiaPortalArchivePathLength)
            {
                throw new ArgumentOutOfRangeException(nameof(targetDirectoryPath), $@"The archive path is too long.");
            }

            // Existence is checked after the length checks, so an overlong path in a missing
            // directory reports ArgumentOutOfRangeException rather than
            // DirectoryNotFoundException.
            if (!archiveDirectory.Exists)
            {
                throw new DirectoryNotFoundException($@"The directory {targetDirectoryPath} does not exist.");
            }

            // A directory named exactly like the archive name blocks archiving, even though the
            // archive file itself gets an extension.
            if (Directory.Exists(Path.Combine(archiveDirectory.FullName, archiveName)))
            {
                throw new InvalidOperationException($@"The archive {archiveName} cannot be stored next to a directory with the same name.");
            }

            // The extension is "z" followed by the library file's extension without its dot; a
            // library file ending in .abc yields archiveName.zabc.
            var archiveFileName = archiveName + @".z" + _globalLibrary.Path.Extension.Substring(1);
            var archiveFilePath = Path.Combine(archiveDirectory.FullName, archiveFileName);
            // An existing archive either is deleted up front or makes the call fail; because
            // deletion comes before archiving, a later archiving failure leaves no file at that
            // path.
            if (File.Exists(archiveFilePath))
            {
                if (deleteExistingArchive)
                {
                    _log.Info(@"Delete existing archive file: " + archiveFilePath);
                    File.Delete(archiveFilePath);
                }
                else
                {
                    _log.Error(@"The archive " + archiveFilePath + " already exists.");
                    throw new InvalidOperationException(@"The archive " + archiveFilePath + " already exists.");
                }
            }
        
            // Writes a compressed archive without restorable data into the checked directory;
            // engineering failures are logged and rethrown as OpennessAccessException.
            try
            {
                (_globalLibrary as UserGlobalLibrary)
                    .Archive(archiveDirectory, archiveFileName, LibraryArchivationMode.DiscardRestorableDataAndCompressed);
                _log.Info($@"Successfully archived project {archiveFileName}");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                _log.Error(e.Message?.Trim() ?? "");
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        /// <inheritdoc />
        public void CleanUp(string folderPath)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <inheritdoc />
        public void CreateFolder(string folderPath)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <inheritdoc />
        public void DeleteFolder(string folderPath)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <inheritdoc />
        public IReadOnlyList<ILibraryType> GetTypes()
        {
            try
            {
                // Every composition from GetLibraryTypesComposition is walked, root folder first
                // and then subfolders depth-first, and each engineering type is wrapped; an empty
                // library yields an empty read-only list.
                var libraryTypes = new List<LibraryType>();

                foreach (var typesComposition in GetLibraryTypesComposition())
                {
                    foreach (var libraryType in typesComposition)
                    {
                        libraryTypes.Add(new LibraryType(libraryType));
                    }
                }
                
                return libraryTypes.AsReadOnly();
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }

        /// <inheritdoc />
        public ILibraryType FindLibraryType(string name)
        {
            LibraryType foundLibraryType = null;

            try
            {
                // The search stops at the first hit in GetLibraryTypesComposition order, so when
                // several folders hold a type with the same name, the root folder's type wins,
                // otherwise the one met first in the depth-first walk.
                foreach (var typesComposition in GetLibraryTypesComposition())
                {
                    var libraryType = typesComposition.Find(name);
                    
                    if (libraryType != null)
                    {
                        foundLibraryType = new LibraryType(libraryType);
                        break;
                    }
                }

                // A missing type is logged as a warning and returned as null rather than thrown.
                if (foundLibraryType == null)
                    _log.Warn($"Library type: {name} could not be found");

                return foundLibraryType;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }

        /// <inheritdoc />
        public void CloseGlobalLibrary()
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }
        
        //Iterates depth-first over all types folders starting with the first level folders
        private List<LibraryTypeComposition> GetLibraryTypesComposition()
        {
            var libraryTypesCompositions = new List<LibraryTypeComposition>();
            // An explicit stack replaces recursion; 16 is only the initial capacity and the stack
            // grows as needed.
            var foldersToTraverse = new Stack<LibraryTypeFolder>(16);

            libraryTypesCompositions.Add(_globalLibrary.TypeFolder.Types);
            
            // Root-level types come first; top-level folders are pushed in enumeration order, so
            // the last one is popped and visited first.
            foreach (var folder in _globalLibrary.TypeFolder.Folders)
            {
                foldersToTraverse.Push(folder);
            }
           
            while (foldersToTraverse.Count > 0)
            {
                var folder = foldersToTraverse.Pop();
                
                libraryTypesCompositions.Add(folder.Types);
                
                // Children are pushed after their parent's types are added, so a folder's whole
                // subtree is listed before its earlier siblings; root folders A and B, with B
                // holding B1, give the order root, B, B1, A.
                foreach (var childFolder in folder.Folders)
                {
                    foldersToTraverse.Push(childFolder);
                }
            }

            return libraryTypesCompositions;
        }
    }
}
