/*
 * Tests of a project's test suite content (application tests, system tests and style guide rule
 * sets) and of opening editors. Each test writes suite XML files with WriteSuiteFile and imports
 * the folder through the V21 Project class. It then checks names through the contract interfaces
 * and reads exported files back with Attribute. Dispose cleans the shared Host fixture after every
 * test.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Xunit;
using ProgramBlock = Siemens.TiaPortal.OpennessApi21_1.Implementations.ProgramBlock;
using Project = Siemens.TiaPortal.OpennessApi21_1.Implementations.Project;

namespace Openness.Tests
{
    [Collection(nameof(Host))]
    public class TestSuiteTests : IDisposable
    {
        private readonly Host _host;

        public TestSuiteTests(Host host)
        {
            _host = host;
        }

        /// <summary>
        /// xUnit disposes the class after each test, so Clean runs between the tests of this class.
        /// </summary>
        public void Dispose() => _host.Clean();

        /// <summary>A file of the stand-in's test suite form holding objects of the host type with these names.</summary>
        private static void WriteSuiteFile(string path, string hostType, params string[] names)
        {
            // Builds one TestSuiteFile root holding an Object per name, each with a single Name
            // attribute of type System.String.
            new XElement("TestSuiteFile", names.Select(name =>
                new XElement("Object", new XAttribute("Type", hostType),
                    new XElement("Attribute", new XAttribute("Name", "Name"), new XAttribute("Type", "System.String"), name))))
                .Save(path);
        }

        private static string Attribute(string file, string name)
        {
            // Looks only at the first Object in the file. Single throws if the named attribute is
            // absent or repeated.
            return XElement.Load(file).Element("Object").Elements("Attribute").Single(a => (string)a.Attribute("Name") == name).Value;
        }

        [Fact]
        public void ImportsListsScopesAndExportsApplicationAndSystemTests()
        {
            var project = _host.NewProjectWithDevices("Tests");
            var import = _host.NewFolder("tests-in");
            // The extension decides the kind: .TAT and .TTST hold application tests, .TST a system
            // test. lower.tat is not imported, so the match is case-sensitive.
            WriteSuiteFile(Path.Combine(import, "Motor.TAT"), "Siemens.Engineering.TestSuite.ApplicationTest.TestCase", "MotorStarts");
            WriteSuiteFile(Path.Combine(import, "Line.TTST"), "Siemens.Engineering.TestSuite.ApplicationTest.TestCase", "LineRuns", "LineStops");
            WriteSuiteFile(Path.Combine(import, "lower.tat"), "Siemens.Engineering.TestSuite.ApplicationTest.TestCase", "Ignored");
            WriteSuiteFile(Path.Combine(import, "Opc.TST"), "Siemens.Engineering.TestSuite.SystemTest.SystemTestCase", "OpcRead");
            var importer = (Project)project;
            importer.ImportApplicationTests(import, GeneralImportOptions.Override, TestSuiteTestCaseImportOptions.All);
            // Reads the same folder again, but only OpcRead becomes a system test, so each import
            // picks only its own file kinds.
            importer.ImportSystemTests(import, GeneralImportOptions.Override, TestSuiteTestCaseImportOptions.All);
            Assert.Throws<DirectoryNotFoundException>(() => importer.ImportSystemTests(Path.Combine(import, "missing"), GeneralImportOptions.Override, TestSuiteTestCaseImportOptions.All));

            var tests = project.GetApplicationTests();
            Assert.Equal(new[] { "LineRuns", "LineStops", "MotorStarts" }, tests.Select(t => t.GetName()).OrderBy(n => n));
            var motor = tests.Single(t => t.GetName() == "MotorStarts");
            // A scope naming an unknown PLC fails, with that name in the message.
            Assert.Contains("PLC_9 could not be found", Assert.Throws<OpennessAccessException>(() => motor.SetScope("PLC_9", null, TestSuiteTestExecutionMode.Simulation)).Message);
            motor.SetScope("PLC_1", "Sim1", TestSuiteTestExecutionMode.OnPlc);
            // The sub folder does not exist yet, and the successful export below shows Export
            // creates it.
            var export = Path.Combine(_host.NewFolder("tests-out"), "sub");
            Assert.True(motor.Export(export));
            // The exported file is named after the test plus its kind's extension.
            var file = Path.Combine(export, "MotorStarts.TAT");
            Assert.Equal("PLC_1", Attribute(file, "PlcName"));
            Assert.Equal("Sim1", Attribute(file, "InstanceName"));
            Assert.Equal("OnPlc", Attribute(file, "ExecutionMode"));

            var opc = Assert.Single(project.GetSystemTests());
            Assert.Equal("OpcRead", opc.GetName());
            var folder = _host.NewFolder("opc-interface");
            // A system test scope holds a server address, an interface kind and a folder, each
            // written back as an attribute.
            opc.SetScope("opc.tcp://127.0.0.1:4840", OpcuaServerInterfaces.OpcuaServerSource, folder);
            Assert.True(opc.Export(export));
            file = Path.Combine(export, "OpcRead.TST");
            Assert.Equal("opc.tcp://127.0.0.1:4840", Attribute(file, "OpcuaServerAddress"));
            Assert.Equal("OpcuaServerSource", Attribute(file, "ServerInterface"));
            Assert.Equal(folder, Attribute(file, "ServerInterfaceFolder"));
        }

        [Fact]
        public void ImportsListsAndExportsRuleSets()
        {
            var project = _host.NewProject("Rules");
            var import = _host.NewFolder("rules-in");
            WriteSuiteFile(Path.Combine(import, "Naming.xml"), "Siemens.Engineering.TestSuite.StyleGuide.RuleSet", "Naming");
            // Other.XML is not imported: only the lowercase .xml extension matches.
            WriteSuiteFile(Path.Combine(import, "Other.XML"), "Siemens.Engineering.TestSuite.StyleGuide.RuleSet", "Ignored");
            ((Project)project).ImportRuleSets(import, GeneralImportOptions.Override, TestSuiteRuleSetImportOptions.WholeThingAsProvided);
            Assert.Throws<DirectoryNotFoundException>(() => ((Project)project).ImportRuleSets(Path.Combine(import, "missing"), GeneralImportOptions.Override, TestSuiteRuleSetImportOptions.WholeThingAsProvided));

            var ruleSet = Assert.Single(project.GetRuleSets());
            Assert.Equal("Naming", ruleSet.GetName());
            var export = _host.NewFolder("rules-out");
            Assert.True(ruleSet.Export(export));
            Assert.Equal("Naming", Attribute(Path.Combine(export, "Naming.xml"), "Name"));
        }

        [Fact]
        public void OpensEditorsOnlyInAPortalWithUserInterface()
        {
            // The fixture's portal has no user interface: the project's editors are skipped, the
            // host refuses a device editor.
            var project = _host.NewProjectWithDevices("Editors");
            project.OpenTopologyEditor();
            project.OpenNetworkEditor();
            // No editor was opened, so the project has no ShownInEditor property at all.
            Assert.DoesNotContain("ShownInEditor", project.GetProperties());
            Assert.Throws<OpennessAccessException>(() => Assert.Single(project.GetPlcs()).OpenDeviceEditor());
            project.Save();
            // The file path is taken before Close, while the project is still open.
            var path = _host.FileOf(project);
            project.Close();

            // A second portal, this one with a user interface, from the fixture's adapter. The
            // finally block disposes it even when an assertion fails.
            var portal = _host.Adapter.OpenPortal(PortalMode.WithUserInterface);
            try
            {
                var opened = portal.OpenProject(path);
                opened.OpenTopologyEditor();
                // Each editor opened overwrites ShownInEditor, so the network editor replaces
                // Topology.
                Assert.Equal("Topology", opened.GetProperty("ShownInEditor"));
                opened.OpenNetworkEditor();
                Assert.Equal("Network", opened.GetProperty("ShownInEditor"));

                Assert.Single(opened.GetPlcs()).OpenDeviceEditor();
                var devices = ((Project)opened).GetDevices();
                Assert.Equal("Device", devices.Single(d => d.GetName() == "PLC_1").GetProperty("ShownInEditor"));
                opened.GetHmis().Single(h => h.GetName() == "HMI_1").OpenDeviceEditor();
                Assert.Equal("Device", devices.Single(d => d.GetName() == "HMI_1").GetProperty("ShownInEditor"));
                // HMI_2's property still reads Topology after its device editor call, unlike PLC_1
                // and HMI_1, which read Device.
                var panel = devices.Single(d => d.GetName() == "HMI_2");
                panel.OpenDeviceEditor();
                Assert.Equal("Topology", panel.GetProperty("ShownInEditor"));

                var sources = _host.NewFolder("editor-blocks");
                // One empty function block imported from SCL, so ShowInEditor has a block to open.
                Host.Write(sources, "Motor.scl", "FUNCTION_BLOCK \"Motor\"\nBEGIN\nEND_FUNCTION_BLOCK\n");
                var plc = opened.GetPlcs()[0];
                plc.ImportBlocks(sources, "", GeneralImportOptions.Override);
                var block = (ProgramBlock)plc.GetProgramBlocks("").Single(b => b.GetName() == "Motor");
                block.ShowInEditor();
                Assert.Equal("Editor", block.GetProperty("ShownInEditor"));
                opened.Close();
            }
            finally
            {
                portal.Dispose();
            }
        }
    }
}
