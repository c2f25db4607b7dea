/*
 * Wraps a multiuser project server for the Openness contract layer. It reads the server's host,
 * port and name, adds project files to the server, lists server projects, and creates or deletes
 * local sessions of those projects. The add, list and session methods delegate to private Inner
 * methods, which validate arguments, call the Openness project server held in _projectServer, and
 * log through log4net. A server project path is either a bare project name or a group name plus a
 * project name; ResolveServerProjectInfo turns it into a ServerProjectInfo that session creation
 * and deletion share. Openness engineering failures are logged and rethrown as
 * OpennessAccessException with the trimmed message.
 */
using Siemens.Engineering;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public sealed class ProjectServer : BaseScripting, IProjectServer
    {
#region "fields"
        /// <summary>
        /// The engineering project server instance, the container for all engineering multi-user properties.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Siemens.Engineering.Multiuser.ProjectServer _projectServer;
        /// <summary>
        /// InnerAddProject checks the project file against the project limits: 94 characters for
        /// the file name without extension and 143 for the directory path.
        /// </summary>
        private const int MaxTiaPortalProjectNameLength = 94;
        private const int MaxTiaPortalProjectPathLength = 143;
        private const int MaxTiaPortalLibraryNameLength = 94;
        private const int MaxTiaPortalLibraryPathLength = 143;
        private const int MaxTiaPortalArchiveNameLength = 88;
        private const int MaxTiaPortalArchivePathLength = 251;
        private ILog _log = LogManager.GetLogger(typeof(ProjectServer));
        #endregion

#region "constructors"
        /// <summary>
        /// Initializes a new instance of the ProjectServer.
        /// Constructor is invoked implicitly by Openness software once a Project server is opened using TIA Openness
        /// </summary>
        internal ProjectServer(Siemens.Engineering.Multiuser.ProjectServer projectServer)
            : base(projectServer, LogManager.GetLogger(typeof(ProjectServer)))
        {
            // A null server is rejected with ArgumentNullException; every other method reads
            // _projectServer and relies on it being set.
            this._projectServer=projectServer ?? throw new System.ArgumentNullException("projectServer");
        }
        #endregion

#region "TIA Openness Events"
        /// <summary>
        /// Is invoked implicitly by the .API once a project has been closed using TIA Openness.
        /// Performs necessary object cleanup.
        /// </summary>
        protected override void InnerDelete()
        {
            this._projectServer.DeleteConnection();
            Dispose();
        }

#endregion

#region "public APIs"

        /// <summary>
        /// Gets the host/IP of the server where the project server is running.
        /// </summary>
        public string GetHost()
        {
            _log.Info("Retrieving project server host...");
            string host = string.Empty;
            try
            {
                // Host is read from the server object on each call; nothing is cached.
                host = _projectServer.Host;
                _log.Debug("Project server host: " + host);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is Siemens.Engineering.NonRecoverableException)
            {
                var openEx = new Siemens.TiaPortal.OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
            return host;
        }

        /// <summary>
        /// Gets the port of the server where the project server is running.
        /// </summary>
        public int GetPort()
        {
            _log.Info("Retrieving project server port...");
            int port;
            try
            {
                // Port is read on each call and logged at Debug level before it is returned.
                port = _projectServer.Port;
                _log.Debug($"Project server port: {port}");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is Siemens.Engineering.NonRecoverableException)
            {
                var openEx = new Siemens.TiaPortal.OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
            return port;
        }

        /// <summary>
        /// Gets the name of the server where the project server is running.
        /// </summary>
        public string GetServerName()
        {
            _log.Info("Retrieving project server name...");
            string serverName = string.Empty;
            try
            {
                serverName = _projectServer.ServerName;
                _log.Debug("Project server name: " + serverName);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is Siemens.Engineering.NonRecoverableException)
            {
                var openEx = new Siemens.TiaPortal.OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
            return serverName;
        }

        /// <summary>
        /// Prints Host Port and Name
        /// </summary>
        public void PrintInfo()
        {
            try
            {
                // All three properties are read in one expression, so a failure reading any of
                // them aborts the whole log line.
                _log.Info("Server project: " + _projectServer.Host + " Port:" + _projectServer.Port + " Name: " + _projectServer.ServerName);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is Siemens.Engineering.NonRecoverableException)
            {
                var openEx = new Siemens.TiaPortal.OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
        }

        public void AddProject(string projectFilePath)
        {
            // All checks live in InnerAddProject.
            this.InnerAddProject(projectFilePath);
        }

        /// <summary>
        /// Adds the project to project server.
        /// </summary>
        /// <param name="projectFilePath">The project file path.</param>
        private void InnerAddProject(string projectFilePath)
        {
            // Validation stops at the first failure, in this order: blank path, missing file,
            // unsupported extension, name too long, no directory, directory path too long. The
            // server is contacted only after every check passes, and these exceptions are thrown
            // outside the try below, so they are not logged here.
            if (string.IsNullOrWhiteSpace(projectFilePath))
            {
                throw new ArgumentNullException(nameof(projectFilePath));
            }

            var file = new FileInfo(projectFilePath);
            if (!File.Exists(file.FullName))
            {
                throw new FileNotFoundException(null, projectFilePath);
            }
            // The test is a case-insensitive prefix match, so extensions such as ".ap21" or
            // ".als21" pass, as does any extension that begins with ".ap".
            if (!file.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase)
                && !file.Extension.StartsWith(".als", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }
            // Only the file name without its extension is counted: "Plant.ap21" has 10 - 5 = 5
            // characters, which is checked against 94.
            if (file.Name.Length - file.Extension.Length > MaxTiaPortalProjectNameLength)
            {
                throw new ArgumentOutOfRangeException(nameof(projectFilePath), "The project name is too long.");
            }
            if (file.DirectoryName == null)
            {
                throw new ArgumentOutOfRangeException(nameof(projectFilePath), "Relative file paths are not supported.");
            }
            // The 143-character limit applies to the directory alone, without the file name.
            if (file.DirectoryName.Length > MaxTiaPortalProjectPathLength)
            {
                throw new ArgumentOutOfRangeException(nameof(projectFilePath), "The project path is too long.");
            }
            try
            {
                _log.Info("Adding project '" + file.Name + "' to project server '" + this._projectServer.ServerName + "'...");
                this._projectServer.AddProjectToServer(file);
                _log.Debug("Successfully added project: " + file.Name + " to the Server project: " + _projectServer.Host + " Port:" + _projectServer.Port + " Name: " + _projectServer.ServerName);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is Siemens.Engineering.NonRecoverableException)
            {
                var openEx = new Siemens.TiaPortal.OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
        }

        public IReadOnlyList<string> GetServerProjectPaths(string? groupName = null)
        {
            // A null or empty groupName returns every project on the server; otherwise only the
            // projects of that group are returned.
            return this.InnerGetServerProjectPaths(groupName);
        }

        /// <summary>
        /// Gets the server projects on the current project server.
        /// </summary>
        /// <returns>The list of server projects on the current project server.</returns>
        private IReadOnlyList<string> InnerGetServerProjectPaths(string? groupName)
        {
            _log.Info("Retrieving server projects...");
            var returnList = new List<string>();
            try
            {
                _log.Info("Get server projects from server");
                // A named group is matched case-insensitively and the first match wins; an unknown
                // group yields an empty list, not an error.
                if (!string.IsNullOrEmpty(groupName))
                {
                    var projectGroup = this._projectServer.GetProjectServerGroups().FirstOrDefault(g => g.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
                    if (projectGroup != null)
                    {
                        foreach (var projectServerInfo in projectGroup.GetServerProjects())
                        {
                            // Entries use the group's stored name rather than the caller's casing,
                            // joined to the project name with "/".
                            string temp = projectGroup.Name + "/" + projectServerInfo.ProjectName;
                            returnList.Add(temp);
                        }
                    }
                }
                else
                {
                    // Without a group, top-level projects come first, followed by each group's
                    // projects as "Group/Project". For example, top-level P1 and group G holding
                    // P2 give ["P1", "G/P2"].
                    foreach (var projectServerInfo in this._projectServer.GetServerProjects())
                    {
                        returnList.Add(projectServerInfo.ProjectName);
                    }
                    foreach (var projectServerGroup in this._projectServer.GetProjectServerGroups())
                    {
                        foreach (var projectServerInfo in projectServerGroup.GetServerProjects())
                        {
                            string temp = projectServerGroup.Name + "/" + projectServerInfo.ProjectName;
                            returnList.Add(temp);
                        }
                    }
                }
                _log.Debug($"Found {returnList.Count} projects on {_projectServer.ServerName} project server");
                // A server with no projects gives an empty list.
                return returnList;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is Siemens.Engineering.NonRecoverableException)
            {
                var openEx = new Siemens.TiaPortal.OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
        }

        /// <summary>
        /// Returns the projectserver project/group given the serverProjectPath.
        /// </summary>
        /// <param name="serverProjectPath">The server project path.</param>
        private Siemens.Engineering.Multiuser.ServerProjectInfo ResolveServerProjectInfo(string serverProjectPath)
        {
            // A path that is only whitespace also throws ArgumentNullException, even though it is
            // not null.
            if (string.IsNullOrWhiteSpace(serverProjectPath))
            {
                throw new ArgumentNullException(nameof(serverProjectPath));
            }
            // One element from BasicHelper.GetFolderStructure is taken as a top-level project
            // name, and two as a group name followed by a project name in that group. Any other
            // count falls through to the ArgumentException at the end. All name matching ignores
            // case and takes the first match.
            var folderStructure = BasicHelper.GetFolderStructure(serverProjectPath);
            if (folderStructure.Count == 1)
            {
                var projectName = folderStructure[0];
                var projectinfo = this._projectServer.GetServerProjects().FirstOrDefault(e => e.ProjectName.Equals(projectName, StringComparison.OrdinalIgnoreCase));
                if (projectinfo == null)
                {
                    // A project that exists only inside a group is not found by its bare name
                    // here; the caller must give its group as well.
                    throw new InvalidOperationException("Server project does not contain project name: " + projectName);
                }
                else
                {
                    return projectinfo;
                }
            }
            else if (folderStructure.Count == 2)
            {
                var groupName = folderStructure[0];
                var projectName = folderStructure[1];

                // The group is looked up first. A missing group and a missing project in an
                // existing group both throw InvalidOperationException, with different messages.
                var projectGroup = this._projectServer.GetProjectServerGroups().FirstOrDefault(g => g.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
                if (projectGroup == null)
                {
                    throw new InvalidOperationException("Group: " + groupName + " does not exist");
                }
                var projectinfo = projectGroup.GetServerProjects().FirstOrDefault(e => e.ProjectName.Equals(projectName, StringComparison.OrdinalIgnoreCase));
                if (projectinfo == null)
                {
                    throw new InvalidOperationException("The group: " + groupName + " does not contain project name: " + projectName);
                }
                else
                {
                    return projectinfo;
                }
            }
            throw new ArgumentException("Project path is invalid: " + serverProjectPath, nameof(serverProjectPath));
        }


        public string CreateLocalSession(string serverProjectPath, string sessionDirectory, string sessionName, bool exclusive = true)
        {
            // Although the return type is string, the result is null when the server returns no
            // session info or no session file is found.
            return this.InnerCreateLocalSession(serverProjectPath, sessionDirectory, sessionName, exclusive);
        }

        /// <summary>
        /// Creates the local session.
        /// </summary>
        /// <param name="serverProjectPath">The server project path.</param>
        /// <param name="sessionDirectory">Directory path where the local session will be created.</param>
        /// <param name="sessionName">Name of the session.</param>
        /// <param name="exclusive">if set to <c>true</c> [will be [exclusive(reserved)] else Multiuser mode is enabled].</param>
        /// <returns>The ALS of the created session</returns>
        private string? InnerCreateLocalSession(string serverProjectPath, string sessionDirectory, string sessionName, bool exclusive = true)
        {
            // This is logged before the argument checks, so invalid calls are logged as well.
            _log.Info("Creating local session '" + sessionName + "' from server project '" + serverProjectPath + "'...");
            // All three arguments must be non-blank. These checks run before the try, so the
            // handlers below never log their exceptions.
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
            };
            try
            {
                // The server project is resolved before anything is created on disk, so an unknown
                // project leaves the file system untouched.
                var projectinfo = this.ResolveServerProjectInfo(serverProjectPath);
                // exclusive true creates a Reserved session; false creates a shared Multiuser
                // session.
                var mode = exclusive ? Siemens.Engineering.Multiuser.SessionCreationMode.Reserved : Siemens.Engineering.Multiuser.SessionCreationMode.Multiuser;
                // A missing session directory is created, including any missing parents. A
                // subfolder already named sessionName is rejected before the server is asked to
                // create the session.
                if (!Directory.Exists(sessionDirectory))
                {
                    Directory.CreateDirectory(sessionDirectory);
                }
                if (Directory.Exists(Path.Combine(sessionDirectory, sessionName)))
                {
                    throw new InvalidOperationException("Local Session " + sessionName + " already exists");
                }
                var localSessioninfo = this._projectServer.CreateLocalSession(projectinfo, sessionName, new DirectoryInfo(sessionDirectory), mode);
                if (localSessioninfo != null)
                {
                    // The full name of ProjectFileInfo is treated as the session folder, and the
                    // first file in it matching "*.als*" is returned as the session file path.
                    var serverSessionfolder = new DirectoryInfo(localSessioninfo.ProjectFileInfo.FullName);
                    var foundfile = serverSessionfolder.GetFiles("*.als*").FirstOrDefault()?.FullName;
                    if (foundfile != null)
                    {
                        _log.Debug("Local session successfully created");
                        return foundfile;
                    }
                }
                // Reached when the server returns null or the folder holds no matching file; the
                // caller gets null.
                _log.Debug("Local session creation finished without result");
                return null;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is Siemens.Engineering.NonRecoverableException)
            {
                var openEx = new Siemens.TiaPortal.OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
            catch (Exception exception)
            {
                // Any other exception is logged and rethrown with its original stack trace, for
                // example an InvalidOperationException for an existing session or an unknown
                // project, or an I/O error. The OpennessAccessException thrown by the handler
                // above does not reach this handler.
                _log.Error("Failed to create local session", exception);
                throw;
            }
            
        }

        public void DeleteLocalSession(string sessionFilePath, string serverProjectPath)
        {
            this.InnerDeleteLocalSession(sessionFilePath, serverProjectPath);
        }

        /// <summary>
        /// Deletes the local session.
        /// </summary>
        /// <param name="sessionFilePath">The ASD of the local session file, in the case of archived as the AMC.</param>
        /// <param name="serverProjectPath">The server project path.</param>
        private void InnerDeleteLocalSession(string sessionFilePath, string serverProjectPath)
        {
            // Both arguments must be non-blank. The server project is then resolved before the
            // session file is checked, so an unknown project fails first.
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
                _log.Info("Deleting local session '" + sessionFilePath + "' from server project '" + serverProjectPath + "'...");
                var projectinfo = this.ResolveServerProjectInfo(serverProjectPath);
                var file = new FileInfo(sessionFilePath);
                if (!File.Exists(file.FullName))
                {
                    throw new FileNotFoundException(null, sessionFilePath);
                }
                // The test is a case-insensitive prefix match: archived sessions (.amc...) and
                // local session files (.als...) are accepted.
                if (!file.Extension.StartsWith(".amc", StringComparison.OrdinalIgnoreCase)
                    && !file.Extension.StartsWith(".als", StringComparison.OrdinalIgnoreCase))
                {
                    throw new NotSupportedException("The file type is not supported.");
                }
                if (file.DirectoryName == null)
                {
                    throw new ArgumentOutOfRangeException(nameof(sessionFilePath), "Relative file paths are not supported.");
                }
                FileInfo? serverSessionFileInfo;
                if (file.Extension.StartsWith(".amc"))
                {
                    // For an archived session, ToLocalSessionFileInfo(true) supplies the file to
                    // match, and the given file is used when it returns null.
                    serverSessionFileInfo = file.ToLocalSessionFileInfo(true) ?? file;
                }
                else
                {
                    serverSessionFileInfo = file;
                }
                var tiaPortal = BasicHelper.GetParentPortal(this._projectServer);
                // A local session matches when its folder, the full name of ProjectFileInfo, is
                // exactly equal as a string to the directory that contains the session file. Every
                // match is removed; when nothing matches, nothing is deleted and no error is
                // raised.
                foreach (var localSessionInfo in this._projectServer.GetLocalSessions(projectinfo))
                {
                    if (localSessionInfo.ProjectFileInfo.FullName == serverSessionFileInfo.Directory!.FullName)
                    {
                        // For each match, the session is first unregistered from the server, then
                        // closed if it is open in the portal, and finally its folder is deleted
                        // with everything inside.
                        this._projectServer.DeleteLocalSessionFromServer(projectinfo, localSessionInfo);
                        // An open local session belongs to this folder when the directory one
                        // level above its project file's directory equals the folder. For example,
                        // project file "C:\S\P\x" resolves to "C:\S".
                        var projectinPortal = tiaPortal.LocalSessions.FirstOrDefault(e => Path.GetFullPath(Path.Combine(e.Project.Path.DirectoryName!, "..")) == localSessionInfo.ProjectFileInfo.FullName);
                        projectinPortal?.Close();
                        // The folder is deleted recursively only when it has a parent directory.
                        if (localSessionInfo.ProjectFileInfo.DirectoryName != null)
                        {
                            Directory.Delete(localSessionInfo.ProjectFileInfo.FullName, true);
                        }
                    }
                }
                // This is logged whether or not any session matched.
                _log.Debug("Local session deletion finished for '" + sessionFilePath + "'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is Siemens.Engineering.NonRecoverableException)
            {
                var openEx = new Siemens.TiaPortal.OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
            catch (Exception exception)
            {
                // Other failures are logged and rethrown unchanged. These include the
                // file-not-found, extension and lookup errors raised inside the try and I/O errors
                // from deleting the folder.
                _log.Error("Failed to delete local session", exception);
                throw;
            }
            
        }

        #endregion
    }
}
