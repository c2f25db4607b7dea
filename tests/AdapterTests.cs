/*
 * Checks what the adapter finds through the shared Host fixture and what it opens: the one
 * installed portal with its version data, and the portal a project file's extension leads to.
 * Dispose calls Clean after each test, so the next test starts with no project open.
 */
using System;
using System.IO;
using Siemens.TiaPortal.OpennessAdapter.Implementations;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Xunit;

namespace Openness.Tests
{
    /// <summary>
    /// Joins the collection that shares one Host instance. Parallel runs are off for the assembly,
    /// so tests take turns on the same portal.
    /// </summary>
    [Collection(nameof(Host))]
    public class AdapterTests : IDisposable
    {
        private readonly Host _host;

        public AdapterTests(Host host)
        {
            _host = host;
        }

        public void Dispose() => _host.Clean();

        [Fact]
        public void ListsTheInstallationAndOpensItsPortalWithTheHostLoadedInItsOwnDomain()
        {
            // Fails unless exactly one portal is listed, which is the one the fixture installed.
            var portalInfo = Assert.Single(_host.Adapter.AvailablePortals);
            Assert.Equal("tiap21", portalInfo.SoftwareName, ignoreCase: true);
            Assert.Equal(ApiLevel.V21, portalInfo.UsedApiLevel);
            Assert.Equal(new Version(21, 0), portalInfo.PublicApiVersion);
            Assert.Equal(_host.LibraryFilePath, portalInfo.LibraryFilePath);
            Assert.True(_host.Portal.GetProcessId() > 0);
            // The host's API lives only in the portal's domain, loaded from the installation.
            Assert.False(_host.HostInCallerDomain);
            // The library file must not have been copied into the tests' output folder either.
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Siemens.Engineering.dll")));
        }

        [Fact]
        public void OpenAttachProjectPicksThePortalByTheDigitsOfTheExtension()
        {
            var folder = _host.NewFolder("attach");
            _host.Portal.CreateProject(folder, "Attach", false).Save();

            // The digits after .ap (21 here) choose the portal. CreateProject put the file at
            // folder/Attach/Attach.ap21.
            var project = _host.Adapter.OpenAttachProject(Path.Combine(folder, "Attach", "Attach.ap21"));
            Assert.Equal("Attach", project.GetProperty("Name"));

            // These files exist, unlike missing.ap21, so each exception below comes from the name
            // alone: .ap without digits, .ap18 with no such portal installed, and an extension
            // that is not a project's.
            var noDigits = Host.Write(folder, "Attach.ap", "");
            var noPortal = Host.Write(folder, "Attach.ap18", "");
            var wrongExtension = Host.Write(folder, "Attach.txt", "");
            Assert.Contains("Invalid or no version number", Assert.Throws<OpennessAccessException>(() => _host.Adapter.OpenAttachProject(noDigits)).Message);
            Assert.Contains("No matching TIA Portal version", Assert.Throws<OpennessAccessException>(() => _host.Adapter.OpenAttachProject(noPortal)).Message);
            Assert.Throws<NotSupportedException>(() => _host.Adapter.OpenAttachProject(wrongExtension));
            Assert.Throws<FileNotFoundException>(() => _host.Adapter.OpenAttachProject(Path.Combine(folder, "missing.ap21")));
        }
    }
}
