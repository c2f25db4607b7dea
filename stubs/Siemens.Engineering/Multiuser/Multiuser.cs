// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the multiuser engineering part: project servers (folders on this machine under
// <temp>/stand-in-project-servers/<host>_<port>/, one folder per server project or project group),
// local sessions (<dir>/<name>/<name>.als21 with the project model in <dir>/<name>/Session/<name>.amc21)
// and multiuser projects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Engineering.Multiuser
{
    public enum Protocol
    {
        TCPIP,
        HTTPS
    }

    public enum SessionCreationMode
    {
        Multiuser,
        Reserved
    }

    /// <summary>The project of a local session.</summary>
    public sealed class MultiuserProject : ProjectBase
    {
        internal MultiuserProject()
        {
        }
    }

    /// <summary>A local session of a server project, open in the portal.</summary>
    public sealed class LocalSession : EngineeringObject
    {
        internal const string SessionExtension = ".als21";
        internal const string ProjectExtension = ".amc21";

        internal LocalSession()
        {
        }

        public MultiuserProject Project => Child<MultiuserProject>("Project");

        internal bool ServerView => Get<bool>("ServerView");

        /// <summary>Writes the project of the session into the local session (the .amc21 file).</summary>
        public void Save()
        {
            if (ServerView)
            {
                throw new EngineeringException("The server project view is read-only and cannot be saved.");
            }
            Project.WriteFile(Project.PathValue);
            Project.IsModified = false;
        }

        /// <summary>Closes the session (unsaved changes are dropped).</summary>
        public void Close()
        {
            (Parent as TiaPortal)?.LocalSessions.RemoveItem(this);
            Parent = null;
        }

        /// <summary>
        /// Saves the session, writes its project into the server project as the next revision (with the
        /// message), closes the session and returns the new revision number.
        /// </summary>
        public int CloseAndCommit(string commitMessage)
        {
            if (string.IsNullOrWhiteSpace(commitMessage))
            {
                throw new EngineeringException("The commit message must not be empty.");
            }
            if (ServerView)
            {
                throw new EngineeringException("Changes cannot be committed from the server project view.");
            }
            var serverProject = new DirectoryInfo(Get<string>("ServerProject"));
            var serverFile = ServerFiles.ProjectFile(serverProject)
                ?? throw new EngineeringException($"The server project '{serverProject.FullName}' does not exist any more.");
            Save();
            var element = ModelFile.Write(Project);
            element.SetAttributeValue("Type", typeof(Siemens.Engineering.Project).FullName);
            new XDocument(element).Save(serverFile.FullName);
            var registry = ServerFiles.LoadRegistry(serverProject);
            var revision = (int)registry.Root.Attribute("Revision") + 1;
            registry.Root.SetAttributeValue("Revision", revision);
            registry.Root.Add(new XElement("Commit",
                new XAttribute("Revision", revision),
                new XAttribute("Message", commitMessage),
                new XAttribute("Author", Environment.UserName),
                new XAttribute("Date", DateTime.Now.ToString("o", CultureInfo.InvariantCulture)),
                new XAttribute("Session", Get<string>("SessionFile"))));
            ServerFiles.SaveRegistry(serverProject, registry);
            var sessionFile = new FileInfo(Get<string>("SessionFile"));
            var session = XElement.Load(sessionFile.FullName);
            session.SetAttributeValue("Revision", revision);
            session.Save(sessionFile.FullName);
            Close();
            return revision;
        }
    }

    public class LocalSessionComposition : Composition<LocalSession>
    {
        internal LocalSessionComposition()
        {
        }

        /// <summary>Opens a local session file (.als21) with its local project.</summary>
        public LocalSession Open(FileInfo path)
        {
            return OpenSession(path, false);
        }

        /// <summary>Opens a local session file (.als21) showing the current server project (read-only).</summary>
        public LocalSession OpenServerProject(FileInfo path)
        {
            return OpenSession(path, true);
        }

        private LocalSession OpenSession(FileInfo path, bool serverView)
        {
            ModelFile.CheckFile(path, "local session");
            if (!path.Extension.StartsWith(".als", StringComparison.OrdinalIgnoreCase))
            {
                throw new EngineeringException($"The file '{path.FullName}' is not a local session file.");
            }
            if (this.Any(open => string.Equals(open.Get<string>("SessionFile"), path.FullName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new EngineeringException($"The local session '{path.FullName}' is already open.");
            }
            var sessionElement = ModelFile.Load(path, "local session", root => root.Name == "LocalSession");
            var name = Path.GetFileNameWithoutExtension(path.Name);
            if (Find(name) != null)
            {
                throw new EngineeringException($"A local session with the name '{name}' is already open.");
            }
            var serverProject = (string)sessionElement.Attribute("ServerProject");
            var projectFile = new FileInfo(Path.Combine(path.DirectoryName, "Session", name + LocalSession.ProjectExtension));
            var modelFile = serverView ? ServerFiles.ProjectFile(new DirectoryInfo(serverProject)) : projectFile;
            if (modelFile == null || !modelFile.Exists)
            {
                throw new EngineeringException($"The project of the local session '{path.FullName}' does not exist.");
            }
            var session = new LocalSession();
            session.NameValue = name;
            session.Attributes["SessionFile"] = path.FullName;
            session.Attributes["ServerProject"] = serverProject;
            session.Attributes["ServerView"] = serverView;
            var project = session.Project;
            ModelFile.Fill(project, ServerFiles.LoadModel(modelFile));
            project.NameValue = name;
            project.PathValue = projectFile;
            Add(session);
            project.IsModified = false;
            return session;
        }
    }

    /// <summary>A connection to a project server; its server projects live in a folder on this machine.</summary>
    public sealed class ProjectServer : EngineeringObject
    {
        internal ProjectServer()
        {
        }

        public string ServerName => NameValue;

        public string Host => Get<string>("Host");

        public int Port => Get<int>("Port");

        /// <summary>The folder of the server: &lt;temp&gt;/stand-in-project-servers/&lt;host&gt;_&lt;port&gt; (sanitised).</summary>
        internal DirectoryInfo Directory
        {
            get
            {
                var name = string.Concat((Host + "_" + Port).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                return new DirectoryInfo(Path.Combine(Path.GetTempPath(), "stand-in-project-servers", name));
            }
        }

        /// <summary>The server projects at the top of the server (folders holding a project file).</summary>
        public IList<ServerProjectInfo> GetServerProjects()
        {
            return ServerFiles.Projects(Directory);
        }

        /// <summary>The project groups of the server (top folders holding no project file).</summary>
        public IList<ProjectServerGroup> GetProjectServerGroups()
        {
            var directory = Directory;
            if (!directory.Exists)
            {
                return new List<ProjectServerGroup>();
            }
            return directory.EnumerateDirectories()
                .Where(folder => ServerFiles.ProjectFile(folder) == null)
                .OrderBy(folder => folder.Name, StringComparer.OrdinalIgnoreCase)
                .Select(folder => new ProjectServerGroup(folder))
                .ToList();
        }

        /// <summary>
        /// Adds a project to the server: the project folder is copied to &lt;server&gt;/&lt;project name&gt;/ (for a local
        /// session file, its project is written there as &lt;name&gt;.ap21); the server project starts at revision 1.
        /// </summary>
        public void AddProjectToServer(FileInfo project)
        {
            if (project == null || !project.Exists)
            {
                throw new EngineeringException($"The project file '{project?.FullName}' does not exist.");
            }
            var name = Path.GetFileNameWithoutExtension(project.Name);
            var target = new DirectoryInfo(Path.Combine(Directory.FullName, name));
            if (target.Exists)
            {
                throw new EngineeringException($"The server '{ServerName}' already holds a project named '{name}'.");
            }
            if (project.Extension.StartsWith(".als", StringComparison.OrdinalIgnoreCase))
            {
                var model = ServerFiles.LoadModel(new FileInfo(Path.Combine(project.DirectoryName, "Session", name + LocalSession.ProjectExtension)));
                model.SetAttributeValue("Type", typeof(Siemens.Engineering.Project).FullName);
                target.Create();
                new XDocument(model).Save(Path.Combine(target.FullName, name + ProjectBase.FileExtension));
            }
            else
            {
                ModelFolder.Copy(project.Directory, target);
            }
            ServerFiles.SaveRegistry(target, new XDocument(new XElement("ServerProject", new XAttribute("Revision", 1))));
        }

        /// <summary>Removes the server from the portal's list of project servers.</summary>
        public void DeleteConnection()
        {
            (Parent as TiaPortal)?.ProjectServers.RemoveItem(this);
            Parent = null;
        }

        /// <summary>
        /// Creates the local session &lt;sessionDirectory&gt;/&lt;sessionName&gt;/ (session file &lt;sessionName&gt;.als21, the
        /// project of the server project copied to Session/&lt;sessionName&gt;.amc21) and registers it on the server.
        /// A reserved session excludes other sessions of the server project.
        /// </summary>
        public LocalSessionInfo CreateLocalSession(ServerProjectInfo serverProject, string sessionName, DirectoryInfo sessionDirectory, SessionCreationMode mode)
        {
            if (serverProject == null || string.IsNullOrEmpty(sessionName) || sessionDirectory == null)
            {
                throw new EngineeringException("The server project, the session name and the session directory must be given.");
            }
            var projectFile = ServerFiles.ProjectFile(serverProject.Directory)
                ?? throw new EngineeringException($"The server project '{serverProject.ProjectName}' does not exist.");
            var folder = new DirectoryInfo(Path.Combine(sessionDirectory.FullName, sessionName));
            if (folder.Exists)
            {
                throw new EngineeringException($"The local session folder '{folder.FullName}' already exists.");
            }
            var registry = ServerFiles.LoadRegistry(serverProject.Directory);
            var sessions = registry.Root.Elements("Session").ToList();
            if (sessions.Any(session => (string)session.Attribute("Mode") == SessionCreationMode.Reserved.ToString())
                || (mode == SessionCreationMode.Reserved && sessions.Count > 0))
            {
                throw new EngineeringException($"The server project '{serverProject.ProjectName}' is reserved by another local session.");
            }
            var model = ServerFiles.LoadModel(projectFile);
            var sessionProject = new FileInfo(Path.Combine(folder.FullName, "Session", sessionName + LocalSession.ProjectExtension));
            sessionProject.Directory.Create();
            new XDocument(model).Save(sessionProject.FullName);
            new XElement("LocalSession",
                new XAttribute("Server", ServerName ?? string.Empty),
                new XAttribute("Host", Host ?? string.Empty),
                new XAttribute("Port", Port),
                new XAttribute("ServerProject", serverProject.Directory.FullName),
                new XAttribute("ProjectName", serverProject.ProjectName),
                new XAttribute("Mode", mode),
                new XAttribute("Revision", (int)registry.Root.Attribute("Revision")))
                .Save(Path.Combine(folder.FullName, sessionName + LocalSession.SessionExtension));
            registry.Root.Add(new XElement("Session", new XAttribute("Path", folder.FullName), new XAttribute("Mode", mode)));
            ServerFiles.SaveRegistry(serverProject.Directory, registry);
            return new LocalSessionInfo(folder.FullName);
        }

        /// <summary>The local sessions registered on the server for the server project (their session folders).</summary>
        public IList<LocalSessionInfo> GetLocalSessions(ServerProjectInfo serverProject)
        {
            if (serverProject == null)
            {
                throw new EngineeringException("The server project must be given.");
            }
            return ServerFiles.LoadRegistry(serverProject.Directory).Root.Elements("Session")
                .Select(session => new LocalSessionInfo((string)session.Attribute("Path")))
                .ToList();
        }

        public void DeleteLocalSessionFromServer(ServerProjectInfo serverProject, LocalSessionInfo localSession)
        {
            if (serverProject == null || localSession == null)
            {
                throw new EngineeringException("The server project and the local session must be given.");
            }
            var registry = ServerFiles.LoadRegistry(serverProject.Directory);
            var entry = registry.Root.Elements("Session")
                .FirstOrDefault(session => string.Equals((string)session.Attribute("Path"), localSession.ProjectFileInfo.FullName, StringComparison.OrdinalIgnoreCase))
                ?? throw new EngineeringException($"The local session '{localSession.ProjectFileInfo.FullName}' is not registered on the server.");
            entry.Remove();
            ServerFiles.SaveRegistry(serverProject.Directory, registry);
        }
    }

    public class ProjectServerComposition : Composition<ProjectServer>
    {
        internal ProjectServerComposition()
        {
        }

        /// <summary>Adds a server connection; its folder is created on this machine.</summary>
        public ProjectServer Create(string name, Protocol protocol, string host, int port)
        {
            if (string.IsNullOrEmpty(host))
            {
                throw new EngineeringException("The host of the project server must be given.");
            }
            if (port <= 0 || port > 65535)
            {
                throw new EngineeringException($"The port {port} is not valid.");
            }
            var server = CreateItem<ProjectServer>(name);
            server.Attributes["Host"] = host;
            server.Attributes["Port"] = port;
            // The protocol is only stored; nothing in this stub reads it, and no connection over
            // TCP/IP or HTTPS is made. A real project server is a separate server program reached
            // at this host and port, while here the host and port only name a local folder.
            server.Attributes["Protocol"] = protocol;
            server.Directory.Create();
            return server;
        }
    }

    /// <summary>A folder of a project server that holds server projects.</summary>
    public sealed class ProjectServerGroup
    {
        private readonly DirectoryInfo _directory;

        internal ProjectServerGroup(DirectoryInfo directory)
        {
            _directory = directory;
        }

        public string Name => _directory.Name;

        public IList<ServerProjectInfo> GetServerProjects()
        {
            return ServerFiles.Projects(_directory);
        }
    }

    public sealed class ServerProjectInfo
    {
        internal ServerProjectInfo(DirectoryInfo directory)
        {
            Directory = directory;
        }

        public string ProjectName => Directory.Name;

        internal DirectoryInfo Directory { get; }
    }

    public sealed class LocalSessionInfo
    {
        internal LocalSessionInfo(string folder)
        {
            ProjectFileInfo = new FileInfo(folder);
        }

        /// <summary>The folder of the local session (it holds the .als21 file).</summary>
        public FileInfo ProjectFileInfo { get; }
    }

    /// <summary>The files of server projects: the project file, the registry (revision, commits, sessions).</summary>
    internal static class ServerFiles
    {
        private const string RegistryName = "ServerProject.xml";

        internal static FileInfo ProjectFile(DirectoryInfo folder)
        {
            return folder.Exists ? folder.EnumerateFiles("*.ap*").FirstOrDefault() : null;
        }

        internal static IList<ServerProjectInfo> Projects(DirectoryInfo folder)
        {
            if (!folder.Exists)
            {
                return new List<ServerProjectInfo>();
            }
            return folder.EnumerateDirectories()
                .Where(project => ProjectFile(project) != null)
                .OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase)
                .Select(project => new ServerProjectInfo(project))
                .ToList();
        }

        internal static XDocument LoadRegistry(DirectoryInfo project)
        {
            var file = Path.Combine(project.FullName, RegistryName);
            return File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("ServerProject", new XAttribute("Revision", 1)));
        }

        internal static void SaveRegistry(DirectoryInfo project, XDocument registry)
        {
            project.Create();
            registry.Save(Path.Combine(project.FullName, RegistryName));
        }

        internal static XElement LoadModel(FileInfo file)
        {
            return ModelFile.Load(file, "project", root => root.Name == "Object");
        }
    }
}
