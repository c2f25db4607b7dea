using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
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
        private readonly Dictionary<string, string> _projectFiles = new Dictionary<string, string>();
        private bool _ownLog;

        public Host()
        {
            Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "openness-tests-" + Guid.NewGuid().ToString("N"))).FullName;
            // The registry emulation of Mono reads this variable on first use.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            LibraryFilePath = Siemens.Engineering.Installer.Program.Install(Path.Combine(Root, "installation"));
            Adapter = new Adapter();
            Portal = Adapter.OpenPortal(PortalMode.WithoutUserInterface);
            HostInCallerDomain = AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == "Siemens.Engineering");
        }

        public string Root { get; }

        public string LibraryFilePath { get; }

        public Adapter Adapter { get; }

        public IPortal Portal { get; }

        /// <summary>Whether the host's API was loaded into the tests' domain when the portal had been opened (a test may load it later).</summary>
        public bool HostInCallerDomain { get; }

        /// <summary>A new folder of the test run.</summary>
        public string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
        }

        /// <summary>A new project in a folder of its own, created through the portal.</summary>
        public IProject NewProject(string name)
        {
            var folder = NewFolder(name);
            var project = Portal.CreateProject(folder, name, false);
            _projectFiles[name] = Path.Combine(folder, name, name + ".ap21");
            return project;
        }

        /// <summary>
        /// A new project holding the devices of a CAx file (the stand-in's AML), by default a PLC
        /// "PLC_1" (CPU 1513), a Comfort panel "HMI_1" and a Unified panel "HMI_2".
        /// </summary>
        public IProject NewProjectWithDevices(string name, params string[] devices)
        {
            var project = NewProject(name);
            ImportCax(project, devices.Length == 0 ? Devices : string.Concat(devices));
            return project;
        }

        /// <summary>Imports a CAx file of these elements (see Device and Item) into the project.</summary>
        public void ImportCax(IProject project, string elements)
        {
            var folder = NewFolder("cax");
            var aml = Write(folder, "devices.aml", "<CAEXFile><InstanceHierarchy Name=\"Devices\">" + elements + "</InstanceHierarchy></CAEXFile>");
            Assert.True(project.ImportCaxData(aml, Path.Combine(folder, "import.log")));
        }

        /// <summary>A CAx device of one device item of the same name.</summary>
        public static string Device(string name, string orderNumber)
        {
            return $"<InternalElement Name=\"{name}\" Kind=\"Device\">{Item(name, orderNumber)}</InternalElement>";
        }

        /// <summary>A CAx device item of the order number, holding the inner elements.</summary>
        public static string Item(string name, string orderNumber, string inner = "")
        {
            return $"<InternalElement Name=\"{name}\" Kind=\"DeviceItem\">" +
                   $"<Attribute Name=\"TypeIdentifier\"><Value>OrderNumber:{orderNumber}</Value></Attribute>{inner}</InternalElement>";
        }

        /// <summary>The file of the project that NewProject made last under the project's name.</summary>
        public string FileOf(IProject project)
        {
            return _projectFiles[(string)project.GetProperty("Name")];
        }

        /// <summary>Saves and closes the project, edits its file (the stand-in's XML model) and opens it again.</summary>
        public IProject Reopen(IProject project, Action<XDocument> edit)
        {
            var file = FileOf(project);
            project.Save();
            project.Close();
            var model = XDocument.Load(file);
            edit(model);
            model.Save(file);
            return Portal.OpenProject(file);
        }

        /// <summary>Writes a small input file, making its folders; returns its path.</summary>
        public static string Write(string folder, string relativePath, string text)
        {
            var path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Sends the log of the fixture's portal to a new file (until Clean); returns its path.</summary>
        public string UseLog(string name)
        {
            var log = Path.Combine(NewFolder(name), "run.log");
            Adapter.SetLogPath(log);
            _ownLog = true;
            return log;
        }

        /// <summary>The lines of a log file that the library still holds open.</summary>
        public static string[] ReadLog(string log)
        {
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// What a test leaves in the fixture's portal, undone for the next: the open project closed
        /// (unsaved changes dropped), the log back at its usual file.
        /// </summary>
        public void Clean()
        {
            Portal.GetProject()?.Close();
            if (_ownLog)
            {
                Adapter.SetLogPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "TiaScriptingPython.log"));
                _ownLog = false;
            }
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
            Device("PLC_1", "6ES7 513-1AL02-0AB0/V2.5") + Device("HMI_1", "6AV2 124-0GC01-0AX0/V17.0.0.0") + Device("HMI_2", "6AV2 128-3GB06-0AX1/V19.0.0.0");
    }

    [CollectionDefinition(nameof(Host))]
    public sealed class HostCollection : ICollectionFixture<Host>
    {
    }
}
