/*
 * Tests project servers and the local sessions made from their projects through the shared Host
 * fixture. NewServer registers a server on a random loopback port under a random name.
 * ServerFolder works out the temp folder that holds that server's projects, and every test deletes
 * that folder in its finally block. SavedProject creates, saves and closes a plain project so its
 * file can be added to a server.
 */
using System;
using System.IO;
using System.Linq;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Xunit;

namespace Openness.Tests
{
    /// <summary>
    /// The shared collection gives these tests the same Host instance as the PLC software tests and
    /// keeps them from running in parallel with them.
    /// </summary>
    [Collection(nameof(Host))]
    public class ServerTests : IDisposable
    {
        private readonly Host _host;

        public ServerTests(Host host)
        {
            _host = host;
        }

        public void Dispose() => _host.Clean();

        /// <summary>A new server on a loopback port of its own.</summary>
        private IProjectServer NewServer(out string name, string scheme = "http")
        {
            // Random.Next excludes its upper bound, so the port lies in 20000..59999. The name is
            // "Srv" plus the first 8 hex digits of a new GUID.
            var port = new Random().Next(20000, 60000);
            name = "Srv" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return _host.Portal.AddProjectServer($"{scheme}://127.0.0.1:{port}", name);
        }

        /// <summary>The folder the stand-in keeps the server's projects in.</summary>
        private static string ServerFolder(IProjectServer server)
        {
            return Path.Combine(Path.GetTempPath(), "stand-in-project-servers", server.GetHost() + "_" + server.GetPort());
        }

        /// <summary>A saved and closed plain project; returns its project file.</summary>
        private string SavedProject(string name)
        {
            var folder = _host.NewFolder(name);
            var project = _host.Portal.CreateProject(folder, name, false);
            project.Save();
            project.Close();
            // CreateProject places the project in a subfolder named after it, so the file is
            // folder/name/name.ap21.
            return Path.Combine(folder, name, name + ".ap21");
        }

        [Fact]
        public void AddsAServerListsItAndItsProjects()
        {
            var server = NewServer(out var name);
            try
            {
                Assert.Equal("127.0.0.1", server.GetHost());
                Assert.Equal(name, server.GetServerName());
                // GetProjectServers matches either the server name or the host. An unknown name
                // yields an empty list.
                Assert.Equal(name, Assert.Single(_host.Portal.GetProjectServers(name)).GetServerName());
                Assert.Contains(_host.Portal.GetProjectServers("127.0.0.1"), found => found.GetPort() == server.GetPort());
                Assert.Empty(_host.Portal.GetProjectServers("Srv-none"));
                // An http URL reports protocol TCPIP, and an https one reports HTTPS.
                Assert.Equal("TCPIP", server.GetProperty("Protocol"));

                server.AddProject(SavedProject("Line"));
                server.AddProject(SavedProject("Press"));
                // A group of the server: a folder holding server projects.
                Directory.CreateDirectory(Path.Combine(ServerFolder(server), "Area"));
                // Moving Press into the Area folder gives it the path Area/Press. Filtering with
                // "area" still finds it, so the group filter ignores case.
                Directory.Move(Path.Combine(ServerFolder(server), "Press"), Path.Combine(ServerFolder(server), "Area", "Press"));
                Assert.Equal(new[] { "Line", "Area/Press" }, server.GetServerProjectPaths());
                Assert.Equal(new[] { "Area/Press" }, server.GetServerProjectPaths("area"));
                Assert.Empty(server.GetServerProjectPaths("Hall"));

                var folder = _host.NewFolder("bad");
                var archive = Host.Write(folder, "Line.zap21", "");
                var longName = Host.Write(folder, new string('n', 95) + ".ap21", "");
                var longPath = Host.Write(folder, Path.Combine(new string('d', 150), "Deep.ap21"), "");
                Assert.Throws<ArgumentNullException>(() => server.AddProject(" "));
                Assert.Throws<FileNotFoundException>(() => server.AddProject(Path.Combine(folder, "missing.ap21")));
                // An archive file (.zap21) is refused as not supported. A 95-character file name
                // and a path with a 150-character folder are refused as out of range.
                Assert.Throws<NotSupportedException>(() => server.AddProject(archive));
                Assert.Throws<ArgumentOutOfRangeException>(() => server.AddProject(longName));
                Assert.Throws<ArgumentOutOfRangeException>(() => server.AddProject(longPath));
                Assert.Throws<OpennessAccessException>(() => _host.Portal.AddProjectServer("no url", "Broken"));
                var secure = NewServer(out _, "https");
                Assert.Equal("HTTPS", secure.GetProperty("Protocol"));
                // The secure server's folder is removed here, because the finally block only
                // removes the first server's folder.
                Directory.Delete(ServerFolder(secure), true);
            }
            finally
            {
                Directory.Delete(ServerFolder(server), true);
            }
        }

        [Fact]
        public void CreatesOpensCommitsAndDeletesALocalSession()
        {
            var server = NewServer(out _);
            try
            {
                server.AddProject(SavedProject("Cell"));
                server.AddProject(SavedProject("Line"));
                var sessions = _host.NewFolder("sessions");
                var sessionFile = server.CreateLocalSession("Cell", sessions, "Work");
                // The session is created as a folder named after the session, holding
                // <session>.als21.
                Assert.Equal(Path.Combine(sessions, "Work", "Work.als21"), sessionFile);
                // A second session beside it, whose local copy holds a device not committed to the server.
                var bobFile = server.CreateLocalSession("Line", sessions, "Bob");
                var own = Host.Write(sessions, "notes.txt", "mine");
                var bob = _host.Portal.OpenProject(bobFile);
                // PLC_9 is saved into Bob's local copy but never committed, so only the local
                // session holds it.
                _host.ImportCax(bob, Host.Device("PLC_9", "6ES7 513-1AL02-0AB0/V2.5"));
                bob.Save();
                bob.Close();

                var project = _host.Portal.OpenProject(sessionFile);
                Assert.True(project.IsLocalSession());
                Assert.True(_host.Portal.GetProject().IsLocalSession());
                // A local session is neither saved under another name nor archived.
                Assert.Throws<NotSupportedException>(() => project.SaveAs(sessions, "Copy"));
                Assert.Throws<NotSupportedException>(() => project.Archive(sessions, "Copy", false));
                Assert.False(File.Exists(Path.Combine(sessions, "Copy.zap21")));
                // A pre-existing older archive file must survive the refused archive call even
                // when overwrite is requested.
                var older = Host.Write(sessions, "Copy.zamc21", "an older archive");
                Assert.Throws<NotSupportedException>(() => project.Archive(sessions, "Copy", true));
                Assert.True(File.Exists(older));
                Assert.Throws<ArgumentNullException>(() => project.CommitAndClose(" "));
                // CommitAndClose returns 2 for this session. For a plain project it returns -1.
                Assert.Equal(2, project.CommitAndClose("first change"));
                // The second argument true opens the server view. Bob's server view has no PLCs
                // because PLC_9 was never committed.
                var serverView = _host.Portal.OpenProject(sessionFile, true);
                Assert.True(serverView.IsLocalSession());
                // With another session open, the server view is still what opens.
                Assert.Empty(_host.Portal.OpenProject(bobFile, true).GetPlcs());

                // The open session is closed before its folder is deleted.
                _host.Portal.OpenProject(sessionFile);
                // Deleting the open session closes it first, so no project stays open. It removes
                // only the Work folder, leaving notes.txt and Bob's session intact.
                server.DeleteLocalSession(sessionFile, "Cell");
                Assert.Null(_host.Portal.GetProject());
                Assert.False(Directory.Exists(Path.Combine(sessions, "Work")));
                Assert.True(File.Exists(own));
                Assert.Equal("PLC_9", Assert.Single(_host.Portal.OpenProject(bobFile).GetPlcs()).GetName());
                _host.Portal.GetProject().Close();
                // The session is gone from the server: a reserved one can be made again.
                Assert.NotNull(server.CreateLocalSession("Cell", _host.NewFolder("again"), "Work"));

                var plain = _host.Portal.OpenProject(SavedProject("Plain"));
                Assert.False(plain.IsLocalSession());
                Assert.Equal(-1, plain.CommitAndClose("nothing to commit"));
            }
            finally
            {
                Directory.Delete(ServerFolder(server), true);
            }
        }

        [Fact]
        public void RefusesBadSessionArguments()
        {
            var server = NewServer(out _);
            try
            {
                server.AddProject(SavedProject("Mill"));
                var sessions = _host.NewFolder("sessions");
                Directory.CreateDirectory(Path.Combine(sessions, "Taken"));
                var text = Host.Write(sessions, "notes.txt", "");
                // A blank session name throws ArgumentNullException. A project path with two group
                // levels throws ArgumentException. An unknown project or group throws
                // InvalidOperationException, as does an existing folder of the session's name.
                Assert.Throws<ArgumentNullException>(() => server.CreateLocalSession("Mill", sessions, " "));
                Assert.Throws<ArgumentException>(() => server.CreateLocalSession("A/B/Mill", sessions, "S"));
                Assert.Throws<InvalidOperationException>(() => server.CreateLocalSession("Saw", sessions, "S"));
                Assert.Throws<InvalidOperationException>(() => server.CreateLocalSession("Area/Mill", sessions, "S"));
                Assert.Throws<InvalidOperationException>(() => server.CreateLocalSession("Mill", sessions, "Taken"));
                // A missing session file throws FileNotFoundException, and a file that is not a
                // session throws NotSupportedException. An empty project name is checked as an
                // ArgumentNullException.
                Assert.Throws<FileNotFoundException>(() => server.DeleteLocalSession(Path.Combine(sessions, "S.als21"), "Mill"));
                Assert.Throws<NotSupportedException>(() => server.DeleteLocalSession(text, "Mill"));
                Assert.Throws<ArgumentNullException>(() => server.DeleteLocalSession(text, ""));
            }
            finally
            {
                Directory.Delete(ServerFolder(server), true);
            }
        }
    }
}
