/*
 * Wraps one connected TIA Portal Openness instance behind the IPortal contract. It opens, copies,
 * retrieves and creates projects and global libraries, lists and adds project servers, reads
 * online fingerprints, and ends or detaches the connection. Most operations catch
 * EngineeringException and NonRecoverableException and rethrow them as OpennessAccessException
 * with the trimmed message, while argument and file checks throw standard .NET exceptions before
 * the engineering API is touched. Calls that write into a target directory first pass through
 * CheckProjectName, and opening, retrieving and creating run inside an ExclusiveAccess scope.
 * User-management credentials from UmacCredentialsSetter or from environment variables reach the
 * portal through the OnAuthentication handler and the UmacDelegate upgrade callback, and both of
 * these use the shared _umacCredentials field.
 */
using Siemens.Engineering;
using Siemens.Engineering.FingerprintData;
using Siemens.Engineering.Library;
using Siemens.Engineering.Multiuser;
using Siemens.Engineering.Online;
using Siemens.Engineering.Online.Configurations;
using Siemens.Engineering.Connection;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.UMAC;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using File = System.IO.File;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// The class <see cref="Portal"/> contains all functions to handle the TIA portal.
    /// This is the central entry point of this API.
    /// </summary>
    /// /// <seealso cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IPortal" />
    public sealed class Portal : MarshalByRefObject, IPortal, IDisposable
    {
        /// <summary>
        /// Limits checked before a project is opened or created. In OpenProject the name limit
        /// applies to the file name without its extension and the path limit to the containing
        /// directory. In CheckProjectName the path limit applies to the target directory joined
        /// with the name. For example, "Line1.ap21" counts 10 - 5 = 5 characters against 94.
        /// </summary>
        private const int MaxTiaPortalProjectNameLength = 94;
        private const int MaxTiaPortalProjectPathLength = 143;
        private const int MaxTiaPortalLibraryNameLength = 94;
        private const int MaxTiaPortalLibraryPathLength = 143;
        /// <summary>
        /// Limits used by RetrieveArchive and RetrieveArchiveLibrary: the archive file name without
        /// its extension may have at most 88 characters, and its containing directory at most 251.
        /// </summary>
        private const int MaxTiaPortalArchiveNameLength = 88;
        private const int MaxTiaPortalArchivePathLength = 251;

        #region [Fields]

        /// <summary>
        /// Credentials handed to the portal when it asks for a user-management login. They are
        /// loaded in the constructor and reloaded before each project open or retrieve whenever
        /// UmacCredentialsSetter holds credentials. OnAuthentication reads them, and UmacDelegate
        /// reads and refreshes them.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Credentials _umacCredentials;

        /// <summary>
        /// The live Openness connection that every operation goes through. Detach and Dispose(true)
        /// set it to null, so after either one the instance no longer holds a connection.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Siemens.Engineering.TiaPortal _tiaPortal;

        #endregion [Fields]

        #region [Constructors]

        /// <summary>
        /// Shared logger. When an exception is wrapped, it is logged with an empty message and the
        /// wrapped exception before being rethrown.
        /// </summary>
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Portal));

        /// <summary>
        /// Rejects a null connection. It subscribes OnAuthentication only when
        /// UmacCredentialsSetter already has credentials at construction time; otherwise
        /// _umacCredentials stays null until an open or retrieve call loads it.
        /// </summary>
        internal Portal(Siemens.Engineering.TiaPortal tiaPortal)
        {
            _tiaPortal = tiaPortal ?? throw new ArgumentNullException(nameof(tiaPortal));
            _umacCredentials = null;

            if (UmacCredentialsSetter.CredentialsAreSet)
            {
                _umacCredentials = UmacCredentialsSetter.GetCredentials();
                _tiaPortal.Authentication += OnAuthentication;
            }
        }

        #endregion [Constructors]

        #region [Methods]

        /// <summary>
        /// This method is needed to keep the instance lifetime to infinity.
        /// Without this method instances shut it self down after a short time.
        /// </summary>
        /// <returns>null</returns>
        [SecurityCritical]
        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Returns the process id of the TIA Portal process.
        /// </summary>
        /// <returns>The id of the TIA Portal process.</returns>
        public int GetProcessId()
        {
            // Reads the Id of the Process object of the connected portal. Only engineering
            // exceptions are wrapped; any other failure reaches the caller unchanged.
            try
            {
                _log.Info("Getting process id...");
                var pid = _tiaPortal.GetCurrentProcess().Id;
                _log.Debug($"Process id: {pid}");
                return pid;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Copies the whole folder that holds the project file into a new folder under the target
        /// directory, then opens the copy. For example, "D:\P\Line1\Line1.ap21" with target "C:\T"
        /// copies the contents of "D:\P\Line1" into "C:\T\Line1" and opens "C:\T\Line1\Line1.ap21".
        /// </summary>
        public IProject OpenProjectWithCopy(string projectFilePath, string targetDirectoryPath, bool deleteExistingProject)
        {
            // Only the target is checked here. The project file path itself is first validated by
            // OpenProject, after the copy has been made.
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException(nameof(targetDirectoryPath));
            }
            string name = Path.GetFileNameWithoutExtension(projectFilePath);
            // Runs before copying, so a folder of the same name in the target is deleted or the
            // call is refused before any file is written.
            CheckProjectName(name, targetDirectoryPath, deleteExistingProject);
            var projectSourceFolder = Path.GetDirectoryName(projectFilePath);
            var copyDestination = Path.Combine(targetDirectoryPath, name);
            _log.Info($"Copying project '{Path.GetFileName(projectFilePath)}' to '{copyDestination}'...");
            // Subfolders are copied recursively and files already in the destination are
            // overwritten.
            CopyDirectory(projectSourceFolder, copyDestination);
            string filePath = Path.Combine(copyDestination, Path.GetFileName(projectFilePath));
            _log.Debug($"Project copied successfully, opening from '{filePath}'");
            return OpenProject(filePath);
        }

        /// <summary>
        /// Opens the project of the passed file path.
        /// </summary>
        /// <param name="projectFilePath">File path of the project.</param>
        /// <param name="serverProjectView">True to open the project on server side.</param>
        /// <returns>The opened project.</returns>
        public IProject OpenProject(string projectFilePath, bool serverProjectView = false)
        {
            // The checks run in this order: empty path, file existence, extension, name length,
            // containing directory, then directory length. All of them throw before the portal is
            // contacted.
            if (string.IsNullOrWhiteSpace(projectFilePath))
            {
                throw new ArgumentNullException(nameof(projectFilePath));
            }

            var projectFileInfo = new FileInfo(projectFilePath);

            if (!File.Exists(projectFileInfo.FullName))
            {
                throw new FileNotFoundException(null, projectFilePath);
            }

            // Accepts extensions starting with ".ap" (single-user projects, e.g. ".ap21") or
            // ".als" (multiuser local sessions, e.g. ".als21"), compared without regard to case.
            // Later branches use the same ".ap" test to choose how the file is opened.
            if (!(projectFileInfo.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase)
               || projectFileInfo.Extension.StartsWith(".als", StringComparison.OrdinalIgnoreCase)))
            {
                throw new NotSupportedException("The file type is not supported.");
            }

            // The length of the file name minus the length of its extension, e.g.
            // "Conveyor_Main.ap21" gives 18 - 5 = 13, must not exceed 94.
            if (projectFileInfo.Name.Length - projectFileInfo.Extension.Length > MaxTiaPortalProjectNameLength)
            {
                throw new ArgumentOutOfRangeException(nameof(projectFilePath), "The project name is too long.");
            }

            // A null DirectoryName is rejected here, before its length is read in the next check.
            if (projectFileInfo.DirectoryName == null)
            {
                throw new ArgumentOutOfRangeException(nameof(projectFilePath), "Relative file paths are not supported.");
            }

            if (projectFileInfo.DirectoryName.Length > MaxTiaPortalProjectPathLength)
            {
                throw new ArgumentOutOfRangeException(nameof(projectFilePath), "The project path is too long.");
            }

            LocalSession localSession = null;
            Siemens.Engineering.ProjectBase project = null;

            // Credentials are reloaded and the authentication handler subscribed before opening,
            // so a login request raised during the open can be answered from _umacCredentials.
            if (UmacCredentialsSetter.CredentialsAreSet)
            {
                _umacCredentials = UmacCredentialsSetter.GetCredentials();
                _tiaPortal.Authentication += OnAuthentication;
            }

            try
            {
                // The ExclusiveAccess scope covers the whole lookup, close and open sequence and
                // is released when the block is left, including when an exception is thrown.
                using (_tiaPortal.ExclusiveAccess($"Opening project..."))
                {
                    _log.Info($"Opening project '{projectFileInfo}'...");
                    // A primary single-user project is looked up first. Only if there is none is a
                    // primary project inside a multiuser local session looked up.
                    project = _tiaPortal.Projects.FirstOrDefault(e => e.IsPrimary);

                    if (project is null)
                    {
                        //Check if multiuser
                        localSession = _tiaPortal.LocalSessions.FirstOrDefault(e => e.Project.IsPrimary);
                        if (localSession != null)
                        {
                            project = localSession.Project;
                        }
                    }

                    // Nothing is open, so the requested file is opened directly, without closing
                    // anything first.
                    if (project is null)
                    {
                        if (projectFileInfo.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase))
                        {
                            // Single-user projects are opened with upgrade. UmacDelegate fills in
                            // credentials if the project asks for them during the upgrade.
                            project = _tiaPortal.Projects.OpenWithUpgrade(projectFileInfo, UmacDelegate);
                        }
                        else
                        {
                            //open MUS project
                            localSession = serverProjectView
                                ? _tiaPortal.LocalSessions.OpenServerProject(projectFileInfo)
                                : _tiaPortal.LocalSessions.Open(projectFileInfo);

                            // For a multiuser file the session is kept in localSession, so the
                            // Project wrapper built below receives it together with the project.
                            project = localSession.Project;
                        }
                    }
                    else if ((project.Path.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase)
                        && !project.Path.FullName.Equals(projectFileInfo.FullName, StringComparison.OrdinalIgnoreCase))
                        || (!project.Path.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase)
                        && !project.Path.ToLocalSessionFileInfo(true).FullName.Equals(projectFileInfo.FullName, StringComparison.OrdinalIgnoreCase)))
                    {
                        // This branch is reached only when an open primary project points to a
                        // different file. A single-user project's Path is compared directly; a
                        // multiuser project is compared through ToLocalSessionFileInfo(true). When
                        // the paths match, neither branch runs and the already open project is
                        // reused as it is.
                        if (localSession != null)
                        {
                            // Multiuser project
                            if (localSession.Project.IsModified)
                            {
                                throw new NotSupportedException("An unsaved project is still open.");
                            }
                            // A multiuser project is closed through its session and a single-user
                            // project through Project.Close. In both cases unsaved changes stop
                            // the call first, with a NotSupportedException that is not wrapped.
                            localSession.Close();
                        }
                        else
                        {
                            if (project.IsModified)
                            {
                                throw new NotSupportedException("An unsaved project is still open.");
                            }
                            ((Siemens.Engineering.Project)project).Close();
                        }

                        //Check if project needs upgrade
                        _log.Info($"Opening project with upgrade '{projectFileInfo}'...");
                        // The same choice as for the first open: ".ap" files use OpenWithUpgrade,
                        // and other files open a local session, in server view when
                        // serverProjectView is true.
                        if (projectFileInfo.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase))
                        {
                            project = _tiaPortal.Projects.OpenWithUpgrade(projectFileInfo, UmacDelegate);
                        }
                        else
                        {
                            localSession = serverProjectView
                                ? _tiaPortal.LocalSessions.OpenServerProject(projectFileInfo)
                                : _tiaPortal.LocalSessions.Open(projectFileInfo);
                            project = localSession.Project;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only engineering exceptions are converted; a NotSupportedException raised inside
                // the scope passes through unchanged.
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
                throw newEx;
            }

            // A null project after these steps means the portal returned none without throwing.
            if (project is null)
            {
                var newEx = new OpennessAccessException("The TIA Portal project is not supported. Are TIA Portal packages, hardware support packages, GSD files, or licenses missing?");
                _log.Error("", newEx);
                throw newEx;
            }

            // localSession is null for single-user projects and set for multiuser ones, so the
            // wrapper knows which kind it holds.
            Project retValue = new Project(localSession, project);

            _log.Info($"Project '{projectFileInfo.Name}' opened successfully");

            return retValue;
        }

        /// <summary>
        /// Retrieves the archived project.
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path.</param>
        /// <param name="archiveFilePath">File path of the archived project.</param>
        /// <param name="deleteExistingProject">Indicates if the existing project should be deleted.</param>
        /// <returns>
        /// Open project.
        /// </returns>
        public IProject RetrieveArchive(string targetDirectoryPath, string archiveFilePath, bool deleteExistingProject)
        {
            // The checks mirror those in OpenProject but require a ".zap" archive and apply the
            // archive name and path limits.
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException(nameof(targetDirectoryPath));
            }

            if (string.IsNullOrWhiteSpace(archiveFilePath))
            {
                throw new ArgumentNullException(nameof(archiveFilePath));
            }

            var archiveFileInfo = new FileInfo(archiveFilePath);

            if (!archiveFileInfo.Exists)
            {
                throw new FileNotFoundException(null, archiveFilePath);
            }

            if (!archiveFileInfo.Extension.StartsWith(".zap", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }

            // For example, "Line1_2024.zap" counts 14 - 4 = 10 characters against the archive name
            // limit of 88.
            if (archiveFileInfo.Name.Length - archiveFileInfo.Extension.Length > MaxTiaPortalArchiveNameLength)
            {
                throw new ArgumentOutOfRangeException(nameof(archiveFilePath), "The archive name is too long.");
            }

            if (archiveFileInfo.DirectoryName == null)
            {
                throw new ArgumentOutOfRangeException(nameof(archiveFilePath), "Relative file paths are not supported.");
            }

            if (archiveFileInfo.DirectoryName.Length > MaxTiaPortalArchivePathLength)
            {
                throw new ArgumentOutOfRangeException(nameof(archiveFilePath), "The archive path is too long.");
            }
            string archiveName = Path.GetFileNameWithoutExtension(archiveFilePath);
            // Two names are checked: the archive file name and the project name read from inside
            // the archive through BasicHelper. Either target folder is removed when
            // deleteExistingProject is true, otherwise the call is refused.
            CheckProjectName(archiveName, targetDirectoryPath, deleteExistingProject);
            string projectNameFromArchive = Path.GetFileNameWithoutExtension(BasicHelper.GetProjectNameFromArchive(archiveFilePath));
            CheckProjectName(projectNameFromArchive, targetDirectoryPath, deleteExistingProject);

            Siemens.Engineering.Project project = null;
            LocalSession localSession = null;

            // Credentials are reloaded and the handler subscribed before the retrieve, as in
            // OpenProject.
            if (UmacCredentialsSetter.CredentialsAreSet)
            {
                _umacCredentials = UmacCredentialsSetter.GetCredentials();
                _tiaPortal.Authentication += OnAuthentication;
            }

            try
            {
                using (ExclusiveAccess exclusiveAccess = _tiaPortal.ExclusiveAccess("Retrieving project from archive..."))
                {
                    // Any primary project is closed before retrieving, single-user or multiuser.
                    // An unsaved one stops the call with a NotSupportedException.
                    project = _tiaPortal.Projects.FirstOrDefault(e => e.IsPrimary);

                    if (project is null)
                    {
                        //Check if multiuser
                        localSession = _tiaPortal.LocalSessions.FirstOrDefault(e => e.Project.IsPrimary);
                        if (localSession != null && localSession.Project.IsModified)
                        {
                            throw new NotSupportedException("An unsaved project is still open.");
                        }
                        localSession?.Close();
                    }

                    // A regular primary project with unsaved changes stops the call too, as in
                    // CreateProject.
                    if (project != null && project.IsModified)
                    {
                        throw new NotSupportedException("An unsaved project is still open.");
                    }
                    project?.Close();

                    _log.Info($"Retrieving project from archive '{archiveFileInfo}' to '{targetDirectoryPath}'...");
                    // The archive is unpacked into the target directory and upgraded, with
                    // UmacDelegate answering any credential request. The retrieved project
                    // replaces the one closed above.
                    project = _tiaPortal.Projects.RetrieveWithUpgrade(archiveFileInfo, new DirectoryInfo(targetDirectoryPath), UmacDelegate);
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
                throw newEx;
            }

            // A retrieved project is always handed over as single-user, so no session is passed.
            Project openProject = new Project(null, project);

            _log.Info($"Project retrieved successfully from archive '{archiveFileInfo.Name}'");

            return openProject;
        }

        /// <summary>
        /// Creates a project.
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path.</param>
        /// <param name="projectName">Name of the project.</param>
        /// <param name="deleteExistingProject">Indicates if the existing project should be deleted.</param>
        /// <returns>The created project.</returns>
        /// <exception cref="NotSupportedException">An unsaved project is still open.</exception>
        public IProject CreateProject(string targetDirectoryPath, string projectName, bool deleteExistingProject)
        {
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException(nameof(targetDirectoryPath));
            }

            if (string.IsNullOrWhiteSpace(projectName))
            {
                throw new ArgumentNullException(nameof(projectName));
            }

            // Validates the name and the target, and deletes or refuses an existing folder of the
            // same name, before taking exclusive access.
            CheckProjectName(projectName, targetDirectoryPath, deleteExistingProject);

            Siemens.Engineering.Project project = null;
            LocalSession localSession = null;

            // Unlike OpenProject and RetrieveArchive, this method neither reloads credentials nor
            // subscribes the authentication handler.
            try
            {
                using (ExclusiveAccess exclusiveAccess = _tiaPortal.ExclusiveAccess("Creating project..."))
                {
                    _log.Info($"Creating project '{projectName}' in '{targetDirectoryPath}'...");
                    project = _tiaPortal.Projects.FirstOrDefault(e => e.IsPrimary);

                    if (project is null)
                    {
                        //Check if multiuser
                        localSession = _tiaPortal.LocalSessions.FirstOrDefault(e => e.Project.IsPrimary);
                        if (localSession != null && localSession.Project.IsModified)
                        {
                            throw new NotSupportedException("An unsaved project is still open.");
                        }
                        // An open multiuser session is closed only when it has no unsaved changes;
                        // otherwise the exception above has already ended the call.
                        localSession?.Close();
                    }
                    if (project != null && project.IsModified)
                    {
                        throw new NotSupportedException("An unsaved project is still open.");
                    }

                    project?.Close();
                    // The new project becomes the open project in place of the one closed above.
                    project = _tiaPortal.Projects.Create(new DirectoryInfo(targetDirectoryPath), projectName);
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
                throw newEx;
            }

            Project openProject = new Project(null, project);

            _log.Info($"Project '{projectName}' created successfully");

            return openProject;
        }

        /// <summary>
        /// Gets the currently open project.
        /// </summary>
        /// <returns>The currently open project.</returns>
        public IProject GetProject()
        {
            // Reads state only. It takes no exclusive access, and exceptions from the portal are
            // not wrapped here.
            _log.Info("Retrieving currently open project...");
            LocalSession localSession = null;

            // The same lookup order as in OpenProject: a primary single-user project first, then a
            // primary project in a local session.
            Siemens.Engineering.ProjectBase project = _tiaPortal.Projects.FirstOrDefault(e => e.IsPrimary);

            if (project is null)
            {
                //Check if multiuser
                localSession = _tiaPortal.LocalSessions.FirstOrDefault(e => e.Project.IsPrimary);
                if (localSession != null)
                {
                    project = localSession.Project;
                }
            }

            // Returns null rather than throwing when no project is open.
            if (project is null)
            {
                _log.Warn("No opened projects found");
                return null;
            }

            var openProject = new Project(localSession, project);
            _log.Debug("Retrieved open project successfully");
            return openProject;
        }

        /// <summary>
        /// Retrieves the informations of each available global library.
        /// </summary>
        /// <returns>
        /// List of infos about available global libraries.
        /// </returns>
        public IReadOnlyList<IGlobalLibraryInfo> GetGlobalLibraryInfos()
        {
            _log.Info("Retrieving global library information...");
            List<GlobalLibraryInfo> gloLibInfoList = new List<GlobalLibraryInfo>();
            try
            {
                List<Siemens.Engineering.Library.GlobalLibraryInfo> gloLibList = new List<Siemens.Engineering.Library.GlobalLibraryInfo>();

                // Yields an empty list when the connection has been cleared by Detach or Dispose,
                // or when the portal reports no global library collection.
                if (_tiaPortal != null && _tiaPortal.GlobalLibraries != null)
                {
                    gloLibList = _tiaPortal.GlobalLibraries.GetGlobalLibraryInfos().ToList();

                    foreach (var item in gloLibList)
                    {
                        _log.Debug($"Found global library: '{item.Name}'");
                        gloLibInfoList.Add(new GlobalLibraryInfo(item));
                    }
                }
                else
                {
                    _log.Info("TIA Portal or global libraries are null");
                }
            }
            catch (Exception ex)
            {
                // Unlike most methods in this class, any exception type is wrapped here, not only
                // engineering exceptions.
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
                throw newEx;
            }

            _log.Debug($"Retrieved {gloLibInfoList.Count} global library infos");
            return gloLibInfoList.AsReadOnly();
        }

        /// <summary>
        /// Gets the currently open global library.
        /// </summary>
        /// <returns>
        /// The currently open global library.
        /// </returns>
        public IGlobalLibrary GetGlobalLibrary(string name)
        {
            _log.Info($"Searching for global library '{name}'...");
            try
            {
                // Only libraries already open in the portal are searched. Names are compared after
                // ToLowerInvariant, so "Lib_A" matches "lib_a", and the first match wins.
                foreach (var gloLib in _tiaPortal.GlobalLibraries)
                {
                    if (gloLib.Name.ToLowerInvariant() == name.ToLowerInvariant())
                    {
                        _log.Debug($"Found global library '{gloLib.Name}'");
                        return new GlobalLibrary(gloLib, _tiaPortal);
                    }
                }

                _log.Warn($"Global library '{name}' not found");
                _log.Debug("Global library search completed without match");
                // Returns null when no open library has that name.
                return null;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
                throw newEx;
            }
        }

        /// <summary>
        /// Opens a library in read-write mode without the extension or length checks that project
        /// files get and without an exclusive-access scope.
        /// </summary>
        public IGlobalLibrary OpenGlobalLibrary(string path)
        {
            try
            {
                FileInfo libraryFileInfo = new FileInfo(path);
                _log.Info($"Opening global library from '{libraryFileInfo}'...");
                IGlobalLibrary library = new GlobalLibrary(_tiaPortal.GlobalLibraries.Open(libraryFileInfo, OpenMode.ReadWrite), _tiaPortal);
                _log.Debug($"Global library opened successfully from '{path}'");
                return library;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
                throw newEx;
            }
        }

        public IGlobalLibrary OpenGlobalLibraryWithUpgrade(string path)
        {
            try
            {
                FileInfo libraryFileInfo = new FileInfo(path);
                _log.Info($"Opening global library with upgrade from '{libraryFileInfo}'...");
                // Opens with upgrade and no open mode argument, unlike OpenGlobalLibrary, which
                // passes OpenMode.ReadWrite.
                IGlobalLibrary library = new GlobalLibrary(_tiaPortal.GlobalLibraries.OpenWithUpgrade(libraryFileInfo), _tiaPortal);
                _log.Debug($"Global library opened and upgraded successfully from '{path}'");
                return library;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
                throw newEx;
            }
        }

        /// <summary>
        /// Works like OpenProjectWithCopy: the folder holding the library file is copied to
        /// target\name, and the copy is then opened through OpenGlobalLibraryWithUpgrade.
        /// </summary>
        public IGlobalLibrary OpenGlobalLibraryWithCopy(string libraryFilePath, string targetDirectoryPath, bool deleteExistingProject)
        {
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException(nameof(targetDirectoryPath));
            }
            string name = Path.GetFileNameWithoutExtension(libraryFilePath);
            CheckProjectName(name, targetDirectoryPath, deleteExistingProject);
            var sourceDirectory = Path.GetDirectoryName(libraryFilePath);
            var copyDestination = Path.Combine(targetDirectoryPath, name);
            _log.Info($"Copying library '{Path.GetFileName(libraryFilePath)}' to '{copyDestination}'...");
            CopyDirectory(sourceDirectory, copyDestination);
            string filePath = Path.Combine(copyDestination, Path.GetFileName(libraryFilePath));
            _log.Debug("Library copied successfully, opening with upgrade");
            return OpenGlobalLibraryWithUpgrade(filePath);
        }

        /// <summary>
        /// Validates a ".zal" archive with the same archive limits as RetrieveArchive, and checks
        /// both the archive name and the project name read from inside the archive against the
        /// target.
        /// </summary>
        public IGlobalLibrary RetrieveArchiveLibrary(string targetDirectoryPath, string archiveFilePath, bool deleteExistingProject)
        {
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException(nameof(targetDirectoryPath));
            }

            if (string.IsNullOrWhiteSpace(archiveFilePath))
            {
                throw new ArgumentNullException(nameof(archiveFilePath));
            }

            var archiveFileInfo = new FileInfo(archiveFilePath);

            if (!archiveFileInfo.Exists)
            {
                throw new FileNotFoundException(null, archiveFilePath);
            }

            if (!archiveFileInfo.Extension.StartsWith(".zal", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }

            if (archiveFileInfo.Name.Length - archiveFileInfo.Extension.Length > MaxTiaPortalArchiveNameLength)
            {
                throw new ArgumentOutOfRangeException(nameof(archiveFilePath), "The archive name is too long.");
            }

            if (archiveFileInfo.DirectoryName == null)
            {
                throw new ArgumentOutOfRangeException(nameof(archiveFilePath), "Relative file paths are not supported.");
            }

            if (archiveFileInfo.DirectoryName.Length > MaxTiaPortalArchivePathLength)
            {
                throw new ArgumentOutOfRangeException(nameof(archiveFilePath), "The archive path is too long.");
            }
            string archiveName = Path.GetFileNameWithoutExtension(archiveFilePath);
            CheckProjectName(archiveName, targetDirectoryPath, deleteExistingProject);
            string projectNameFromArchive = Path.GetFileNameWithoutExtension(BasicHelper.GetProjectNameFromArchive(archiveFilePath));
            CheckProjectName(projectNameFromArchive, targetDirectoryPath, deleteExistingProject);

            Siemens.Engineering.Library.GlobalLibrary globalLibrary;

            try
            {
                // Unlike RetrieveArchive, no open project is closed before the library is
                // retrieved.
                using (ExclusiveAccess exclusiveAccess = _tiaPortal.ExclusiveAccess("Retrieving library from archive..."))
                {
                    _log.Info($"Retrieving library from archive '{archiveFileInfo}' to '{targetDirectoryPath}'...");
                    // The library is unpacked into the target directory, upgraded and opened in
                    // read-write mode.
                    globalLibrary = _tiaPortal.GlobalLibraries.RetrieveWithUpgrade(archiveFileInfo, new DirectoryInfo(targetDirectoryPath), OpenMode.ReadWrite);
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
                throw newEx;
            }

            GlobalLibrary library = new GlobalLibrary(globalLibrary, _tiaPortal);

            _log.Debug($"Library retrieved successfully from archive '{archiveFileInfo.Name}'");

            return library;
        }

        /// <summary>
        /// Checks the name and target with the project rules, so an existing folder of the same
        /// name is deleted or refused before creation.
        /// </summary>
        public IGlobalLibrary CreateGlobalLibrary(string targetDirectoryPath, string libraryName, bool deleteExistingLibrary)
        {
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException(nameof(targetDirectoryPath));
            }
            if (string.IsNullOrWhiteSpace(libraryName))
            {
                throw new ArgumentNullException(nameof(libraryName));
            }
            CheckProjectName(libraryName, targetDirectoryPath, deleteExistingLibrary);

            try
            {
                using (ExclusiveAccess exclusiveAccess = _tiaPortal.ExclusiveAccess("Creating global library..."))
                {
                    _log.Info($"Creating global library '{libraryName}' in '{targetDirectoryPath}'...");
                    // Create is called with UserGlobalLibrary as the library type. The result is
                    // wrapped together with the connection, like every library returned by this
                    // class.
                    var library = new GlobalLibrary(_tiaPortal.GlobalLibraries.Create<UserGlobalLibrary>(new DirectoryInfo(targetDirectoryPath), libraryName), _tiaPortal);
                    _log.Debug($"Global library '{libraryName}' created successfully");
                    // Returning inside the using block still releases the exclusive access before
                    // the caller receives the library.
                    return library;
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
                throw newEx;
            }
        }

        #region [TIA Portal]

        /// <summary>
        /// Closes the TIA portal including all open projects.
        /// </summary>
        public void ClosePortal()
        {
            try
            {
                // A second call does nothing, because Dispose below has already set the field to
                // null.
                if (_tiaPortal != null)
                {
                    _log.Info("Closing TIA Portal...");
                    // Disposes the Process object of the portal, then disposes the connection
                    // itself through Dispose.
                    _tiaPortal.GetCurrentProcess().Dispose();
                    Dispose();
                    _log.Debug("TIA Portal closed successfully");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
                throw newEx;
            }
        }

        /// <summary>
        /// The finalizer calls Dispose(false), which does nothing, so the connection is released
        /// only through Dispose, ClosePortal or Detach.
        /// </summary>
        ~Portal()
        {
            Dispose(false);
        }

        /// <summary>
        /// Detaches the TIA portal without closing.
        /// </summary>
        public void Detach()
        {
            // Disposes the connection, logging and swallowing engineering exceptions. The field is
            // cleared whether or not disposal succeeded.
            try
            {
                _log.Info("Detaching from TIA Portal...");
                _tiaPortal.Dispose();
                _log.Debug("Detached from TIA Portal successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
            }
            _tiaPortal = null;
        }

        /// <summary>
        /// GC.SuppressFinalize follows, because the finalizer has nothing more to do once the
        /// connection has been released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Acts only when called from Dispose(). Any exception from disposing the connection,
        /// including one on an already cleared field, is ignored, and the field is then set to
        /// null.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    _tiaPortal.Dispose();
                }
                catch
                {
                    //Ignore
                }
                _tiaPortal = null;
            }
        }

        #endregion [TIA Portal]

        /// <summary>
        /// Reads fingerprint data from the device at the given address and writes each identifier
        /// and value to the debug log; nothing is returned. If the portal offers no
        /// FingerprintDataProvider service, the method does nothing.
        /// </summary>
        public void ShowOnlineFingerPrints(string mode, string pcInterface, string ipAddress)
        {
            try
            {
                _log.Info($"Retrieving online fingerprints (mode: '{mode}', interface: '{pcInterface}', IP: '{ipAddress}')...");
                var fingerPrintDataProvider = _tiaPortal.GetService<FingerprintDataProvider>();

                if (fingerPrintDataProvider != null)
                {
                    var configuration = fingerPrintDataProvider.Configuration;
                    // Legacy communication is switched on in the provider's configuration before
                    // the mode and interface are looked up.
                    fingerPrintDataProvider.Configuration.EnableLegacyCommunication = true;
                    // The mode and interface are looked up by name. An address entry for the IP is
                    // reused when it exists and created when it does not.
                    var pcInterfaceConfigurationFound = configuration.Modes.Find(mode).PcInterfaces.Find(pcInterface, 1);
                    var addressConfigurationFound = pcInterfaceConfigurationFound.Addresses.Find(ipAddress);

                    if (addressConfigurationFound == null)
                    {
                        addressConfigurationFound = pcInterfaceConfigurationFound.Addresses.Create(ipAddress);
                    }

                    // PreConfigureFingerprint is passed as the callback that answers configuration
                    // requests raised while the data is read.
                    var fingerprintDataV1_1 = fingerPrintDataProvider.GetFingerprintData(addressConfigurationFound, PreConfigureFingerprint);
                    var fingerprintDataItems = fingerprintDataV1_1.FingerprintDataItems;

                    foreach (var item in fingerprintDataItems)
                    {
                        _log.Debug($"{item.FingerprintDataIdentifier} :::: {item.FingerprintDataValue}");
                    }
                    _log.Debug($"Retrieved {fingerprintDataItems.Count} fingerprint items");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
                throw newEx;
            }
        }

        /// <summary>
        /// Gets all project servers.
        /// </summary>
        /// <param name="serverIdentifier">Optional parameter to filter project servers by identifier.</param>
        /// <returns>List of project servers.</returns>
        public IReadOnlyList<IProjectServer> GetProjectServers([Optional] string serverIdentifier)
        {
            // With no identifier every server is returned. Otherwise a server is kept when its
            // Host or ServerName contains the identifier, using case-sensitive string.Contains:
            // "plc" matches host "plc-srv" but not "PLC-SRV".
            _log.Info($"Retrieving project servers{(string.IsNullOrEmpty(serverIdentifier) ? "" : $" matching '{serverIdentifier}'")}...");
            var projectServerList = new List<ProjectServer>();

            try
            {
                // Get all project servers from TIA Portal
                foreach (var projectServer in _tiaPortal.ProjectServers)
                {
                    // Filter by serverIdentifier if provided
                    if (string.IsNullOrEmpty(serverIdentifier) ||
                        projectServer.Host.Contains(serverIdentifier) ||
                        projectServer.ServerName.Contains(serverIdentifier))
                    {
                        _log.Debug($"Found project server: '{projectServer.ServerName}' (Host: {projectServer.Host})");
                        projectServerList.Add(new ProjectServer(projectServer));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and rethrown as OpennessAccessException, not only
                // engineering exceptions.
                _log.Error($"Error retrieving project servers: {ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug($"Retrieved {projectServerList.Count} project servers");
            return projectServerList.AsReadOnly();
        }

        /// <summary>
        /// Adds a project server to TIA Portal.
        /// </summary>
        /// <param name="url">The URL of the server (e.g. http://machine:port).</param>
        /// <param name="name">The name of the server.</param>
        /// <returns>The created project server.</returns>
        public IProjectServer AddProjectServer(string url, string name)
        {
            try
            {
                // The URL is split into host, port and protocol before the server is registered. A
                // string that is not an absolute URI makes new Uri throw, and that error is
                // wrapped below.
                _log.Info($"Adding project server '{name}' at '{url}'...");

                // Parse URL to extract host and port
                var uri = new Uri(url);
                string host = uri.GetComponents(UriComponents.Host, UriFormat.Unescaped);
                int port = uri.Port;

                // Determine protocol from URL scheme
                Protocol protocol = Protocol.TCPIP;
                if (uri.Scheme.Equals("https"))
                {
                    protocol = Protocol.HTTPS;
                }

                // The server is registered under the given name with the parsed protocol, host and
                // port.
                var projectServer = _tiaPortal.ProjectServers.Create(name, protocol, host, port);

                _log.Debug($"Project server '{projectServer.ServerName}' added successfully");
                return new ProjectServer(projectServer);
            }
            catch (Exception ex)
            {
                _log.Error($"Error while adding project server: {ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Handles only read-access password requests. When the environment variable is empty or
        /// unset, no password is given, as the existing comment says.
        /// </summary>
        private static void PreConfigureFingerprint(OnlineConfiguration onlineConfiguration)
        {
            if (onlineConfiguration is OnlineReadAccessPassword onlineReadAccessPassword)
            {
                // The password is read from the environment; when it is not set, none is given
                // and the device refuses the read.
                string encodedPassword = Environment.GetEnvironmentVariable(BasicHelper.ReadAccessPasswordVariable);
                if (!string.IsNullOrEmpty(encodedPassword))
                {
                    onlineReadAccessPassword.SetPassword(BasicHelper.DecodeBase64String(encodedPassword));
                }
            }
            else
            {
                // Any other kind of online configuration request ends the fingerprint read with
                // NotSupportedException.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Recursive copy that uses "\\" as the separator. Existing destination files are
        /// overwritten, and files in the destination that are not in the source are left in place.
        /// </summary>
        private void CopyDirectory(string srcPath, string destPath)
        {
            try
            {
                if (!Directory.Exists(destPath))
                    Directory.CreateDirectory(destPath);

                var directoryInfo = new DirectoryInfo(srcPath);

                // GetFileSystemInfos returns both files and subdirectories. Subdirectories recurse
                // into a folder of the same name, and files are copied directly.
                foreach (var file in directoryInfo.GetFileSystemInfos())
                {
                    if (file is DirectoryInfo)
                    {
                        if (!Directory.Exists(destPath + "\\" + file.Name))
                            Directory.CreateDirectory(destPath + "\\" + file.Name);

                        CopyDirectory(file.FullName, destPath + "\\" + file.Name);
                    }
                    else
                    {
                        File.Copy(file.FullName, destPath + "\\" + file.Name, true);
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var newEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newEx);
                throw newEx;
            }
        }

        /// <summary>
        /// Validates a name and a target directory and clears the way for a new folder. The checks
        /// run in this order: name length, joined path length, target existence, then handling of
        /// an existing folder.
        /// </summary>
        private void CheckProjectName(string projectName, string targetDirPath, bool deleteExistingProject)
        {
            if (projectName.Length > MaxTiaPortalProjectNameLength)
            {
                throw new ArgumentOutOfRangeException(nameof(projectName), "The project name is too long.");
            }
            var projectDirectoryInfo = new DirectoryInfo(targetDirPath);
            // The limit applies to the full target path joined with the name. For example,
            // "C:\Work" and "Plant" give "C:\Work\Plant", which is 13 characters against 143.
            if (Path.Combine(projectDirectoryInfo.FullName, projectName).Length > MaxTiaPortalProjectPathLength)
            {
                throw new ArgumentOutOfRangeException(nameof(targetDirPath), "The project path is too long.");
            }
            // The target directory must already exist; it is not created here.
            if (!projectDirectoryInfo.Exists)
            {
                throw new DirectoryNotFoundException("The directory " + targetDirPath + " does not exist.");
            }
            string projectPath = Path.Combine(projectDirectoryInfo.FullName, projectName);
            // An existing folder with the project name is deleted recursively when
            // deleteExistingProject is true. Otherwise InvalidOperationException is raised.
            if (Directory.Exists(projectPath))
            {
                try
                {
                    if (deleteExistingProject)
                    {
                        _log.Info($"Deleting existing project at '{projectPath}'...");
                        Directory.Delete(projectPath, true);
                    }
                    else
                    {
                        var exception = new InvalidOperationException("The project " + projectName + " already exists.");
                        _log.Error("", exception);
                        throw exception;
                    }
                }
                catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
                {
                    // Only engineering exceptions are wrapped, so the InvalidOperationException
                    // above and IO errors from Directory.Delete reach the caller unchanged.
                    var newEx = new OpennessAccessException(ex.Message?.Trim());
                    _log.Error("", newEx);
                    throw newEx;
                }
            }
        }

        /// <summary>
        /// Answers the portal's Authentication event from _umacCredentials: it sets the user name
        /// and password, and a user-type authentication provider.
        /// </summary>
        private void OnAuthentication(object sender, AuthenticationEventArgs e)
            {
                e.UmacCredentials.Name = _umacCredentials.UserName;
                e.UmacCredentials.SetPassword(_umacCredentials.Password);
                // Local maps to the project user type and Global to the global type. Any other
                // mode falls back to the project type.
                switch (_umacCredentials.UserMode)
                {
                    case UmacUserMode.Local:
                        e.UmacCredentials.Type = UmacUserType.Project;
                        break;

                    case UmacUserMode.Global:
                        e.UmacCredentials.Type = UmacUserType.Global;
                        break;

                    default:
                        e.UmacCredentials.Type = UmacUserType.Project;
                        break;
                }
                e.AuthenticationTypeProvider = AuthenticationTypeProvider.User;
            }

            /// <summary>
            /// Credential callback passed to OpenWithUpgrade and RetrieveWithUpgrade. It fills the
            /// credentials the portal hands in, and does nothing when that object is null.
            /// </summary>
            private void UmacDelegate(UmacCredentials umacCredentials)
            {
                SecureString password = new SecureString();
                string userName = "";
                string mode = "";
                if (umacCredentials != null)
                {
                    // Credentials from UmacCredentialsSetter take priority. They refresh
                    // _umacCredentials, are copied into the object with the same mode mapping as
                    // OnAuthentication, and end the callback.
                    if (UmacCredentialsSetter.CredentialsAreSet)
                    {
                        _umacCredentials = UmacCredentialsSetter.GetCredentials();
                        umacCredentials.Name = _umacCredentials.UserName;
                        umacCredentials.SetPassword(_umacCredentials.Password);
                        switch (_umacCredentials.UserMode)
                        {
                            case UmacUserMode.Local:
                                umacCredentials.Type = UmacUserType.Project;
                                return;

                            case UmacUserMode.Global:
                                umacCredentials.Type = UmacUserType.Global;
                                return;

                            default:
                                umacCredentials.Type = UmacUserType.Project;
                                return;
                        }
                    }
                    try
                    {
                        // Without preset credentials, the user name, the encoded password and the
                        // mode come from three environment variables.
                        userName = Environment.GetEnvironmentVariable("UPGRADER_P_UN");
                        string encodedPassword = Environment.GetEnvironmentVariable("UPGRADER_P_PW");
                        mode = Environment.GetEnvironmentVariable("UPGRADER_P_TYPE");

                        // If any of the three values is missing or empty, the callback returns and
                        // leaves the portal's credentials untouched.
                        if (string.IsNullOrEmpty(encodedPassword) || string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(mode))
                        {
                            return;
                        }

                        // The password is decoded through BasicHelper into a SecureString before
                        // it is set on the credentials.
                        password = BasicHelper.DecodeBase64String(encodedPassword);
                        _log.Info($"Found credentials for the user: {userName} with type: {mode}");
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading or decoding is only logged, and the method
                        // continues with whatever values were read.
                        _log.Error($"Problem retrieving credentials for the project security {ex.Message}");
                    }
                    if (string.IsNullOrEmpty(userName) && password.Length == 0 && string.IsNullOrEmpty(mode))
                    {
                        umacCredentials = null;
                    }

                    //Set the type based on the mode, as we don't have access to the enum we do it like this
                    if (mode == "Global")
                    {
                        // Only the exact, case-sensitive value "Global" selects the global type.
                        // Any other value, such as "global" or "Local", selects the project type.
                        umacCredentials.Type = UmacUserType.Global;
                    }
                    else
                    {
                        umacCredentials.Type = UmacUserType.Project;
                    }

                    // The name and password are set last, after the user type has been chosen.
                    umacCredentials.Name = userName;
                    umacCredentials.SetPassword(password);
                }
            }

    
        /// <summary>
        /// Sets up upgrader logging for the specified project using the provided project name. 
        /// This facilitates tracking project upgrades and troubleshooting issues.
        /// </summary>
        /// <remarks>This method configures a project-specific log appender for upgrade log tracking. 
        /// If the project name is null or empty, the method logs the setup but does not create a log appender.</remarks>
        /// <param name="projectName">The name of the project for which the upgrader log is to be created.</param>
        public void SetUpgraderLog(string projectName)
        {
            //Create the Upgrade log to allow the customer to troubleshoot any Upgrade issues
            _log.Info($"Setting upgrader log for project '{projectName}'...");
            // Adds a project-specific appender through Logger only for a non-empty name. For null
            // or empty, only the two log entries are written.
            if (!string.IsNullOrEmpty(projectName))
            {
                Logger.AddProjectAppender(projectName);
            }
            _log.Debug("Upgrader log setup completed");
        }

        #endregion [Methods]
    }
}
