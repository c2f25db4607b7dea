using System;
using System.IO;
using System.Linq;
using Siemens.TiaPortal.OpennessAdapter.Implementations;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Xunit;

namespace Openness.Tests
{
    [Collection(nameof(Host))]
    public class AdapterTests
    {
        private readonly Host _host;

        public AdapterTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void ListsTheInstallationAndOpensItsPortalWithTheHostLoadedInItsOwnDomain()
        {
            var portalInfo = Assert.Single(_host.Adapter.AvailablePortals);
            Assert.Equal("tiap21", portalInfo.SoftwareName, ignoreCase: true);
            Assert.Equal(ApiLevel.V21, portalInfo.UsedApiLevel);
            Assert.Equal(new Version(21, 0), portalInfo.PublicApiVersion);
            Assert.Equal(_host.LibraryFilePath, portalInfo.LibraryFilePath);
            Assert.True(_host.Portal.GetProcessId() > 0);
            // The host's API lives only in the portal's domain, loaded from the installation.
            Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), assembly => assembly.GetName().Name == "Siemens.Engineering");
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Siemens.Engineering.dll")));
        }

        [Fact]
        public void LeavesOutAnInstallationWhoseLibraryIsMissing()
        {
            Host.WriteRegistry(@"SOFTWARE\Siemens\Automation\_InstalledSW\TIAP20\EditionMain", "Path", _host.Root);
            Host.WriteRegistry(@"SOFTWARE\Siemens\Automation\_InstalledSW\TIAP20\EditionMain", "TechnVersion", "V20.0");
            Host.WriteRegistry(@"SOFTWARE\Siemens\Automation\Openness\20.0\PublicAPI\20.0", "Siemens.Engineering", Path.Combine(_host.Root, "missing", "Siemens.Engineering.dll"));

            using (var adapter = new Adapter())
            {
                Assert.Equal(new[] { "tiap21" }, adapter.AvailablePortals.Select(info => info.SoftwareName.ToLowerInvariant()));
            }
        }

        [Fact]
        public void OpenAttachProjectPicksThePortalByTheDigitsOfTheExtension()
        {
            var folder = _host.NewFolder("attach");
            var created = _host.Portal.CreateProject(folder, "Attach", false);
            created.Save();
            var file = Path.Combine(folder, "Attach", "Attach.ap21");

            var project = _host.Adapter.OpenAttachProject(file);
            Assert.Equal("Attach", project.GetProperty("Name"));

            var noDigits = Path.Combine(folder, "Attach.ap");
            File.WriteAllText(noDigits, string.Empty);
            var noPortal = Path.Combine(folder, "Attach.ap18");
            File.WriteAllText(noPortal, string.Empty);
            var wrongExtension = Path.Combine(folder, "Attach.txt");
            File.WriteAllText(wrongExtension, string.Empty);
            Assert.Contains("Invalid or no version number", Assert.Throws<OpennessAccessException>(() => _host.Adapter.OpenAttachProject(noDigits)).Message);
            Assert.Contains("No matching TIA Portal version", Assert.Throws<OpennessAccessException>(() => _host.Adapter.OpenAttachProject(noPortal)).Message);
            Assert.Throws<NotSupportedException>(() => _host.Adapter.OpenAttachProject(wrongExtension));
            Assert.Throws<FileNotFoundException>(() => _host.Adapter.OpenAttachProject(Path.Combine(folder, "missing.ap21")));
        }
    }
}
