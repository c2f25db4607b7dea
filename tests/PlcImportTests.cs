/*
 * Tests importing files into a PLC: program blocks, tag tables, data types, watch tables and
 * technology objects, plus generating blocks from an external source stored in the project. Each
 * test writes sources into a fresh folder with Host.Write, imports them under a group path and
 * checks which objects each group lists. Where order matters, the "Importing file" lines of the
 * host's log are checked. The static helpers build minimal SCL, UDT and XML documents that carry
 * only the object's name, and Element and Udt are internal so other test classes can use them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Xunit;

namespace Openness.Tests
{
    [Collection(nameof(Host))]
    public class PlcImportTests : IDisposable
    {
        private readonly Host _host;

        public PlcImportTests(Host host)
        {
            _host = host;
        }

        public void Dispose() => _host.Clean();

        [Fact]
        public void ImportBlocksImportsEachFileOnceInDependencyOrderAndMirrorsTheFolders()
        {
            var plc = NewPlc("blocks");
            var root = _host.NewFolder("blocks-src");
            Host.Write(root, "Lib.scl", "FUNCTION \"Lib\" : Void\nVAR_INPUT\n  x : Int;\nEND_VAR\nBEGIN\n  ;\nEND_FUNCTION\n");
            Host.Write(root, "Sub/Calc.scl", "FUNCTION \"Calc\" : Void\nVAR_TEMP\n  t : Int;\nEND_VAR\nBEGIN\n  \"Lib\"(x := 1);\nEND_FUNCTION\n");
            Host.Write(root, "Main.scl", "FUNCTION_BLOCK \"Main\"\nVAR\n  n : Int;\nEND_VAR\nBEGIN\n  \"Calc\"();\n  \"Lib\"(x := 2);\nEND_FUNCTION_BLOCK\n");
            Host.Write(root, "Main_DB.db", "DATA_BLOCK \"Main_DB\"\nVERSION : 0.1\n\"Main\"\nBEGIN\nEND_DATA_BLOCK\n");
            Host.Write(root, "Sub/Deep/Xml.xml", Element("SW.Blocks.FC", "Xml"));
            Host.Write(root, "Doc.s7dcl", "FUNCTION \"Doc\" : Void\nVERSION : 0.1\nBEGIN\nEND_FUNCTION\n");
            Host.Write(root, "notes.txt", "not a block");
            var log = _host.UseLog("blocks");

            // Subfolders become groups below "A/B", so Sub and Sub/Deep turn into A/B/Sub and
            // A/B/Sub/Deep; notes.txt has no block extension and is skipped.
            plc.ImportBlocks(root, "A/B", GeneralImportOptions.Ignore);

            // Takes the text after the ": " that follows "Importing file" and keeps only its file
            // name.
            var imports = Host.ReadLog(log).Where(line => line.Contains("Importing file")).Select(line => Path.GetFileName(line.Substring(line.IndexOf(": ", line.IndexOf("Importing file")) + 2))).ToList();
            // Each of the six block files appears once and notes.txt not at all.
            Assert.Equal(new[] { "Calc.scl", "Doc.s7dcl", "Lib.scl", "Main.scl", "Main_DB.db", "Xml.xml" }, imports.OrderBy(n => n));
            // Lib comes before Calc, which calls it; Calc comes before Main, which calls it; Main
            // comes before Main_DB, which names Main as its block.
            Assert.True(imports.IndexOf("Lib.scl") < imports.IndexOf("Calc.scl"));
            Assert.True(imports.IndexOf("Calc.scl") < imports.IndexOf("Main.scl"));
            Assert.True(imports.IndexOf("Main.scl") < imports.IndexOf("Main_DB.db"));
            // Listing a group includes the blocks of its subgroups: A/B also shows Calc and Xml
            // from Sub.
            Assert.Equal(new[] { "Calc", "Doc", "Lib", "Main", "Main_DB", "Xml" }, plc.GetProgramBlocks("A/B").Select(b => b.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "Calc", "Xml" }, plc.GetProgramBlocks("A/B/Sub").Select(b => b.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "Xml" }, plc.GetProgramBlocks("A/B/Sub/Deep").Select(b => b.GetName()));
        }

        [Fact]
        public void ImportBlocksWithoutDependenciesImportsEachFileOnceAndLeavesTheRestOut()
        {
            var plc = NewPlc("flat");
            var root = _host.NewFolder("flat-src");
            Host.Write(root, "One.scl", "FUNCTION \"One\" : Void\nVAR_INPUT\n  x : Int;\nEND_VAR\nBEGIN\nEND_FUNCTION\n");
            Host.Write(root, "Two.xml", Element("SW.Blocks.FC", "Two"));
            Host.Write(root, "Sub/One.scl", "FUNCTION \"OneAgain\" : Void\nVAR_INPUT\n  x : Int;\nEND_VAR\nBEGIN\nEND_FUNCTION\n");
            Host.Write(root, "Type.xml", Element("SW.Types.PlcStruct", "Type"));
            Host.Write(root, "Broken.xml", "<Document><Nothing/></Document>");
            Host.Write(root, "Lower.SCL", "FUNCTION \"Lower\" : Void\nBEGIN\nEND_FUNCTION\n");
            Host.Write(root, "Empty.s7dcl", "");
            var log = _host.UseLog("flat");

            // A null group path imports into the root.
            plc.ImportBlocks(root, null, GeneralImportOptions.Ignore);
            // A second run finds the blocks there and leaves them (no Override), the source name is free again.
            plc.ImportBlocks(root, null, GeneralImportOptions.Ignore);

            var lines = Host.ReadLog(log);
            // Only one of the two files named One.scl is imported per run, so two runs give two
            // lines; Sub/One.scl and its block OneAgain stay out.
            Assert.Equal(2, lines.Count(line => line.Contains("Importing file") && line.EndsWith("One.scl")));
            Assert.Equal(2, lines.Count(line => line.Contains("Importing file") && line.EndsWith("Two.xml")));
            // Lower.SCL with its uppercase extension is not imported, so Lower is missing.
            Assert.Equal(new[] { "One", "Two" }, plc.GetProgramBlocks("").Select(b => b.GetName()).OrderBy(n => n));
            // A PlcStruct document found during a block import becomes a user data type, not a
            // block.
            Assert.Equal(new[] { "Type" }, plc.GetUserDataTypes("").Select(t => t.GetName()));
            Assert.Empty(plc.GetExternalSources(""));
            // A document that holds no block is reported, not logged as imported.
            Assert.Equal(2, lines.Count(line => line.Contains("Import message: ") && line.Contains("holds no block")));
            Assert.DoesNotContain(lines, line => line.Contains("Successfully imported") && line.EndsWith("Empty.s7dcl"));
            // A missing source folder throws rather than importing nothing.
            Assert.Throws<DirectoryNotFoundException>(() => plc.ImportBlocks(Path.Combine(root, "missing"), null, GeneralImportOptions.Ignore));
        }

        [Fact]
        public void ImportPlcTagsMirrorsTheFoldersAndMapsIgnoreAndOverrideOnAnExistingTable()
        {
            var plc = NewPlc("tags");
            var root = _host.NewFolder("tags-src");
            Host.Write(root, "Motors.xml", TagTable("Motors", "Start"));
            // Area1 becomes the group Tags/Area1 below the target "Tags"; readme.txt is skipped.
            Host.Write(root, "Area1/Valves.xml", TagTable("Valves", "Open"));
            Host.Write(root, "readme.txt", "no tag table");
            var again = _host.NewFolder("tags-again");
            Host.Write(again, "Motors.xml", TagTable("Motors", "Stop"));

            plc.ImportPlcTags(root, "Tags", GeneralImportOptions.Ignore);
            // As with blocks, the parent group also lists the table of its subgroup.
            Assert.Equal(new[] { "Motors", "Valves" }, plc.GetPlcTagTables("Tags").Select(t => t.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "Valves" }, plc.GetPlcTagTables("Tags/Area1").Select(t => t.GetName()));

            plc.ImportPlcTags(again, "Tags", GeneralImportOptions.Ignore);
            // Ignore leaves the existing Motors table with its tag Start.
            Assert.Equal(new[] { "Start" }, Tags(plc, "Tags", "Motors"));
            plc.ImportPlcTags(again, "Tags", GeneralImportOptions.Override);
            // Override replaces the table, which now holds Stop.
            Assert.Equal(new[] { "Stop" }, Tags(plc, "Tags", "Motors"));
            Assert.Throws<DirectoryNotFoundException>(() => plc.ImportPlcTags(Path.Combine(root, "missing"), null, GeneralImportOptions.Ignore));
        }

        [Fact]
        public void ImportDataTypesImportsUdtXmlAndDocumentsIntoTheRootAndUserGroups()
        {
            var plc = NewPlc("types");
            var root = _host.NewFolder("types-src");
            Host.Write(root, "Point.udt", Udt("Point"));
            Host.Write(root, "Sub/Line.udt", Udt("Line"));
            Host.Write(root, "Sub/Xml.xml", Element("SW.Types.PlcStruct", "Xml"));
            Host.Write(root, "Sub/Doc.s7dcl", Udt("Doc"));
            // This source ends before END_TYPE, so its generation fails.
            Host.Write(root, "Sub/Bad.udt", "TYPE \"Bad\"\n");

            plc.ImportDataTypes(root, null, GeneralImportOptions.Ignore);
            // All four readable types arrive, whatever their extension (.udt, .xml, .s7dcl), and
            // the root also lists those of Sub; Bad is missing.
            Assert.Equal(new[] { "Doc", "Line", "Point", "Xml" }, plc.GetUserDataTypes("").Select(t => t.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "Doc", "Line", "Xml" }, plc.GetUserDataTypes("Sub").Select(t => t.GetName()).OrderBy(n => n));

            // Importing the Sub folder itself puts its files straight into "Target" rather than
            // into Target/Sub.
            plc.ImportDataTypes(Path.Combine(root, "Sub"), "Target", GeneralImportOptions.Override);
            Assert.Equal(new[] { "Doc", "Line", "Xml" }, plc.GetUserDataTypes("Target").Select(t => t.GetName()).OrderBy(n => n));
            // Only the source whose generation failed stays behind.
            Assert.Equal(new[] { "Bad.udt" }, plc.GetExternalSources("").Select(source => source.GetName()));
        }

        [Fact]
        public void ImportWatchTablesAndTechnologyObjectsMirrorTheFolders()
        {
            var plc = NewPlc("watch");
            var root = _host.NewFolder("watch-src");
            Host.Write(root, "W1.xml", Element("SW.WatchAndForceTables.PlcWatchTable", "W1"));
            Host.Write(root, "Sub/W2.xml", Element("SW.WatchAndForceTables.PlcWatchTable", "W2"));
            var objects = _host.NewFolder("to-src");
            Host.Write(objects, "Axis.xml", Element("SW.TechnologicalObjects.TechnologicalInstanceDB", "Axis"));
            Host.Write(objects, "Sub/Cam.xml", Element("SW.TechnologicalObjects.TechnologicalInstanceDB", "Cam"));
            // A file that is not XML among the technology objects does not stop that import; Axis
            // and Cam still arrive.
            Host.Write(objects, "Sub/Bad.xml", "no xml");

            plc.ImportWatchTables(root, "Watch", GeneralImportOptions.Ignore);
            plc.ImportTechnologyObjects(objects, null, GeneralImportOptions.Ignore);

            Assert.Equal(new[] { "W1", "W2" }, plc.GetPlcWatchTables("Watch").Select(t => t.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "W2" }, plc.GetPlcWatchTables("Watch/Sub").Select(t => t.GetName()));
            Assert.Equal(new[] { "Axis", "Cam" }, plc.GetTechnologyObjects("").Select(t => t.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "Cam" }, plc.GetTechnologyObjects("Sub").Select(t => t.GetName()));
            // A failing watch table file ends the whole import with the host's exception, which reaches a
            // caller that resolves the host's library, as a program that catches the host's exceptions does.
            Host.Write(root, "Bad.xml", "no xml");
            // Loads the host's library file from LibraryFilePath when an assembly named
            // Siemens.Engineering is asked for, so its exception type can be loaded.
            ResolveEventHandler resolve = (sender, args) => new AssemblyName(args.Name).Name == "Siemens.Engineering" ? Assembly.LoadFrom(_host.LibraryFilePath) : null;
            AppDomain.CurrentDomain.AssemblyResolve += resolve;
            try
            {
                // ThrowsAny is needed because the exception type is checked by name only, not by a
                // compile-time type.
                var refused = Assert.ThrowsAny<Exception>(() => plc.ImportWatchTables(root, "Other", GeneralImportOptions.Ignore));
                Assert.Equal("Siemens.Engineering.EngineeringException", refused.GetType().FullName);
                // The message names the file that failed.
                Assert.Contains("Bad.xml", refused.Message);
            }
            finally
            {
                // Removing the handler keeps other tests from resolving assemblies through it.
                AppDomain.CurrentDomain.AssemblyResolve -= resolve;
            }
        }

        [Fact]
        public void BlockGenCreatesTheBlocksOfAnExternalSourceOfTheProject()
        {
            // The project file gets a source "Gen.scl" the way the host keeps one.
            var project = _host.NewProjectWithDevices("Gen");
            Assert.Empty(project.GetPlcs().Single().GetExternalSources(""));
            // Reopen lets the test edit the project model: Single requires exactly one Composition
            // keyed "ExternalSources", which receives an Object of type PlcExternalSource with
            // Name, Extension and Text attributes.
            project = _host.Reopen(project, model => model.Descendants("Composition").Single(c => (string)c.Attribute("Key") == "ExternalSources").Add(
                new XElement("Object", new XAttribute("Type", "Siemens.Engineering.SW.ExternalSources.PlcExternalSource"),
                    Attribute("Name", "Gen.scl"), Attribute("Extension", ".scl"),
                    Attribute("Text", "FUNCTION \"GenFc\" : Void\nBEGIN\nEND_FUNCTION\nFUNCTION_BLOCK \"GenFb\"\nVAR\n  x : Int;\nEND_VAR\nBEGIN\nEND_FUNCTION_BLOCK\n"))));
            // The PLC has to be fetched again from the reopened project.
            var plc = project.GetPlcs().Single();

            var source = plc.GetExternalSources("").Single();
            Assert.Equal("Gen.scl", source.GetName());
            source.BlockGen();
            // Generating a second time adds no duplicates; each block exists once afterwards.
            source.BlockGen();

            // One source yields both its function and its function block.
            Assert.Equal(new[] { "GenFb", "GenFc" }, plc.GetProgramBlocks("").Select(b => b.GetName()).OrderBy(n => n));
        }

        private IPlc NewPlc(string name)
        {
            return _host.NewProjectWithDevices(name).GetPlcs().Single();
        }

        private static string[] Tags(IPlc plc, string folder, string table)
        {
            // Single throws if the folder holds no table of that name or more than one.
            return plc.GetPlcTagTables(folder).Single(t => t.GetName() == table).GetPlcTags().Select(t => t.GetName()).ToArray();
        }

        private static string TagTable(string name, string tag)
        {
            // One tag table with a single Bool tag in the composition "Tags", the same form for
            // every table these tests import.
            return $"<Document><SW.Tags.PlcTagTable ID=\"0\"><AttributeList><Name>{name}</Name></AttributeList><ObjectList>" +
                   $"<SW.Tags.PlcTag ID=\"1\" CompositionName=\"Tags\"><AttributeList><Name>{tag}</Name><DataTypeName>Bool</DataTypeName></AttributeList></SW.Tags.PlcTag>" +
                   "</ObjectList></SW.Tags.PlcTagTable></Document>";
        }

        internal static string Udt(string name)
        {
            // A STRUCT with one Int member x under VERSION 0.1, enough for a valid data type named
            // after the argument.
            return $"TYPE \"{name}\"\nVERSION : 0.1\n   STRUCT\n      x : Int;\n   END_STRUCT;\nEND_TYPE\n";
        }

        internal static string Element(string element, string name)
        {
            // The element name is the object's type path, for example "SW.Blocks.FC" or
            // "SW.Types.PlcStruct"; only the Name attribute is filled.
            return $"<Document><{element} ID=\"0\"><AttributeList><Name>{name}</Name></AttributeList></{element}></Document>";
        }

        private static XElement Attribute(string name, string value)
        {
            // Builds a string attribute in the form the project model stores, as used by the
            // BlockGen test.
            return new XElement("Attribute", new XAttribute("Name", name), new XAttribute("Type", "System.String"), value);
        }
    }
}
