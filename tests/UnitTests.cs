/*
 * Tests of a PLC's software units and safety administration. They create and compile units, export
 * and import a unit configuration, import blocks, tags and data types into a unit, and round-trip
 * safety settings through exported XML. Configuration files are written and read with
 * DataContractSerializer over the contract models. The Element and Udt helpers come from
 * PlcImportTests by static import. Each test builds its own project from the shared Host, which
 * Dispose cleans afterward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using Xunit;
using static Openness.Tests.PlcImportTests;

namespace Openness.Tests
{
    [Collection(nameof(Host))]
    public class UnitTests : IDisposable
    {
        private readonly Host _host;

        public UnitTests(Host host)
        {
            _host = host;
        }

        public void Dispose() => _host.Clean();

        [Fact]
        public void CreatesListsAndCompilesSoftwareUnits()
        {
            var plc = NewPlc("units");

            var conveyor = plc.CreateSoftwareUnit("Conveyor");
            plc.CreateSoftwareUnit("Press");

            Assert.Equal("Conveyor", conveyor.GetName());
            // Units are listed in creation order.
            Assert.Equal(new[] { "Conveyor", "Press" }, plc.GetSoftwareUnits().Select(unit => unit.GetName()));
            var result = conveyor.Compile();
            Assert.Equal(ReturnCode.Success, result.GetResultState());
            // The compile messages name the compiled unit.
            Assert.Contains(result.GetAllMessages(), message => message.Contains("Conveyor"));
            // A second unit named Press fails because that name is already taken.
            Assert.Contains("already exists", Assert.Throws<OpennessAccessException>(() => plc.CreateSoftwareUnit("Press")).Message);
        }

        [Fact]
        public void ExportsAndImportsTheUnitConfiguration()
        {
            var plc = NewPlc("unit-config");
            var unit = plc.CreateSoftwareUnit("Conveyor");
            var folder = _host.NewFolder("unit-config-files");
            var input = Path.Combine(folder, "in.xml");
            Serialize(input, new SoftwareUnitConfiguration
            {
                Name = "Conveyor_2",
                NamespacePreset = "Plant.Conveyor",
                Author = "Ann",
                Relations = new List<Relation>
                {
                    new Relation { RelatedObject = "Motor", RelationType = UnitRelationType.Uses },
                    new Relation { RelatedObject = "Line", RelationType = UnitRelationType.UsedBy }
                }
            });

            // Importing the configuration renames the unit to Conveyor_2, as the check on GetName
            // below shows.
            unit.ImportConfiguration(input);
            // The out folder does not exist yet; the export must create it.
            var output = Path.Combine(folder, "out", "unit.xml");
            unit.ExportConfiguration(output);

            Assert.Equal("Conveyor_2", unit.GetName());
            var exported = Deserialize<SoftwareUnitConfiguration>(output);
            Assert.Equal(new[] { "Conveyor_2", "Plant.Conveyor", "Ann" }, new[] { exported.Name, exported.NamespacePreset, exported.Author });
            // Relations come back in the order written, each with its relation type.
            Assert.Equal(new[] { "Motor:Uses", "Line:UsedBy" }, exported.Relations.Select(r => r.RelatedObject + ":" + r.RelationType));
            // SafetyUnit was never set and exports as false.
            Assert.False(exported.SafetyUnit);
            // An empty export path is rejected as a null argument; a missing input file throws
            // FileNotFoundException.
            Assert.Throws<ArgumentNullException>(() => unit.ExportConfiguration(""));
            Assert.Throws<FileNotFoundException>(() => unit.ImportConfiguration(Path.Combine(folder, "missing.xml")));
        }

        [Fact]
        public void ImportsBlocksTagsAndDataTypesIntoAUnit()
        {
            var plc = NewPlc("unit-import");
            var unit = plc.CreateSoftwareUnit("Conveyor");
            var blocks = _host.NewFolder("unit-blocks");
            // Drive declares a variable of type Speed, which the data type import below supplies
            // before the blocks are imported.
            Host.Write(blocks, "Drive.scl", "FUNCTION_BLOCK \"Drive\"\nVAR\n  speed : \"Speed\";\nEND_VAR\nBEGIN\nEND_FUNCTION_BLOCK\n");
            // Stop and Doc sit in a subfolder, and both are imported, so subfolders are read too.
            Host.Write(blocks, "Sub/Stop.xml", Element("SW.Blocks.FC", "Stop"));
            Host.Write(blocks, "Sub/Doc.s7dcl", "FUNCTION \"Doc\" : Void\nVERSION : 0.1\nBEGIN\nEND_FUNCTION\n");
            // Upper.SCL is not among the unit's blocks: the .scl extension is matched
            // case-sensitively.
            Host.Write(blocks, "Upper.SCL", "FUNCTION \"Upper\" : Void\nBEGIN\nEND_FUNCTION\n");
            var tags = _host.NewFolder("unit-tags");
            Host.Write(tags, "IO.xml", Element("SW.Tags.PlcTagTable", "IO"));
            var types = _host.NewFolder("unit-types");
            Host.Write(types, "Speed.udt", Udt("Speed"));
            // A named value type declared in the Conveyor namespace, later read back with both
            // name and namespace.
            Host.Write(types, "Modes.nvt", "NAMESPACE Conveyor\nTYPE Modes : Int (Auto := 1, Manual := 2);\n");

            unit.ImportDataTypes(types, GeneralImportOptions.Ignore);
            unit.ImportBlocks(blocks, GeneralImportOptions.Ignore);
            unit.ImportPlcTags(tags, GeneralImportOptions.Ignore);

            Assert.Equal(new[] { "Doc", "Drive", "Stop" }, unit.GetProgramBlocks().Select(b => b.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "IO" }, unit.GetPlcTagTables().Select(t => t.GetName()));
            Assert.Equal(new[] { "Speed" }, unit.GetUserDataTypes().Select(t => t.GetName()));
            Assert.Empty(unit.GetExternalSources());
            var named = Assert.Single(unit.GetNamedValueTypes());
            Assert.Equal(new[] { "Modes", "Conveyor" }, new[] { named.GetName(), named.GetNamespace() });
            // The blocks went into the unit only; the PLC's own program blocks stay empty.
            Assert.Empty(plc.GetProgramBlocks(""));
            // A missing folder: blocks are logged and left, tags and data types throw.
            var missing = Path.Combine(blocks, "missing");
            unit.ImportBlocks(missing, GeneralImportOptions.Ignore);
            Assert.Throws<DirectoryNotFoundException>(() => unit.ImportPlcTags(missing, GeneralImportOptions.Ignore));
            Assert.Throws<DirectoryNotFoundException>(() => unit.ImportDataTypes(missing, GeneralImportOptions.Ignore));
        }

        [Fact]
        public void SafetyAdministrationExportsImportsLogsOnAndPrints()
        {
            // Two PLCs by order number. The second one has no safety administration and cannot
            // print a safety report.
            var project = _host.NewProjectWithDevices("Safety", Host.Device("PLC_1", "6ES7 516-3FN01-0AB0/V2.9"), Host.Device("PLC_2", "6ES7 513-1AL02-0AB0/V2.5"));
            var standard = project.GetPlcs()[1];
            Assert.Null(standard.GetSafetyAdministration());
            Assert.False(standard.SafetyPrint(Path.Combine(_host.NewFolder("no-print"), "f.pdf")));
            var plc = project.GetPlcs()[0];
            var blocks = _host.NewFolder("safety-blocks");
            Host.Write(blocks, "F_Main.scl", "FUNCTION_BLOCK \"F_Main\"\nVAR\n  x : Bool;\nEND_VAR\nBEGIN\nEND_FUNCTION_BLOCK\n");
            Host.Write(blocks, "F_Main_DB.db", "DATA_BLOCK \"F_Main_DB\"\n\"F_Main\"\nBEGIN\nEND_DATA_BLOCK\n");
            // Imports an F block and its instance DB, which the runtime group RTG1 refers to
            // later.
            plc.ImportBlocks(blocks, null, GeneralImportOptions.Ignore);
            var safety = plc.GetSafetyAdministration();
            Assert.False(safety.IsSafetyOfflineProgramPasswordSet());
            Assert.False(safety.IsLoggedOnToSafetyOfflineProgram());

            var first = _host.NewFolder("safety-export");
            safety.ExportConfig(first);
            // The export writes one fixed file name, SafetyAdministrationConfiguration.xml, which
            // the import below reads from its folder.
            var configuration = Deserialize<SafetyAdministrationConfiguration>(Path.Combine(first, "SafetyAdministrationConfiguration.xml"));
            Assert.Equal(safety.GetOfflineSerialNumber(), configuration.OfflineSerialNumber);
            configuration.Settings.ActivationOfFChangeHistory = true;
            configuration.Settings.SafetySystemVersionValue = "V2.5";
            configuration.Settings.AssignmentOfBlockNumbers.ManagementMode = BlockNumbersManagementMode.Manual;
            configuration.Settings.AssignmentOfBlockNumbers.FromDB = 100;
            configuration.Settings.AssignmentOfBlockNumbers.ToDB = 200;
            configuration.RuntimeGroups.Add(new RuntimeGroup { Name = "RTG1", MainSafetyBlockName = "F_Main", MainSafetyBlockIDbName = "F_Main_DB", MaximumCycleTime = 300, WarnCycleTime = 150 });
            // A group whose blocks do not exist. It does not survive the import, which leaves just
            // RTG1.
            configuration.RuntimeGroups.Add(new RuntimeGroup { Name = "Lost", MainSafetyBlockName = "Missing", MainSafetyBlockIDbName = "Missing_DB" });
            var input = _host.NewFolder("safety-import");
            Serialize(Path.Combine(input, "SafetyAdministrationConfiguration.xml"), configuration);
            safety.ImportConfig(input);
            // Importing an empty folder leaves the settings just imported unchanged.
            safety.ImportConfig(_host.NewFolder("safety-empty"));
            var second = _host.NewFolder("safety-export2");
            safety.ExportConfig(second);

            var imported = Deserialize<SafetyAdministrationConfiguration>(Path.Combine(second, "SafetyAdministrationConfiguration.xml"));
            Assert.True(imported.Settings.ActivationOfFChangeHistory);
            Assert.Equal("V2.5", imported.Settings.SafetySystemVersionValue);
            Assert.Equal(BlockNumbersManagementMode.Manual, imported.Settings.AssignmentOfBlockNumbers.ManagementMode);
            Assert.Equal(new[] { 100, 200 }, new int[] { imported.Settings.AssignmentOfBlockNumbers.FromDB, imported.Settings.AssignmentOfBlockNumbers.ToDB });
            var group = Assert.Single(imported.RuntimeGroups);
            Assert.Equal(new object[] { "RTG1", "F_Main", "F_Main_DB", 300, 150 }, new object[] { group.Name, group.MainSafetyBlockName, group.MainSafetyBlockIDbName, group.MaximumCycleTime, group.WarnCycleTime });

            // A null path prints to UserFiles\F-Printout_<PLC name>.pdf beside the project file.
            Assert.True(plc.SafetyPrint(null));
            Assert.Contains("RuntimeGroup 'RTG1'", File.ReadAllText(Path.Combine(Path.GetDirectoryName(_host.FileOf(project)), "UserFiles", "F-Printout_PLC_1.pdf")));

            // The host keeps the offline program password with the project; the login takes it from the environment.
            project = _host.Reopen(project, model => model.Descendants("Attribute")
                .Single(a => (string)a.Attribute("Name") == "Password" && (string)a.Parent.Attribute("Type") == "Siemens.Engineering.Safety.SafetyProgram").Value = "secret");
            plc = project.GetPlcs()[0];
            safety = plc.GetSafetyAdministration();
            Assert.True(safety.IsSafetyOfflineProgramPasswordSet());
            // The safety password is read from this variable as Base64 UTF-8 text.
            Environment.SetEnvironmentVariable("UPGRADER_P_SAFETY_PW", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("secret")));
            try
            {
                // This call logs on to the safety program using the variable set above. The
                // finally block removes the variable even if the call throws.
                plc.UpdateModuleDescription();
            }
            finally
            {
                Environment.SetEnvironmentVariable("UPGRADER_P_SAFETY_PW", null);
            }
            Assert.True(safety.IsLoggedOnToSafetyOfflineProgram());
        }

        private IPlc NewPlc(string name)
        {
            // Single makes the test fail unless the new project holds exactly one PLC.
            return _host.NewProjectWithDevices(name).GetPlcs().Single();
        }

        private static void Serialize<T>(string path, T data)
        {
            using (var stream = File.Create(path))
            {
                // DataContractSerializer matches the contract models' own serialization, so the
                // files read the same way the implementation writes them.
                new DataContractSerializer(typeof(T)).WriteObject(stream, data);
            }
        }

        private static T Deserialize<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
