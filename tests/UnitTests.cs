using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using Xunit;

namespace Openness.Tests
{
    [Collection(nameof(Host))]
    public class UnitTests : IDisposable
    {
        private readonly Host _host;
        private IProject _project;

        public UnitTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void CreatesListsAndCompilesSoftwareUnits()
        {
            var plc = NewPlc("units");

            var conveyor = plc.CreateSoftwareUnit("Conveyor");
            plc.CreateSoftwareUnit("Press");

            Assert.Equal("Conveyor", conveyor.GetName());
            Assert.Equal(new[] { "Conveyor", "Press" }, plc.GetSoftwareUnits().Select(unit => unit.GetName()));
            var result = conveyor.Compile();
            Assert.Equal(ReturnCode.Success, result.GetResultState());
            Assert.Contains(result.GetAllMessages(), message => message.Contains("Conveyor"));
            Assert.Empty(conveyor.GetProgramBlocks());
            Assert.Contains("already exists", Assert.Throws<OpennessAccessException>(() => plc.CreateSoftwareUnit("Press")).Message);
        }

        [Fact]
        public void ExportsAndImportsTheUnitConfiguration()
        {
            var plc = NewPlc("unit-config");
            var unit = plc.CreateSoftwareUnit("Conveyor");
            var folder = _host.NewFolder("unit-config-files");
            var input = Path.Combine(folder, "in.xml");
            Write(input, new SoftwareUnitConfiguration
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

            unit.ImportConfiguration(input);
            var output = Path.Combine(folder, "out", "unit.xml");
            unit.ExportConfiguration(output);

            Assert.Equal("Conveyor_2", unit.GetName());
            var exported = Read(output);
            Assert.Equal(new[] { "Conveyor_2", "Plant.Conveyor", "Ann" }, new[] { exported.Name, exported.NamespacePreset, exported.Author });
            Assert.Equal(new[] { "Motor:Uses", "Line:UsedBy" }, exported.Relations.Select(r => r.RelatedObject + ":" + r.RelationType));
            Assert.False(exported.SafetyUnit);
            Assert.Throws<ArgumentNullException>(() => unit.ExportConfiguration(""));
            Assert.Throws<FileNotFoundException>(() => unit.ImportConfiguration(Path.Combine(folder, "missing.xml")));
        }

        [Fact]
        public void ImportsBlocksTagsAndDataTypesIntoAUnit()
        {
            var plc = NewPlc("unit-import");
            var unit = plc.CreateSoftwareUnit("Conveyor");
            var blocks = _host.NewFolder("unit-blocks");
            WriteText(blocks, "Drive.scl", "FUNCTION_BLOCK \"Drive\"\nVAR\n  speed : \"Speed\";\nEND_VAR\nBEGIN\nEND_FUNCTION_BLOCK\n");
            WriteText(blocks, "Sub/Stop.xml", "<Document><SW.Blocks.FC ID=\"0\"><AttributeList><Name>Stop</Name></AttributeList></SW.Blocks.FC></Document>");
            WriteText(blocks, "Sub/Doc.s7dcl", "FUNCTION \"Doc\" : Void\nVERSION : 0.1\nBEGIN\nEND_FUNCTION\n");
            WriteText(blocks, "Upper.SCL", "FUNCTION \"Upper\" : Void\nBEGIN\nEND_FUNCTION\n");
            var tags = _host.NewFolder("unit-tags");
            WriteText(tags, "IO.xml", "<Document><SW.Tags.PlcTagTable ID=\"0\"><AttributeList><Name>IO</Name></AttributeList></SW.Tags.PlcTagTable></Document>");
            var types = _host.NewFolder("unit-types");
            WriteText(types, "Speed.udt", "TYPE \"Speed\"\nVERSION : 0.1\n   STRUCT\n      v : Real;\n   END_STRUCT;\nEND_TYPE\n");
            WriteText(types, "Modes.nvt", "NAMESPACE Conveyor\nTYPE Modes : Int (Auto := 1, Manual := 2);\n");

            unit.ImportDataTypes(types, GeneralImportOptions.Ignore);
            unit.ImportBlocks(blocks, GeneralImportOptions.Ignore);
            unit.ImportPlcTags(tags, GeneralImportOptions.Ignore);

            Assert.Equal(new[] { "Doc", "Drive", "Stop" }, unit.GetProgramBlocks().Select(b => b.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "IO" }, unit.GetPlcTagTables().Select(t => t.GetName()));
            Assert.Equal(new[] { "Speed" }, unit.GetUserDataTypes().Select(t => t.GetName()));
            Assert.Empty(unit.GetExternalSources());
            var named = Assert.Single(unit.GetNamedValueTypes());
            Assert.Equal(new[] { "Modes", "Conveyor" }, new[] { named.GetName(), named.GetNamespace() });
            Assert.Empty(plc.GetProgramBlocks(""));
            Assert.Equal(ReturnCode.Success, unit.Compile().GetResultState());
            // A missing folder: blocks are logged and left, tags and data types throw.
            var missing = Path.Combine(blocks, "missing");
            unit.ImportBlocks(missing, GeneralImportOptions.Ignore);
            Assert.Throws<DirectoryNotFoundException>(() => unit.ImportPlcTags(missing, GeneralImportOptions.Ignore));
            Assert.Throws<DirectoryNotFoundException>(() => unit.ImportDataTypes(missing, GeneralImportOptions.Ignore));
        }

        public void Dispose()
        {
            _project?.Close();
        }

        private IPlc NewPlc(string name)
        {
            _project = _host.NewProjectWithDevices(name);
            return _project.GetPlcs().Single();
        }

        private static void Write(string path, SoftwareUnitConfiguration configuration)
        {
            using (var stream = File.Create(path))
            {
                new DataContractSerializer(typeof(SoftwareUnitConfiguration)).WriteObject(stream, configuration);
            }
        }

        private static SoftwareUnitConfiguration Read(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (SoftwareUnitConfiguration)new DataContractSerializer(typeof(SoftwareUnitConfiguration)).ReadObject(stream);
            }
        }

        private static void WriteText(string root, string relativePath, string text)
        {
            var path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }
}
