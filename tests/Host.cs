using System;
using System.IO;
using Microsoft.Win32;
using Siemens.TiaPortal.OpennessAdapter.Implementations;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Openness.Tests
{
    /// <summary>
    /// The stand-in host installed into a registry and a folder of the test run's own, one Adapter
    /// and one portal opened through it, as a caller of the library would start.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public Host()
        {
            Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "openness-tests-" + Guid.NewGuid().ToString("N"))).FullName;
            // The registry emulation of Mono reads this variable on first use.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            LibraryFilePath = Siemens.Engineering.Installer.Program.Install(Path.Combine(Root, "installation"));
            Adapter = new Adapter();
            Portal = Adapter.OpenPortal(PortalMode.WithoutUserInterface);
        }

        public string Root { get; }

        public string LibraryFilePath { get; }

        public Adapter Adapter { get; }

        public IPortal Portal { get; }

        /// <summary>A new folder of the test run.</summary>
        public string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
        }

        /// <summary>A new project in a folder of its own, created through the portal.</summary>
        public IProject NewProject(string name)
        {
            return Portal.CreateProject(NewFolder(name), name, false);
        }

        /// <summary>
        /// A new project holding the devices of a CAx file (the stand-in's AML): a PLC "PLC_1", a
        /// Comfort panel "HMI_1" and a Unified panel "HMI_2".
        /// </summary>
        public IProject NewProjectWithDevices(string name)
        {
            var project = NewProject(name);
            var folder = NewFolder(name + "-cax");
            var aml = Path.Combine(folder, "devices.aml");
            File.WriteAllText(aml, Devices);
            Assert.True(project.ImportCaxData(aml, Path.Combine(folder, "import.log")));
            return project;
        }

        /// <summary>Writes a registry value of the test run's registry.</summary>
        public static void WriteRegistry(string key, string name, string value)
        {
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var subKey = machine.CreateSubKey(key))
            {
                subKey.SetValue(name, value);
            }
        }

        public void Dispose()
        {
            Portal.Dispose();
            Adapter.Dispose();
        }

        private static readonly string Devices =
            "<CAEXFile><InstanceHierarchy Name=\"Devices\">" +
            Device("PLC_1", "6ES7 513-1AL02-0AB0/V2.5", "PLC_1") +
            Device("HMI_1", "6AV2 124-0GC01-0AX0/V17.0.0.0", "HMI_1") +
            Device("HMI_2", "6AV2 128-3GB06-0AX1/V19.0.0.0", "HMI_2") +
            "</InstanceHierarchy></CAEXFile>";

        private static string Device(string name, string typeIdentifier, string itemName)
        {
            return $"<InternalElement Name=\"{name}\" Kind=\"Device\">" +
                   $"<InternalElement Name=\"{itemName}\" Kind=\"DeviceItem\">" +
                   $"<Attribute Name=\"TypeIdentifier\"><Value>OrderNumber:{typeIdentifier}</Value></Attribute>" +
                   "</InternalElement></InternalElement>";
        }
    }

    [CollectionDefinition(nameof(Host))]
    public sealed class HostCollection : ICollectionFixture<Host>
    {
    }
}
