/*
 * Exercises the PLC software side of the Openness API through a shared Host fixture: listing
 * objects below folder paths, exporting them as SimaticML, external source and SimaticSD, know-how
 * protection, cross references, named value types of a unit, properties, deletion and CFC charts.
 * Each test first calls NewPlc. NewPlc reopens a new project after adding objects straight into
 * its model XML, then fills the PLC through the import jobs from files it writes into a per-test
 * source folder. Doc and Object build the XML those imports read. Block and Names look up blocks
 * and read names out of cross-reference files. Dispose hands cleanup to Host.Clean after each
 * test.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Xunit;
using Impl = Siemens.TiaPortal.OpennessApi21_1.Implementations;

namespace Openness.Tests
{
    /// <summary>
    /// xUnit puts every class marked with this collection name into one collection, so they share
    /// the single Host instance passed to the constructor and do not run in parallel with each
    /// other.
    /// </summary>
    [Collection(nameof(Host))]
    public class PlcSoftwareTests : IDisposable
    {
        /// <summary>
        /// Template filled by string.Format: {0} is the section name, {1} the member name and {2}
        /// its datatype. NewPlc uses it for Motor's input "pos" of type Point and for Point's
        /// member x of type Real.
        /// </summary>
        private const string Iface = "<Interface><Sections xmlns=\"http://www.siemens.com/automation/Openness/SW/Interface/v5\"><Section Name=\"{0}\"><Member Name=\"{1}\" Datatype=\"{2}\" /></Section></Sections></Interface>";

        private readonly Host _host;

        public PlcSoftwareTests(Host host)
        {
            _host = host;
        }

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so Host.Clean runs
        /// once after every test.
        /// </summary>
        public void Dispose() => _host.Clean();

        [Fact]
        public void ListsEachKindOfPlcSoftwareWithItsPathsTypesAndFormatsBelowAFolderPath()
        {
            var plc = NewPlc("List");

            var blocks = plc.GetProgramBlocks(null);
            // A null folder path lists every block of the PLC. Ordinal ordering keeps the expected
            // order independent of culture: "Motor" < "Pump" < "Valve:1*" by character code.
            Assert.Equal(new[] { "Motor", "Pump", "Valve:1*" }, blocks.Select(b => b.GetName()).OrderBy(n => n, StringComparer.Ordinal));
            var motor = blocks.Single(b => b.GetName() == "Motor");
            // The relative path is the group path below the PLC, and the full path puts the PLC
            // name "PLC_1" in front of it.
            Assert.Equal("Group1/Sub", motor.GetRelativePath());
            Assert.Equal("PLC_1/Group1/Sub", motor.GetFullPath());
            Assert.Equal("ProgramBlock", motor.GetType());
            Assert.Equal(new[] { "SimaticML", "ExternalSource" }, motor.GetSupportedExportFormat());
            Assert.Equal(new[] { "SimaticML", "ExternalSource", "SimaticSD" }, blocks.Single(b => b.GetName() == "Valve:1*").GetSupportedExportFormat());
            // A folder path lists the blocks of that folder and all folders below it.
            Assert.Equal(new[] { "Motor", "Valve:1*" }, plc.GetProgramBlocks("Group1").Select(b => b.GetName()).OrderBy(n => n, StringComparer.Ordinal));

            // Sys_FB exists only because NewPlc wrote it into the model's system block group. The
            // import jobs do not create it.
            var system = plc.GetSystemBlocks().Single();
            Assert.Equal(("Sys_FB", "SystemBlock"), (system.GetName(), system.GetType()));
            Assert.Equal(new[] { "SimaticML", "SimaticSD" }, system.GetSupportedExportFormat());

            var table = plc.GetPlcTagTables("Group1").Single();
            Assert.Equal(("Tags", "PlcTagTable", "Group1"), (table.GetName(), table.GetType(), table.GetRelativePath()));
            Assert.Equal(new[] { "SimaticML" }, table.GetSupportedExportFormat());
            Assert.Equal("PlcTag", table.GetPlcTags().Single().GetType());
            Assert.Equal("UserConstant", table.GetUserConstants().Single().GetType());
            // The cast to the implementation type reaches GetSystemConstants. Local~Profinet came
            // in with the imported tag table and offers no export format at all.
            var systemConstant = ((Impl.PlcTagTable)table).GetSystemConstants().Single();
            Assert.Equal("Local~Profinet", systemConstant.GetName());
            Assert.Empty(systemConstant.GetSupportedExportFormat());

            // Point was imported into Group1, so its full path ends in that group and its relative
            // path alone would be "Group1".
            var type = plc.GetUserDataTypes("Group1").Single();
            Assert.Equal(("Point", "UserDataType", "PLC_1/Group1"), (type.GetName(), type.GetType(), type.GetFullPath()));
            Assert.Equal(new[] { "SimaticML", "ExternalSource", "SimaticSD" }, type.GetSupportedExportFormat());
            Assert.Equal("Watch1", plc.GetPlcWatchTables("Group1").Single().GetName());
            Assert.Equal("Force1", plc.GetPlcForceTables().Single().GetName());
            // A null group path for technology objects and external sources lists everything from
            // the root, where Axis1 and Pump.scl were placed.
            Assert.Equal("TechnologyObject", plc.GetTechnologyObjects(null).Single().GetType());
            Assert.Equal("Pump.scl", plc.GetExternalSources(null).Single().GetName());

            // A folder that does not exist holds nothing.
            Assert.Empty(plc.GetProgramBlocks("Group1/Nope"));
        }

        [Fact]
        public void ExportsSimaticMlIntoGroupFoldersWithNamesMadeValidFileNames()
        {
            var plc = NewPlc("Xml");
            // The "out" subfolder does not exist yet, so the exports must create it together with
            // any group folders below it.
            var dir = Path.Combine(_host.NewFolder("xml"), "out");
            var motor = Block(plc, "Motor");

            // The last Export argument decides whether the group path becomes subfolders. Motor
            // with true lands in Group1/Sub, while Point with false lands directly in dir, as the
            // Point.xml check below shows.
            motor.Export(dir, GeneralExportFormats.SimaticML, GeneralExportOptions.WithDefaults, true);
            Block(plc, "Valve:1*").Export(dir, GeneralExportFormats.SimaticML, GeneralExportOptions.None, true);
            plc.GetPlcTagTables(null).Single().Export(dir, GeneralExportFormats.SimaticML, GeneralExportOptions.WithReadOnly, true);
            plc.GetUserDataTypes(null).Single().Export(dir, GeneralExportFormats.SimaticML, GeneralExportOptions.WithDefaults, false);

            Assert.Equal("Motor", XDocument.Load(Path.Combine(dir, "Group1", "Sub", "Motor.xml")).Descendants("SW.Blocks.FB").Single().Element("AttributeList").Element("Name").Value);
            // Characters that are invalid in file names are replaced by underscores: "Valve:1*"
            // becomes Valve_1_.xml. The Name element still holds the original name.
            Assert.Equal("Valve:1*", XDocument.Load(Path.Combine(dir, "Group1", "Valve_1_.xml")).Descendants("Name").First().Value);
            Assert.Contains("<Name>Start</Name>", File.ReadAllText(Path.Combine(dir, "Group1", "Tags.xml")));
            Assert.Contains("<SW.Types.PlcStruct", File.ReadAllText(Path.Combine(dir, "Point.xml")));
            // Exporting again to an existing file overwrites it instead of throwing.
            motor.Export(dir, GeneralExportFormats.SimaticML, GeneralExportOptions.WithDefaults, true); // replaces the file

            // An options value outside the named ones is rejected before anything is written. No
            // Motor.xml appears at the top of dir, where group folders are off.
            Assert.Throws<ArgumentOutOfRangeException>(() => motor.Export(dir, GeneralExportFormats.SimaticML, (GeneralExportOptions)7, false));
            Assert.False(File.Exists(Path.Combine(dir, "Motor.xml")));
        }

        [Fact]
        public void GeneratesExternalSourcesByLanguageAndRefusesObjectsWithoutSource()
        {
            var plc = NewPlc("Scl");
            var dir = _host.NewFolder("scl");

            // SCL and ExternalSource both produce .scl files for blocks, while a data type
            // produces a .udt file. Motor keeps its Group1/Sub folders, and Pump sits at the root
            // anyway.
            Block(plc, "Motor").Export(dir, GeneralExportFormats.SCL, GeneralExportOptions.WithDefaults, true);
            Block(plc, "Pump").Export(dir, GeneralExportFormats.ExternalSource, GeneralExportOptions.WithDefaults, false);
            plc.GetUserDataTypes(null).Single().Export(dir, GeneralExportFormats.SCL, GeneralExportOptions.WithDefaults, true);
            // A LAD block has no source: a warning, no file.
            Block(plc, "Valve:1*").Export(dir, GeneralExportFormats.SCL, GeneralExportOptions.WithDefaults, true);

            Assert.StartsWith("FUNCTION_BLOCK \"Motor\"", File.ReadAllText(Path.Combine(dir, "Group1", "Sub", "Motor.scl")));
            Assert.Contains("on : Bool;", File.ReadAllText(Path.Combine(dir, "Pump.scl")));
            Assert.Contains("x : Real;", File.ReadAllText(Path.Combine(dir, "Group1", "Point.udt")));
            // Counts files in all subfolders: Motor.scl, Pump.scl and Point.udt. The LAD block
            // adds nothing.
            Assert.Equal(3, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length);
            // Objects that have no source form at all, such as tag tables and system blocks, throw
            // NotSupportedException rather than only warning like the LAD block.
            Assert.Throws<NotSupportedException>(() => plc.GetPlcTagTables(null).Single().Export(dir, GeneralExportFormats.SCL, GeneralExportOptions.WithDefaults, false));
            Assert.Throws<NotSupportedException>(() => plc.GetSystemBlocks().Single().Export(dir, GeneralExportFormats.SCL, GeneralExportOptions.WithDefaults, false));
        }

        [Fact]
        public void ExportsSimaticSdDocumentsReplacingOldOnes()
        {
            var plc = NewPlc("Sd");
            var dir = _host.NewFolder("sd");
            // An old Motor.s7res is placed where the SimaticSD export of Motor will write. sub is
            // that Group1/Sub folder, and the check below shows the file was replaced with content
            // naming Motor.
            var sub = Path.GetDirectoryName(Host.Write(dir, "Group1/Sub/Motor.s7res", "old"));

            Block(plc, "Motor").Export(dir, GeneralExportFormats.SimaticSD, GeneralExportOptions.WithDefaults, true);
            // SourceAndXML on the data type writes Point.s7dcl. With group folders off, it goes to
            // the top of dir.
            plc.GetUserDataTypes(null).Single().Export(dir, GeneralExportFormats.SourceAndXML, GeneralExportOptions.WithDefaults, false);

            Assert.StartsWith("FUNCTION_BLOCK \"Motor\"", File.ReadAllText(Path.Combine(sub, "Motor.s7dcl")));
            Assert.Contains("<Name>Motor</Name>", File.ReadAllText(Path.Combine(sub, "Motor.s7res")));
            Assert.StartsWith("TYPE \"Point\"", File.ReadAllText(Path.Combine(dir, "Point.s7dcl")));
            // Watch tables do not offer SimaticSD, so asking for it throws.
            Assert.Throws<NotSupportedException>(() => plc.GetPlcWatchTables(null).Single().Export(dir, GeneralExportFormats.SimaticSD, GeneralExportOptions.WithDefaults, false));
        }

        [Fact]
        public void KnowHowProtectionNeedsAPasswordAndStopsEveryExport()
        {
            var plc = NewPlc("Khp");
            var pump = Block(plc, "Pump");
            var dir = _host.NewFolder("khp");

            // An empty password leaves the block unprotected. Removing protection from an
            // unprotected block does not throw. Setting "other" on an already protected block
            // keeps "secret", as the later failed and successful removals show.
            pump.SetKnowHowProtection("");
            Assert.Equal(false, pump.GetProperty("IsKnowHowProtected"));
            pump.RemoveKnowHowProtection("secret");
            pump.SetKnowHowProtection("secret");
            pump.SetKnowHowProtection("other");
            Assert.Equal(true, pump.GetProperty("IsKnowHowProtected"));

            // While the block is protected, every format is skipped without an exception, so the
            // folder stays empty.
            foreach (var format in new[] { GeneralExportFormats.SimaticML, GeneralExportFormats.ExternalSource, GeneralExportFormats.SimaticSD })
            {
                pump.Export(dir, format, GeneralExportOptions.WithDefaults, false);
            }
            Assert.Empty(Directory.GetFiles(dir));

            // A wrong password raises OpennessAccessException with "wrong" in its message, and the
            // block stays protected until the right password is given.
            Assert.Contains("wrong", Assert.Throws<OpennessAccessException>(() => pump.RemoveKnowHowProtection("other")).Message);
            pump.RemoveKnowHowProtection("secret");
            Assert.Equal(false, pump.GetProperty("IsKnowHowProtected"));
            pump.Export(dir, GeneralExportFormats.SimaticML, GeneralExportOptions.WithDefaults, false);
            Assert.True(File.Exists(Path.Combine(dir, "Pump.xml")));
        }

        [Fact]
        public void ExportsCrossReferencesNamingTheUsersOfEachObject()
        {
            var plc = NewPlc("XRef");
            var dir = _host.NewFolder("xref");

            // Each export writes <name>_XRef.xml under the object's group path. Tags and constants
            // go under a folder named after their table, Group1/Tags. Each call uses a filter its
            // object kind accepts.
            Block(plc, "Motor").ExportCrossReferences(dir, CrossReferenceFilter.None);
            plc.GetSystemBlocks().Single().ExportCrossReferences(dir, CrossReferenceFilter.None);
            plc.GetUserDataTypes(null).Single().ExportCrossReferences(dir, CrossReferenceFilter.Unfiltered);
            plc.GetTechnologyObjects(null).Single().ExportCrossReferences(dir, CrossReferenceFilter.InstancesOnly);
            var table = plc.GetPlcTagTables(null).Single();
            table.GetPlcTags().Single().ExportCrossReferences(dir, CrossReferenceFilter.AllObjects);
            table.GetUserConstants().Single().ExportCrossReferences(dir, CrossReferenceFilter.AllObjects);
            plc.CreateSoftwareUnit("U1").ExportCrossReferences(dir, CrossReferenceFilter.All);

            // Motor's file names Point, the type of its input pos. Point's file names Motor.
            // Start's file names Pump, whose SCL source reads "Start". The constant, system block,
            // technology object and unit files name the object itself as SourceObject.
            Assert.Equal("Point", Names(Path.Combine(dir, "Group1", "Sub", "Motor_XRef.xml"), "ReferenceObject").Single());
            Assert.Equal("Motor", Names(Path.Combine(dir, "Group1", "Point_XRef.xml"), "ReferenceObject").Single());
            Assert.Equal("Pump", Names(Path.Combine(dir, "Group1", "Tags", "Start_XRef.xml"), "ReferenceObject").Single());
            Assert.Equal("Max", Names(Path.Combine(dir, "Group1", "Tags", "Max_XRef.xml"), "SourceObject").Single());
            Assert.Equal("Sys_FB", Names(Path.Combine(dir, "Sys_FB_XRef.xml"), "SourceObject").Single());
            Assert.Equal("Axis1", Names(Path.Combine(dir, "Axis1_XRef.xml"), "SourceObject").Single());
            Assert.Equal("U1", Names(Path.Combine(dir, "U1_XRef.xml"), "SourceObject").Single());

            // A filter that the object's kind does not accept raises ArgumentOutOfRangeException,
            // for blocks as for tags.
            Assert.Throws<ArgumentOutOfRangeException>(() => Block(plc, "Motor").ExportCrossReferences(dir, CrossReferenceFilter.Unfiltered));
            Assert.Throws<ArgumentOutOfRangeException>(() => table.GetPlcTags().Single().ExportCrossReferences(dir, CrossReferenceFilter.Local));
        }

        [Fact]
        public void ListsNamedValueTypesOfAUnitWithTheirNamespaceAndExportsThem()
        {
            var plc = NewPlc("Nvt");
            var unit = plc.CreateSoftwareUnit("U1");
            // A new unit has no named value types until .nvt files exist in its TYPES folder.
            Assert.Empty(unit.GetNamedValueTypes());

            // The TYPES folder sits under src/PLC_1/UNITS/U1 beside the project file. The types
            // are found after the unit was created, so the files are read when GetNamedValueTypes
            // is called.
            var types = Path.Combine(Path.GetDirectoryName(_host.FileOf(_host.Portal.GetProject())), "src", "PLC_1", "UNITS", "U1", "TYPES");
            Host.Write(types, "Mode.nvt", "TYPE Mode : Int (Off := 0, On := 1); END_TYPE");
            // Speed is declared inside NAMESPACE Drives and so reports that namespace. Mode,
            // declared without one, reports an empty string.
            Host.Write(types, "Drives/Speed.nvt", "NAMESPACE Drives\nTYPE Speed : Int (Slow := 1, Fast := 2); END_TYPE\nEND_NAMESPACE");
            var nvts = unit.GetNamedValueTypes().OrderBy(t => t.GetName()).ToList();
            Assert.Equal(new[] { ("Mode", ""), ("Speed", "Drives") }, nvts.Select(t => (t.GetName(), t.GetNamespace())));

            var dir = _host.NewFolder("nvt");
            // After ordering by name, index 1 is Speed. Export with true writes it into a Drives
            // subfolder, and with false directly into dir.
            nvts[1].Export(dir, true);
            nvts[1].Export(dir, false);
            Assert.Contains("NAMESPACE Drives", File.ReadAllText(Path.Combine(dir, "Drives", "Speed.nvt")));
            Assert.True(File.Exists(Path.Combine(dir, "Speed.nvt")));
        }

        [Fact]
        public void ReadsWritesAndListsPropertiesConvertingTextToTheAttributesType()
        {
            var plc = NewPlc("Props");
            var motor = Block(plc, "Motor");

            Assert.Contains("Number", motor.GetProperties());
            // Number comes back as an int because the attribute is typed Int32. SetProperty
            // converts the text "5", and a fresh lookup of Motor shows the value was stored.
            Assert.Equal(1, motor.GetProperty("Number"));
            Assert.Equal(ReturnCode.Success, motor.SetProperty("Number", "5"));
            Assert.Equal(5, Block(plc, "Motor").GetProperty("Number"));
            // "lad" is accepted and read back as "LAD", so the text is matched to the enum without
            // regard to case.
            Assert.Equal(ReturnCode.Success, motor.SetProperty("ProgrammingLanguage", "lad"));
            Assert.Equal("LAD", motor.GetProperty("ProgrammingLanguage"));
            // Text that cannot be converted returns InvalidArgument and leaves the old value of 5
            // in place.
            Assert.Equal(ReturnCode.InvalidArgument, motor.SetProperty("Number", "five"));
            Assert.Equal(5, motor.GetProperty("Number"));
            // An unknown attribute yields the text "no value" rather than an exception. A blank
            // name throws ArgumentNullException.
            Assert.Equal("no value", motor.GetProperty("NoSuchAttribute"));
            Assert.Throws<ArgumentNullException>(() => motor.GetProperty(" "));

            // The identifier is the same on every lookup of one block and differs between blocks.
            var id = motor.GetIdentifier();
            Assert.False(string.IsNullOrEmpty(id));
            Assert.Equal(id, Block(plc, "Motor").GetIdentifier());
            Assert.NotEqual(id, Block(plc, "Pump").GetIdentifier());
        }

        [Fact]
        public void DeletesObjectsAndRefusesTheKindsThatCannotBeDeleted()
        {
            var plc = NewPlc("Delete");
            var table = plc.GetPlcTagTables(null).Single();

            // Blocks, tags and watch tables can be deleted, and later listings no longer contain
            // them.
            Block(plc, "Pump").Delete();
            table.GetPlcTags().Single().Delete();
            plc.GetPlcWatchTables(null).Single().Delete();
            Assert.Equal(new[] { "Motor", "Valve:1*" }, plc.GetProgramBlocks(null).Select(b => b.GetName()).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Empty(table.GetPlcTags());
            Assert.Empty(plc.GetPlcWatchTables(null));

            // The PLC itself, force tables and system constants refuse deletion. The refused
            // force-table delete leaves Force1 in place, while the whole tag table can be deleted.
            Assert.Throws<NotSupportedException>(() => plc.Delete());
            Assert.Throws<NotSupportedException>(() => plc.GetPlcForceTables().Single().Delete());
            Assert.Throws<NotSupportedException>(() => ((Impl.PlcTagTable)table).GetSystemConstants().Single().Delete());
            Assert.Single(plc.GetPlcForceTables());
            table.Delete();
            Assert.Empty(plc.GetPlcTagTables(null));
        }

        [Fact]
        public void ImportsAndExportsCfcChartsOfAModelVersion()
        {
            // The CFC methods are called through the implementation type, hence the cast. The
            // chart file holds Chart_A and Chart_B at model version 2.0.
            var plc = (Impl.Plc)NewPlc("Cfc");
            var dir = _host.NewFolder("cfc");
            var charts = Host.Write(dir, "charts.xml", "<CfcCharts ModelVersion=\"2.0\">" + Chart("Chart_A") + Chart("Chart_B") + "</CfcCharts>");

            // Imported charts become program blocks next to the existing ones, and Motor is still
            // listed afterwards.
            plc.ImportCFCCharts(charts, "2.0");
            Assert.Equal(new[] { "Chart_A", "Chart_B", "Motor" }, plc.GetProgramBlocks(null).Select(b => b.GetName()).Where(n => n.StartsWith("Chart") || n == "Motor").OrderBy(n => n));
            var export = Path.Combine(dir, "export.xml");
            // The export writes the requested model version 2.1 rather than the imported 2.0. It
            // lists only the CFC charts, not the SCL block Motor.
            plc.ExportCFCCharts(export, "2.1");
            var root = XDocument.Load(export).Root;
            Assert.Equal("2.1", (string)root.Attribute("ModelVersion"));
            Assert.Equal(new[] { "Chart_A", "Chart_B" }, root.Descendants("Name").Select(n => n.Value).OrderBy(n => n));

            File.WriteAllText(charts, "<CfcCharts ModelVersion=\"2.0\">" + Chart("Chart_C") + "</CfcCharts>");
            // With deleteAtTarget false, Chart_C is added and Chart_A and Chart_B stay, giving 3.
            // Without the argument, the import removes the charts the file lacks, leaving only
            // Chart_C.
            plc.ImportCFCCharts(charts, "2.0", deleteAtTarget: false);
            Assert.Equal(3, plc.GetProgramBlocks(null).Count(b => b.GetName().StartsWith("Chart")));
            plc.ImportCFCCharts(charts, "2.0");
            Assert.Equal("Chart_C", plc.GetProgramBlocks(null).Single(b => b.GetName().StartsWith("Chart")).GetName());

            // An unaccepted model version and a missing file both surface as
            // OpennessAccessException.
            Assert.Throws<OpennessAccessException>(() => plc.ImportCFCCharts(charts, "3.0"));
            Assert.Throws<OpennessAccessException>(() => plc.ImportCFCCharts(Path.Combine(dir, "missing.xml"), "2.0"));
        }

        private static string Chart(string name)
        {
            // A minimal FB element with language CFC. Every chart reuses ID 0.
            return $"<SW.Blocks.FB ID=\"0\"><AttributeList><Name>{name}</Name><ProgrammingLanguage>CFC</ProgrammingLanguage></AttributeList></SW.Blocks.FB>";
        }

        private static IProgramBlock Block(IPlc plc, string name)
        {
            return plc.GetProgramBlocks(null).Single(b => b.GetName() == name);
        }

        private static string[] Names(string xrefFile, string element)
        {
            // Elements are matched by local name, so XML namespaces in the file do not matter.
            // Each matched element must have exactly one Name child, or Single throws.
            return XDocument.Load(xrefFile).Descendants().Where(e => e.Name.LocalName == element)
                .Select(e => e.Elements().Single(n => n.Name.LocalName == "Name").Value).ToArray();
        }

        private static string Doc(string body)
        {
            // Wraps the object XML in the Document root with an Engineering version element, the
            // shape the import jobs read.
            return "<Document><Engineering version=\"V21\" />" + body + "</Document>";
        }

        private static string Object(string type, string composition, string name, string attributes, string children = "")
        {
            // A null composition omits the CompositionName attribute. For example,
            // Object("SW.Tags.PlcTag", "Tags", "Start", a) gives <SW.Tags.PlcTag ID="0"
            // CompositionName="Tags"><AttributeList><Name>Start</Name>a</AttributeList></SW.Tags.PlcTag>.
            return $"<{type} ID=\"0\"{(composition == null ? "" : $" CompositionName=\"{composition}\"")}><AttributeList><Name>{name}</Name>{attributes}</AttributeList>{children}</{type}>";
        }

        /// <summary>
        /// A project with the PLC "PLC_1", whose project file is given a system block "Sys_FB", a
        /// force table "Force1" and an external source "Pump.scl" (objects that no job keeps), filled through the import jobs:
        /// blocks Motor (SCL FB in Group1/Sub, input of type "Point"), Valve:1* (LAD FC in Group1) and
        /// Pump (SCL source in the root, reads the tag "Start"); tag table Tags in Group1 (tag
        /// Start, constant Max, system constant Local~Profinet); type Point and watch table Watch1
        /// in Group1; technology object Axis1.
        /// </summary>
        private IPlc NewPlc(string name)
        {
            // Reopen passes the project's model XML to the callback before opening the project
            // again. Single throws unless the model holds exactly one PlcSoftware object.
            var project = _host.Reopen(_host.NewProjectWithDevices(name, Host.Device("PLC_1", "6ES7 513-1AL02-0AB0/V2.5")), model =>
            {
                var software = model.Descendants("Object").Single(o => (string)o.Attribute("Type") == "Siemens.Engineering.SW.PlcSoftware");
                // Sys_FB is nested as system group, then SystemBlockGroups, then the "Program
                // resources" group inside its Groups, then Blocks.
                software.Add(XElement.Parse(
                    "<Child Key=\"BlockGroup\"><Object Type=\"Siemens.Engineering.SW.Blocks.PlcBlockSystemGroup\">" +
                    "<Composition Key=\"SystemBlockGroups\" Type=\"Siemens.Engineering.SW.Blocks.PlcSystemBlockGroupComposition\"><Object Type=\"Siemens.Engineering.SW.Blocks.PlcSystemBlockGroup\">" +
                    "<Composition Key=\"Groups\" Type=\"Siemens.Engineering.SW.Blocks.PlcSystemBlockGroupComposition\"><Object Type=\"Siemens.Engineering.SW.Blocks.PlcSystemBlockGroup\">" +
                    "<Attribute Name=\"Name\" Type=\"System.String\">Program resources</Attribute>" +
                    "<Composition Key=\"Blocks\" Type=\"Siemens.Engineering.SW.Blocks.PlcBlockComposition\"><Object Type=\"Siemens.Engineering.SW.Blocks.FB\">" +
                    "<Attribute Name=\"Name\" Type=\"System.String\">Sys_FB</Attribute><Attribute Name=\"Number\" Type=\"System.Int32\">1001</Attribute>" +
                    "<Attribute Name=\"ProgrammingLanguage\" Type=\"Siemens.Engineering.SW.Blocks.ProgrammingLanguage\">LAD</Attribute>" +
                    "</Object></Composition></Object></Composition></Object></Composition></Object></Child>"));
                software.Add(XElement.Parse(
                    "<Child Key=\"WatchAndForceTableGroup\"><Object Type=\"Siemens.Engineering.SW.WatchAndForceTables.PlcWatchAndForceTableSystemGroup\">" +
                    "<Composition Key=\"ForceTables\" Type=\"Siemens.Engineering.SW.WatchAndForceTables.PlcForceTableComposition\"><Object Type=\"Siemens.Engineering.SW.WatchAndForceTables.PlcForceTable\">" +
                    "<Attribute Name=\"Name\" Type=\"System.String\">Force1</Attribute></Object></Composition></Object></Child>"));
                // The external source group must already exist in the model, or Single throws. The
                // Pump.scl composition is appended to its object.
                software.Elements("Child").Single(c => (string)c.Attribute("Key") == "ExternalSourceGroup").Element("Object").Add(XElement.Parse(
                    "<Composition Key=\"ExternalSources\" Type=\"Siemens.Engineering.SW.ExternalSources.PlcExternalSourceComposition\"><Object Type=\"Siemens.Engineering.SW.ExternalSources.PlcExternalSource\">" +
                    "<Attribute Name=\"Name\" Type=\"System.String\">Pump.scl</Attribute></Object></Composition>"));
            });

            // The project was created with the single device PLC_1, so exactly one PLC is
            // expected.
            var plc = project.GetPlcs().Single();
            var src = _host.NewFolder(name + "-src");
            // The datatype is "Point" with quotes written as &quot; entities, since it ends up
            // inside an XML attribute.
            Host.Write(src, "blocks/Motor.xml", Doc(Object("SW.Blocks.FB", null, "Motor",
                string.Format(Iface, "Input", "pos", "&quot;Point&quot;") + "<Number>1</Number><ProgrammingLanguage>SCL</ProgrammingLanguage>")));
            Host.Write(src, "lad/Valve.xml", Doc(Object("SW.Blocks.FC", null, "Valve:1*", "<ProgrammingLanguage>LAD</ProgrammingLanguage>")));
            // Pump's body reads "Start", which makes Start's cross-reference file name Pump.
            Host.Write(src, "sources/Pump.scl", "FUNCTION \"Pump\" : Void\nVAR_INPUT\n  on : Bool;\nEND_VAR\nBEGIN\n  #on := \"Start\";\nEND_FUNCTION\n");
            Host.Write(src, "tags/Tags.xml", Doc(Object("SW.Tags.PlcTagTable", null, "Tags", "", "<ObjectList>" +
                Object("SW.Tags.PlcTag", "Tags", "Start", "<DataTypeName>Bool</DataTypeName><LogicalAddress>%I0.0</LogicalAddress>") +
                Object("SW.Tags.PlcUserConstant", "UserConstants", "Max", "<DataTypeName>Int</DataTypeName><Value>10</Value>") +
                Object("SW.Tags.PlcSystemConstant", "SystemConstants", "Local~Profinet", "<DataTypeName>Hw_Interface</DataTypeName><Value>64</Value>") + "</ObjectList>")));
            Host.Write(src, "types/Point.xml", Doc(Object("SW.Types.PlcStruct", null, "Point", string.Format(Iface, "None", "x", "Real"))));
            Host.Write(src, "watch/Watch1.xml", Doc(Object("SW.WatchAndForceTables.PlcWatchTable", null, "Watch1", "")));
            Host.Write(src, "tos/Axis1.xml", Doc(Object("SW.TechnologicalObjects.TechnologicalInstanceDB", null, "Axis1", "")));
            // Each import reads one source folder into a target group path, and a null path means
            // the root. Override replaces objects of the same name.
            plc.ImportBlocks(Path.Combine(src, "blocks"), "Group1/Sub", GeneralImportOptions.Override);
            plc.ImportBlocks(Path.Combine(src, "lad"), "Group1", GeneralImportOptions.Override);
            plc.ImportBlocks(Path.Combine(src, "sources"), null, GeneralImportOptions.Override);
            plc.ImportPlcTags(Path.Combine(src, "tags"), "Group1", GeneralImportOptions.Override);
            plc.ImportDataTypes(Path.Combine(src, "types"), "Group1", GeneralImportOptions.Override);
            plc.ImportWatchTables(Path.Combine(src, "watch"), "Group1", GeneralImportOptions.Override);
            plc.ImportTechnologyObjects(Path.Combine(src, "tos"), null, GeneralImportOptions.Override);
            return plc;
        }
    }
}
