/*
 * Wraps one multiuser project server connection from the engineering API behind the contract
 * interface. It reads the host, port and server name, uploads a local project file, lists server
 * projects, and creates or deletes local sessions for a server project. Every call goes to the
 * single wrapped server object in _projectServer. Engineering and non-recoverable exceptions from
 * that object are logged and rethrown as OpennessAccessException, while argument, file and state
 * checks throw standard exceptions. Session creation and deletion both first resolve a server
 * project by name through ResolveServerProjectInfo, which queries the server's project list on
 * each call.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Multiuser;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Siemens.TiaPortal.OpennessApi18.Implementations
{
    /// <inheritdoc cref="IProjectServer" />
    public sealed class ProjectServer : BaseScripting, IProjectServer
    {
        /// <summary>
        /// The project server
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Siemens.Engineering.Multiuser.ProjectServer _projectServer;

        /// <summary>
        /// Maximum length of the tia portal project name
        /// </summary>
        private const int MaxTiaPortalProjectNameLength = 94;

        /// <summary>
        /// Maximum length of the tia portal project path
        /// </summary>
        private const int MaxTiaPortalProjectPathLength = 143;

        /// <summary>
        /// Maximum length of the tia portal library name
        /// </summary>
        private const int MaxTiaPortalLibraryNameLength = 94;

        /// <summary>
        /// Maximum length of the tia portal library path
        /// </summary>
        private const int MaxTiaPortalLibraryPathLength = 143;

        /// <summary>
        /// Maximum length of the tia portal archive name
        /// </summary>
        private const int MaxTiaPortalArchiveNameLength = 88;

        /// <summary>
        /// Maximum length of the tia portal archive path
        /// </summary>
        private const int MaxTiaPortalArchivePathLength = 251;

        /// <summary>
        /// _log
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(ProjectServer));

        /// <summary>
        /// The server object also goes to the base class with its own logger, and this class keeps
        /// a separate logger in _log for its own messages.
        /// </summary>
        internal ProjectServer(Siemens.Engineering.Multiuser.ProjectServer projectServer) : base(projectServer, LogManager.GetLogger(typeof(ProjectServer)))
        {
            // A null server is rejected here, so later members dereference _projectServer without
            // further checks.
            _projectServer = projectServer ?? throw new ArgumentNullException(nameof(projectServer));
        }

        /// <inheritdoc/>
        protected override void InnerDelete()
        {
            // The server connection is removed before this wrapper is disposed; reversing the
            // order would call DeleteConnection after disposal.
            _projectServer.DeleteConnection();
            Dispose();
        }

        /// <inheritdoc/>
        public string GetHost()
        {
            // Shared error pattern of this class: an engineering or non-recoverable exception
            // becomes an OpennessAccessException built from the trimmed message alone, logged with
            // an empty message text, and thrown. Any other exception passes through unchanged.
            try
            {
                var host = this._projectServer.Host;
                return host;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var NewVarOpennessException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, NewVarOpennessException);
                throw NewVarOpennessException;
            }
        }

        /// <inheritdoc/>
        public int GetPort()
        {
            try
            {
                var port = this._projectServer.Port;
                return port;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var NewVarOpennessException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, NewVarOpennessException);
                throw NewVarOpennessException;
            }
        }

        /// <inheritdoc/>
        public string GetServerName()
        {
            try
            {
                var name = this._projectServer.ServerName;
                return name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var NewVarOpennessException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, NewVarOpennessException);
                throw NewVarOpennessException;
            }
        }

        /// <inheritdoc/>
        public void PrintInfo()
        {
            try
            {
                // All three server properties are read while the log text is built, so a failure
                // in any one of them ends in the catch and no info line is written.
                this._log.Info(
                    $"Server project: {this._projectServer.Host} Port:{this._projectServer.Port} Name: {this._projectServer.ServerName}");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var NewVarOpennessException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, NewVarOpennessException);
                throw NewVarOpennessException;
            }
        }

        /// <inheritdoc/>
        public void AddProject(string projectFilePath)
        {
            // Null, empty and whitespace-only paths are all reported as ArgumentNullException.
            if (string.IsNullOrWhiteSpace(projectFilePath))
            {
                throw new ArgumentNullException(nameof(projectFilePath));
            }

            var fi = new FileInfo(projectFilePath);

            // FullName resolves a relative input against the current directory before the
            // existence check.
            if (!File.Exists(fi.FullName))
            {
                throw new FileNotFoundException(null, projectFilePath);
            }

            // This is a case-insensitive prefix match on the extension, so any extension starting
            // with .ap or .als passes, for example .ap18 or .als18; a file without an extension
            // fails both tests.
            if (!fi.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase) &&
                !fi.Extension.StartsWith(".als", StringComparison.OrdinalIgnoreCase))
            {
                // the file is no tia portal project and not a local session
                throw new NotSupportedException("The file type is not supported.");
            }

            // Only the base name counts: for Plant.ap18 the name has 10 characters and the
            // extension 5, giving 5, well under the limit of 94.
            if (fi.Name.Length - fi.Extension.Length > MaxTiaPortalProjectNameLength)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(projectFilePath),
                    $"The project name is too long.");
            }

            // FileInfo reports no directory name when the path has no parent, such as a root path;
            // such paths are rejected before the length check dereferences DirectoryName.
            if (fi.DirectoryName == null)
            {
                throw new ArgumentOutOfRangeException(
                            nameof(projectFilePath),
                            $"Relative file paths are not supported.");
            }

            // The limit applies to the directory part alone, without the file name, so a directory
            // string of 144 characters or more is rejected.
            if (fi.DirectoryName.Length > MaxTiaPortalProjectPathLength)
            {
                throw new ArgumentOutOfRangeException(
                            nameof(projectFilePath),
                            $"The project path is too long.");
            }

            try
            {
                // The success message reads the three server properties again after the upload, so
                // a failure there is also reported as OpennessAccessException even though the
                // project was already added.
                _projectServer.AddProjectToServer(fi);
                _log.Info($"Successfully added project: {fi.Name} " +
                          $"to the Server project: {_projectServer.Host} " +
                          $"Port:{_projectServer.Port} Name: {_projectServer.ServerName}");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var NewVarOpennessException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, NewVarOpennessException);
                throw NewVarOpennessException;
            }
        }

        /// <inheritdoc/>
        public IReadOnlyList<string> GetServerProjectPaths(string ?groupName = null)
        {
            _log.Info("");
            var projPaths = new List<string>();
            try
            {
                _log.Info("Get server projects from server");
                // Each server project contributes only its ProjectName; a server with no projects
                // yields an empty list, not null.
                foreach (var serverProjectInfo in _projectServer.GetServerProjects())
                {
                    projPaths.Add(serverProjectInfo.ProjectName);
                }

                _log.Info($"Found {projPaths.Count} projects on {_projectServer.ServerName} project server");
                return projPaths;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var NewVarOpennessException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, NewVarOpennessException);
                throw NewVarOpennessException;
            }
        }

        /// <summary>
        /// Resolves the server project information.
        /// </summary>
        /// <param name="serverProjectPath">The server project path.</param>
        /// <returns>
        /// Server project info class of server project.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">serverProjectPath.</exception>
        /// <exception cref="System.NotSupportedException">Project path with group is not supported in current API version: {serverProjectPath}.</exception>
        /// <exception cref="System.InvalidOperationException">Server project does not contain project name: {serverProjectPath}.</exception>
        /// <exception cref="System.ArgumentException">Project path is invalid: {serverProjectPath}.</exception>
        private ServerProjectInfo ResolveServerProjectInfo(string serverProjectPath)
        {
            if (string.IsNullOrWhiteSpace(serverProjectPath))
            {
                throw new ArgumentNullException(nameof(serverProjectPath));
            }

            // BasicHelper.GetFolderStructure splits the path into segments, and the segment count
            // picks the branch. One segment is a plain project name, two are rejected as a grouped
            // path, and any other count is an invalid path.
            var path = BasicHelper.GetFolderStructure(serverProjectPath);

            if (path.Count == 1)
            {
                var projectName = path[0];
                // The server list is queried afresh on every call and names are compared ignoring
                // case; if several projects match, the first in server order wins.
                ServerProjectInfo? serverProject = this._projectServer.GetServerProjects()
                    .FirstOrDefault(e => e.ProjectName.Equals(projectName, StringComparison.OrdinalIgnoreCase));

                if (serverProject == null)
                {
                    throw new InvalidOperationException($"Server project does not contain project name: {projectName}");
                }

                return serverProject;
            }
            else if (path.Count == 2)
            {
                throw new NotSupportedException($"Project path with group is not supported in current API version: {serverProjectPath}");
            }
            else
            {
                throw new ArgumentException($"Project path is invalid: {serverProjectPath}", nameof(serverProjectPath));
            }
        }

        /// <inheritdoc/>
        public string? CreateLocalSession(string serverProjectPath, string sessionDirectory, string sessionName, bool exclusive = true)
        {
            _log.Info("");

            if (string.IsNullOrWhiteSpace(serverProjectPath))
            {
                throw new ArgumentNullException(nameof(serverProjectPath));
            }

            if (string.IsNullOrWhiteSpace(sessionName))
            {
                throw new ArgumentNullException(nameof(sessionName));
            }

            if (string.IsNullOrWhiteSpace(sessionDirectory))
            {
                throw new ArgumentNullException(nameof(sessionDirectory));
            }

            try
            {
                // Resolution happens inside the try, so its InvalidOperationException,
                // NotSupportedException or ArgumentException reaches the general catch, which logs
                // it and rethrows it unchanged.
                ServerProjectInfo serverProject = this.ResolveServerProjectInfo(serverProjectPath);

                // A missing parent directory is created, but an existing subfolder with the
                // session name stops the call, so this method does not create a session over an
                // existing folder.
                if (!Directory.Exists(sessionDirectory))
                {
                    Directory.CreateDirectory(sessionDirectory);
                }

                if (Directory.Exists(Path.Combine(sessionDirectory, sessionName)))
                {
                    throw new InvalidOperationException($"Local Session {sessionName} already exists");
                }

                // exclusive defaults to true, which gives SessionCreationMode.Exclusive; false
                // requests a shared session.
                var mode = exclusive ? SessionCreationMode.Exclusive : SessionCreationMode.Shared;
                LocalSessionInfo localSessionInfo = this._projectServer.CreateLocalSession(serverProject, sessionName, new DirectoryInfo(sessionDirectory), mode);

                if (localSessionInfo != null)
                {
                    // ProjectFileInfo of the returned session is treated as a directory, and the
                    // first file matching *.als* inside it is returned as the session file path.
                    // If the server returns no info or no such file exists, the method returns
                    // null instead of throwing.
                    DirectoryInfo dirinfo = new DirectoryInfo(localSessionInfo.ProjectFileInfo.FullName);
                    var fileinfo = dirinfo.GetFiles("*.als*").FirstOrDefault();

                    if (fileinfo != null)
                    {
                        _log.Info("Local session successfully created");
                        return fileinfo.FullName;
                    }
                }
                return null;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var NewVarOpennessException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, NewVarOpennessException);
                throw NewVarOpennessException;
            }
            catch (Exception ex)
            {
                // Any other failure, including the argument and state exceptions thrown above, is
                // logged and rethrown with throw; so its original stack trace is kept.
                this._log.Error("Failed to create local session", ex);
                throw;
            }
        }

        /// <inheritdoc/>
        public void DeleteLocalSession(string sessionFilePath, string serverProjectPath)
        {
            // The server project path is checked first, so when both arguments are missing the
            // exception names serverProjectPath.
            if (string.IsNullOrWhiteSpace(serverProjectPath))
            {
                throw new ArgumentNullException(nameof(serverProjectPath));
            }

            if (string.IsNullOrWhiteSpace(sessionFilePath))
            {
                throw new ArgumentNullException(nameof(sessionFilePath));
            }

            try
            {
                // The server project is resolved before the file is examined, so an unknown
                // project fails even when the session file is valid.
                var serverProject = this.ResolveServerProjectInfo(serverProjectPath);

                var fi = new FileInfo(sessionFilePath);

                if (!File.Exists(fi.FullName))
                {
                    throw new FileNotFoundException(null, sessionFilePath);
                }

                // Extensions starting with .amc or .als pass, ignoring case; any other file type
                // throws NotSupportedException.
                if (!fi.Extension.StartsWith(".amc", StringComparison.OrdinalIgnoreCase) &&
                    !fi.Extension.StartsWith(".als", StringComparison.OrdinalIgnoreCase))
                {
                    // the file is no session handle and not a local session
                    throw new NotSupportedException("The file type is not supported.");
                }

                if (fi.DirectoryName == null)
                {
                    throw new ArgumentOutOfRangeException(nameof(sessionFilePath), $"Relative file paths are not supported.");
                }

                // A .als file is used as it is. A .amc handle is converted by
                // ToLocalSessionFileInfo, and the handle itself is used when that returns null.
                // This prefix test is case-sensitive, unlike the check above, so an upper-case
                // .AMC takes the .als branch.
                FileInfo localSessionInfo = !fi.Extension.StartsWith(".amc")
                    ? fi
                    : fi.ToLocalSessionFileInfo(true) ?? fi;

                Siemens.Engineering.TiaPortal tiaPortal = BasicHelper.GetParentPortal(this._projectServer);

                // A server-side session matches when its ProjectFileInfo path equals the folder
                // that holds the session file. For each match, the session is removed from the
                // server, any open live session for it is closed, and its folder is deleted
                // recursively.
                foreach (var localSession in this._projectServer.GetLocalSessions(serverProject))
                {
                    if (localSession.ProjectFileInfo.FullName == localSessionInfo.Directory.FullName)
                    {
                        this._projectServer.DeleteLocalSessionFromServer(serverProject, localSession);

                        // A live session matches when the folder one level above its project
                        // file's directory equals the session folder; for a project at
                        // C:\S\A\B\p.als, the directory C:\S\A\B resolves through the .. to
                        // C:\S\A.
                        var liveSession = tiaPortal.LocalSessions.FirstOrDefault(e => Path.GetFullPath(Path.Combine(e.Project.Path.DirectoryName, "..")) == localSession.ProjectFileInfo.FullName);
                        liveSession?.Close();

                        // The folder deleted is ProjectFileInfo.FullName itself; the null check on
                        // DirectoryName only requires that path to have a parent.
                        if (localSession.ProjectFileInfo.DirectoryName != null)
                        {
                            // Deletes the session folder, with all of its contents.
                            Directory.Delete(localSession.ProjectFileInfo.FullName, true);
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
            catch (Exception ex)
            {
                this._log.Error("Failed to delete local session", ex);
                throw;
            }
        }
    }
}
