// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the portal, its processes (the portals alive in this process), exclusive access and transactions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.FingerprintData;
using Siemens.Engineering.HW.HardwareCatalog;
using Siemens.Engineering.Library;
using Siemens.Engineering.Multiuser;

namespace Siemens.Engineering
{
    public enum TiaPortalMode
    {
        WithoutUserInterface,
        WithUserInterface
    }

    /// <summary>
    /// A portal. Each new portal is a "process" of this program, listed by GetProcesses until it ends.
    /// Disposing a portal started here (new TiaPortal) that nobody attached to ends it (its projects are
    /// closed); once it was attached (TiaPortalProcess.Attach), Dispose only detaches and the process keeps
    /// running, as the callers' Detach expects. TiaPortalProcess.Dispose always ends the process.
    /// </summary>
    public sealed class TiaPortal : EngineeringObject, IDisposable
    {
        private static readonly List<TiaPortal> Portals = new List<TiaPortal>();
        private static int _nextId = 1000;

        internal TiaPortal()
        {
        }

        public TiaPortal(TiaPortalMode mode)
        {
            Attributes["Mode"] = mode;
            lock (Portals)
            {
                Attributes["Id"] = _nextId++;
                Portals.Add(this);
            }
        }

        public event EventHandler<AuthenticationEventArgs> Authentication;

        public ProjectComposition Projects => Composition<ProjectComposition>("Projects");

        public LocalSessionComposition LocalSessions => Composition<LocalSessionComposition>("LocalSessions");

        public ProjectServerComposition ProjectServers => Composition<ProjectServerComposition>("ProjectServers");

        public GlobalLibraryComposition GlobalLibraries => Composition<GlobalLibraryComposition>("GlobalLibraries");

        public HardwareCatalogAccess HardwareCatalog => Child<HardwareCatalogAccess>("HardwareCatalog");

        internal TiaPortalMode Mode => Get<TiaPortalMode>("Mode");

        internal int Id => Get<int>("Id");

        internal bool IsRunning
        {
            get
            {
                lock (Portals)
                {
                    return Portals.Contains(this);
                }
            }
        }

        /// <summary>The primary project: the first open project, else the project of the first local session.</summary>
        internal ProjectBase PrimaryProject =>
            (ProjectBase)Projects.FirstOrDefault() ?? LocalSessions.Select(session => (ProjectBase)session.Project).FirstOrDefault();

        public static IList<TiaPortalProcess> GetProcesses()
        {
            lock (Portals)
            {
                return Portals.Select(portal => new TiaPortalProcess(portal)).ToList();
            }
        }

        public TiaPortalProcess GetCurrentProcess()
        {
            return new TiaPortalProcess(this);
        }

        public ExclusiveAccess ExclusiveAccess(string text)
        {
            return new ExclusiveAccess(this, text);
        }

        /// <summary>True once the portal was attached to; then Dispose only detaches.</summary>
        internal bool Attached { get; set; }

        public void Dispose()
        {
            if (!Attached)
            {
                Exit();
            }
        }

        /// <summary>Ends the portal's process: closes its projects and removes it from the processes.</summary>
        internal void Exit()
        {
            foreach (var project in Projects)
            {
                project.Close();
            }
            lock (Portals)
            {
                Portals.Remove(this);
            }
        }

        /// <summary>Raises the Authentication event with the credentials to fill in.</summary>
        internal void Authenticate(UmacCredentials credentials)
        {
            Authentication?.Invoke(this, new AuthenticationEventArgs(credentials));
        }

        /// <summary>
        /// Shows the object in an editor of the portal's user interface: the object records the editor
        /// (attribute "ShownInEditor"); a portal without user interface refuses.
        /// </summary>
        internal static void ShowInEditor(EngineeringObject item, string editor)
        {
            var portal = item.Ancestor<TiaPortal>() ?? throw new EngineeringException("The object is not part of a project open in a portal.");
            if (portal.Mode != TiaPortalMode.WithUserInterface)
            {
                throw new EngineeringException("Editors cannot be shown: the portal runs without user interface.");
            }
            item.Set("ShownInEditor", editor);
        }

        internal override object CreateService(Type serviceType)
        {
            if (serviceType == typeof(FingerprintDataProvider))
            {
                return new FingerprintDataProvider(this);
            }
            return null;
        }
    }

    public sealed class TiaPortalProcess : IDisposable
    {
        private readonly TiaPortal _portal;

        internal TiaPortalProcess(TiaPortal portal)
        {
            _portal = portal;
            Mode = portal.Mode;
            Id = portal.Id;
            ProjectPath = portal.PrimaryProject?.Path;
        }

        public TiaPortalMode Mode { get; }

        public FileInfo ProjectPath { get; }

        public int Id { get; }

        public TiaPortal Attach()
        {
            if (!_portal.IsRunning)
            {
                throw new EngineeringException($"The portal process {Id} has ended.");
            }
            _portal.Attached = true;
            return _portal;
        }

        /// <summary>Ends the process (the portal and its projects are closed).</summary>
        public void Dispose()
        {
            _portal.Exit();
        }
    }

    public class ExclusiveAccess : IDisposable
    {
        private readonly TiaPortal _portal;
        private readonly List<Transaction> _transactions = new List<Transaction>();

        internal ExclusiveAccess(TiaPortal portal, string text)
        {
            _portal = portal;
            Text = text;
        }

        public string Text { get; set; }

        /// <summary>Starts an undo step on the project; without CommitOnDispose, disposing it restores the project.</summary>
        public Transaction Transaction(ProjectBase project, string undoDescription)
        {
            if (project == null || project.Ancestor<TiaPortal>() != _portal)
            {
                throw new EngineeringException("The project is not open in this portal.");
            }
            if (project.InTransaction)
            {
                throw new EngineeringException($"The project '{project.NameValue}' is already in a transaction.");
            }
            var transaction = new Transaction(project, undoDescription);
            _transactions.Add(transaction);
            return transaction;
        }

        public void Dispose()
        {
            foreach (var transaction in _transactions)
            {
                transaction.Dispose();
            }
            _transactions.Clear();
        }
    }

    public class Transaction : IDisposable
    {
        private readonly ProjectBase _project;
        private readonly XElement _snapshot;
        private readonly bool _wasModified;
        private bool _commit;
        private bool _disposed;

        internal Transaction(ProjectBase project, string undoDescription)
        {
            _project = project;
            UndoDescription = undoDescription;
            _snapshot = ModelFile.Write(project);
            _wasModified = project.IsModified;
            project.InTransaction = true;
        }

        internal string UndoDescription { get; }

        public void CommitOnDispose()
        {
            _commit = true;
        }

        /// <summary>Ends the undo step; a step not committed puts the project back as it was at its start.</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _project.InTransaction = false;
            if (!_commit)
            {
                _project.Attributes.Clear();
                _project.Children.Clear();
                _project.Compositions.Clear();
                ModelFile.Fill(_project, _snapshot);
                _project.IsModified = _wasModified;
            }
        }
    }
}
