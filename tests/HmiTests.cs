/*
 * Checks the Openness contract HMI interfaces against two panels of a new project: HMI_1 is
 * treated as the Comfort panel and HMI_2 as the Unified one. Each test writes its input files into
 * fresh folders using the small builders at the end (Obj, TagTable, Doc, Color, Unified). It then
 * runs the import methods and asserts on the Get* lists and on the files that export leaves
 * behind. Dispose calls Clean after every test, and Hmis calls it again before making its project.
 * The Host comes from the xUnit collection named after it, so tests in that collection don't run
 * in parallel with each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Xunit;

namespace Openness.Tests
{
    [Collection(nameof(Host))]
    public class HmiTests : IDisposable
    {
        private readonly Host _host;

        public HmiTests(Host host)
        {
            _host = host;
        }

        /// <summary>
        /// xUnit builds a new HmiTests for every test and disposes it afterwards, so Clean runs
        /// once per test.
        /// </summary>
        public void Dispose() => _host.Clean();

        /// <summary>
        /// Reopen passes the project model XML to the callback. The callback finds the one
        /// HmiUnified.HmiSoftware object and appends six compositions, with screen Tank nested in
        /// screen group Plant; Single fails unless exactly one such object exists.
        /// </summary>
        [Fact]
        public void ListsTheComfortAndUnifiedObjectsAsEachHmiKindHoldsThem()
        {
            // The project file gets Unified screens, connections and alarms the way the host keeps them.
            var project = _host.Reopen(_host.NewProjectWithDevices("HmiList"), model => model.Descendants("Object")
                .Single(o => (string)o.Attribute("Type") == "Siemens.Engineering.HmiUnified.HmiSoftware").Add(
                    Unified("Screens", "UI.Screens.HmiScreen", "Home"),
                    Unified("ScreenGroups", "UI.ScreenGroup.HmiScreenGroup", "Plant", Unified("Screens", "UI.Screens.HmiScreen", "Tank")),
                    Unified("Connections", "HmiConnections.HmiConnection", "PLC_Link"),
                    Unified("DiscreteAlarms", "HmiAlarm.HmiDiscreteAlarm", "Door"),
                    Unified("AnalogAlarms", "HmiAlarm.HmiAnalogAlarm", "High"),
                    Unified("AlarmClasses", "HmiAlarm.HmiAlarmClass", "Errors")));
            // Single fails if a panel name is missing or appears twice.
            var comfort = project.GetHmis().Single(h => h.GetName() == "HMI_1");
            var unified = project.GetHmis().Single(h => h.GetName() == "HMI_2");

            // The Comfort panel lists its four slide-ins in the order Left, Right, Top, Bottom
            // without any import. "Top" matches one of them and "top" matches none, so the name
            // filter is case-sensitive.
            Assert.Equal(new[] { "Left", "Right", "Top", "Bottom" }, comfort.GetSlideInScreens().Select(s => s.GetName()));
            Assert.Equal("Top", Assert.Single(comfort.GetSlideInScreens("Top")).GetName());
            Assert.Empty(comfort.GetSlideInScreens("top"));
            Assert.Equal("ScreenGlobalElements", comfort.GetGlobalScreenElements().GetName());
            Assert.Equal("ScreenOverview", comfort.GetScreenOverview().GetName());
            // An unknown screen path gives an empty list rather than an exception.
            Assert.Empty(comfort.GetAlarms());
            Assert.Empty(comfort.GetAlarmClasses());
            Assert.Empty(comfort.GetScreens("Missing"));

            // GetScreens without a path flattens the groups: Home at the top level, then Tank from
            // group Plant. GetScreens("Plant") narrows the list to that group.
            Assert.Equal(new[] { "Home", "Tank" }, unified.GetScreens().Select(s => s.GetName()));
            Assert.Equal("Tank", Assert.Single(unified.GetScreens("Plant")).GetName());
            var connection = Assert.Single(unified.GetConnections());
            Assert.Equal("PLC_Link", connection.GetName());
            // High comes before Door even though the discrete alarm composition was added first,
            // so analog alarms are listed ahead of discrete ones.
            Assert.Equal(new[] { "High", "Door" }, unified.GetAlarms().Select(a => a.GetName()));
            Assert.Equal("Errors", Assert.Single(unified.GetAlarmClasses()).GetName());
            Assert.Empty(unified.GetSlideInScreens());
            // On a Unified panel, global screen elements and the screen overview are null rather
            // than empty objects.
            Assert.Null(unified.GetGlobalScreenElements());
            Assert.Null(unified.GetScreenOverview());
            Assert.Empty(unified.GetCycles());
            Assert.Empty(unified.GetGraphicLists());
            Assert.Empty(unified.GetHmiTagTables("Missing"));

            // What the code says a Unified HMI can't export: screens as XML, connections, alarms.
            var output = _host.NewFolder("unified-export");
            // Both NotSupportedException calls must fail before writing anything, which the empty
            // folder check then confirms; the alarm export instead throws NotImplementedException.
            Assert.Throws<NotSupportedException>(() => unified.GetScreens().First().Export(output, GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, false));
            Assert.Throws<NotSupportedException>(() => connection.Export(output, GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, false));
            Assert.Empty(Directory.GetFiles(output));
            Assert.Throws<NotImplementedException>(() => unified.GetAlarms().First().Export(output, GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, false));
        }

        [Fact]
        public void ImportsComfortTagTablesFromXmlAndUnifiedOnesFromYamlIntoGroups()
        {
            var (comfort, unified) = Hmis("HmiTags");
            var root = _host.NewFolder("comfort-tags");
            // Valves.xml sits in subfolder Line, and notes.txt holds no XML.
            Host.Write(root, "Motors.xml", Doc(TagTable("Motors", "Speed", "Run")));
            Host.Write(root, "Line/Valves.xml", Doc(TagTable("Valves", "V1")));
            Host.Write(root, "notes.txt", "no tag table");

            // Under group Plant, the subfolder Line becomes group Plant/Line. The text file adds
            // no table, because only Motors and Valves show up.
            comfort.ImportHmiTags(root, "Plant", GeneralImportOptions.Override);

            // The names are sorted so the check doesn't depend on the listing order across groups.
            Assert.Equal(new[] { "Motors", "Valves" }, comfort.GetHmiTagTables().Select(t => t.GetName()).OrderBy(n => n));
            var valves = Assert.Single(comfort.GetHmiTagTables("Plant/Line"));
            Assert.Equal("Valves", valves.GetName());
            Assert.Empty(comfort.GetHmiTagTables("Missing"));
            var motors = comfort.GetHmiTagTables("Plant").Single(t => t.GetName() == "Motors");
            // Tags keep the order of the file, Speed before Run.
            Assert.Equal(new[] { "Speed", "Run" }, motors.GetHmiTags().Select(t => t.GetName()));

            root = _host.NewFolder("unified-tags");
            // The table name is the file name before ".hmi.yml". The empty folder Levels.hmi
            // beside the file adds no table, since only three tables result.
            Host.Write(root, "Levels.hmi.yml", "HmiTags:\n  - Name: \"Level1\"\n  - Name: \"Level2\"\n");
            Directory.CreateDirectory(Path.Combine(root, "Levels.hmi"));
            Host.Write(root, "Pumps/Drives.hmi.yml", "HmiTags:\n  - Name: \"Pump1\"\n");
            // This file holds script modules, not tags, yet it still yields a table Broken with no
            // tags.
            Host.Write(root, "Broken.hmi.yml", "HmiScriptModules:\n  - Name: \"x\"\n");

            // With a null group the top-level files land at the root, and subfolder Pumps becomes
            // group Pumps.
            unified.ImportHmiTags(root, null, GeneralImportOptions.Override);

            Assert.Equal(new[] { "Broken", "Drives", "Levels" }, unified.GetHmiTagTables().Select(t => t.GetName()).OrderBy(n => n));
            Assert.Empty(unified.GetHmiTagTables().Single(t => t.GetName() == "Broken").GetHmiTags());
            Assert.Equal(new[] { "Level1", "Level2" }, unified.GetHmiTagTables().Single(t => t.GetName() == "Levels").GetHmiTags().Select(t => t.GetName()));
            var drives = Assert.Single(unified.GetHmiTagTables("Pumps"));
            Assert.Equal("Pump1", Assert.Single(drives.GetHmiTags()).GetName());
            drives.GetHmiTags().Single().Delete();
            Assert.Empty(drives.GetHmiTags());

            // Importing the Pumps folder itself under "Area/Pumps" puts Drives in that nested
            // group, with the slash read as a path.
            unified.ImportHmiTags(Path.Combine(root, "Pumps"), "Area/Pumps", GeneralImportOptions.Override);
            Assert.Equal("Drives", Assert.Single(unified.GetHmiTagTables("Area/Pumps")).GetName());
        }

        [Fact]
        public void ExportsComfortObjectsAsXmlAndUnifiedOnesAsDocuments()
        {
            var (comfort, unified) = Hmis("HmiExport");
            var input = _host.NewFolder("export-input");
            Host.Write(input, "Motors.xml", Doc(TagTable("Motors", "Speed")));
            comfort.ImportHmiTags(input, "Plant", GeneralImportOptions.Override);
            Host.Write(input, "Levels.hmi.yml", "HmiTags:\n  - Name: \"Level1\"\n");
            unified.ImportHmiTags(input, null, GeneralImportOptions.Override);
            var documents = _host.NewFolder("export-documents");
            Host.Write(documents, "Helpers.hmi.yml", "HmiScriptModules:\n  - Name: \"Helpers\"\n    Code: \"x = 1\"\n");
            unified.ImportHmiScripts(documents, null, GeneralImportOptions.Override);
            // Helpers.hmi.yml is deleted after its import, so the text list import from the same
            // folder reads only Modes.hmi.yml.
            File.Delete(Path.Combine(documents, "Helpers.hmi.yml"));
            Host.Write(documents, "Modes.hmi.yml", "HmiTextLists:\n  - Name: \"Modes\"\n");
            unified.ImportHmiTextLists(documents, GeneralImportOptions.Override);

            var output = _host.NewFolder("export-output");
            // With the flag true, the tag table lands in tags/Plant/Motors.xml, under the name of
            // its group.
            comfort.GetHmiTagTables().Single().Export(Path.Combine(output, "tags"), GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, true);
            comfort.GetSlideInScreens("Left").Single().Export(Path.Combine(output, "slideins"), GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, false);
            var globalElements = comfort.GetGlobalScreenElements();
            globalElements.Export(output, GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, true);
            var levels = unified.GetHmiTagTables().Single(t => t.GetName() == "Levels");
            // SourceAndXML writes a Unified object as a .hmi.yml document named after it, checked
            // below.
            levels.Export(Path.Combine(output, "unified"), GeneralExportFormats.SourceAndXML, GeneralExportOptions.WithDefaults, false);
            Assert.Single(unified.GetScripts()).Export(Path.Combine(output, "scripts"), GeneralExportFormats.SourceAndXML, GeneralExportOptions.WithDefaults, false);
            Assert.Single(unified.GetTextLists()).Export(Path.Combine(output, "texts"), GeneralExportFormats.SourceAndXML, GeneralExportOptions.WithDefaults, false);

            Assert.True(File.Exists(Path.Combine(output, "tags", "Plant", "Motors.xml")));
            Assert.True(File.Exists(Path.Combine(output, "slideins", "Left.xml")));
            Assert.True(File.Exists(Path.Combine(output, "ScreenGlobalElements.xml")));
            Assert.Contains("Level1", File.ReadAllText(Path.Combine(output, "unified", "Levels.hmi.yml")));
            Assert.Contains("x = 1", File.ReadAllText(Path.Combine(output, "scripts", "Helpers.hmi.yml")));
            Assert.True(File.Exists(Path.Combine(output, "texts", "Modes.hmi.yml")));
            // Each kind refuses the other's format: a Unified tag table with UserXML, and Comfort
            // global elements with SourceAndXML.
            Assert.Throws<NotSupportedException>(() => levels.Export(output, GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, false));
            Assert.Throws<NotSupportedException>(() => globalElements.Export(output, GeneralExportFormats.SourceAndXML, GeneralExportOptions.WithDefaults, false));
        }

        [Fact]
        public void ImportsComfortScreensPopupsTemplatesSlideInsGlobalElementsAndOverview()
        {
            var (comfort, unified) = Hmis("HmiScreens");
            var screens = _host.NewFolder("screens");
            Host.Write(screens, "Start.xml", Doc(Obj("Screen.Screen", "Start")));
            Host.Write(screens, "Area/Tank.xml", Doc(Obj("Screen.Screen", "Tank")));
            var popups = _host.NewFolder("popups");
            Host.Write(popups, "Confirm.xml", Doc(Obj("Screen.ScreenPopup", "Confirm")));
            var templates = _host.NewFolder("templates");
            Host.Write(templates, "Frame.xml", Doc(Obj("Screen.ScreenTemplate", "Frame")));
            var slideins = _host.NewFolder("slideins");
            // The slide-in file names its SlideinType and a Color. Bottom already exists among the
            // four slide-ins, so with Override the import updates it: the count stays 4 and Color
            // becomes Blue.
            Host.Write(slideins, "Bottom.xml", Doc(Obj("Screen.ScreenSlidein", "Bottom", "<Attribute Name=\"SlideinType\" Type=\"Siemens.Engineering.Hmi.Screen.SlideinType\">Bottom</Attribute>" + Color("Blue"))));
            var single = _host.NewFolder("single");
            Host.Write(single, "Overview.xml", Doc(Obj("Screen.ScreenOverview", "Overview", Color("Gray"))));
            Host.Write(single, "Global.xml", Doc(Obj("Screen.ScreenGlobalElements", "Global", Color("Green"))));

            // Screens, popups and templates all go under path Main. GetScreens("Main") returns
            // them in the order screens, popups, templates, and GetScreens() without a path
            // includes all three kinds.
            comfort.ImportHmiScreens(screens, "Main", GeneralImportOptions.Override);
            comfort.ImportHmiPopupScreens(popups, "Main", GeneralImportOptions.Override);
            comfort.ImportHmiTemplateScreens(templates, "Main", GeneralImportOptions.Override);
            comfort.ImportHmiSlideInScreens(slideins, GeneralImportOptions.Override);
            comfort.ImportScreenOverview(Path.Combine(single, "Overview.xml"), GeneralImportOptions.Override);
            comfort.ImportGlobalElements(Path.Combine(single, "Global.xml"), GeneralImportOptions.Override);
            // The same Comfort XML folder imported into the Unified panel adds no screens.
            unified.ImportHmiScreens(screens, null, GeneralImportOptions.Override);

            Assert.Equal(new[] { "Confirm", "Frame", "Start", "Tank" }, comfort.GetScreens().Select(s => s.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "Start", "Tank", "Confirm", "Frame" }, comfort.GetScreens("Main").Select(s => s.GetName()));
            // The path is looked up in the screen, popup and template trees alike; Area is only in the screen tree.
            Assert.Equal("Tank", Assert.Single(comfort.GetScreens("Main/Area")).GetName());
            Assert.Equal("Blue", comfort.GetSlideInScreens("Bottom").Single().GetProperty("Color"));
            Assert.Equal(4, comfort.GetSlideInScreens().Count);
            Assert.Equal("Gray", comfort.GetScreenOverview().GetProperty("Color"));
            Assert.Equal("Green", comfort.GetGlobalScreenElements().GetProperty("Color"));
            Assert.Empty(unified.GetScreens());

            // A file that holds no slide-in stops the import; an already imported name needs Override.
            Host.Write(slideins, "Bottom.xml", "no xml");
            // The rewritten Bottom.xml is no XML, and the import throws OpennessAccessException.
            Assert.Throws<OpennessAccessException>(() => comfort.ImportHmiSlideInScreens(slideins, GeneralImportOptions.Override));
            // With Ignore, names that already exist are neither duplicated nor refused, so Main
            // still holds four screens.
            comfort.ImportHmiScreens(screens, "Main", GeneralImportOptions.Ignore);
            Assert.Equal(4, comfort.GetScreens("Main").Count);
            // A single-file import of a path that doesn't exist throws OpennessAccessException.
            Assert.Throws<OpennessAccessException>(() => comfort.ImportGlobalElements(Path.Combine(single, "missing.xml"), GeneralImportOptions.Override));
        }

        [Fact]
        public void ImportsScriptsTextListsGraphicListsConnectionsAndCycles()
        {
            var (comfort, unified) = Hmis("HmiF5");
            var scripts = _host.NewFolder("vbscripts");
            Host.Write(scripts, "Init.xml", Doc(Obj("RuntimeScripting.VBScript", "Init")));
            Host.Write(scripts, "Tools/Calc.xml", Doc(Obj("RuntimeScripting.VBScript", "Calc")));
            var texts = _host.NewFolder("textlists");
            Host.Write(texts, "States.xml", Doc(Obj("TextGraphicList.TextList", "States")));
            var graphics = _host.NewFolder("graphiclists");
            Host.Write(graphics, "Lamps.xml", Doc(Obj("TextGraphicList.GraphicList", "Lamps")));
            var connections = _host.NewFolder("connections");
            Host.Write(connections, "PlcLink.xml", Doc(Obj("Communication.Connection", "PlcLink")));
            var cycles = _host.NewFolder("cycles");
            Host.Write(cycles, "Fast.xml", Doc(Obj("Cycle.Cycle", "Fast")));
            Host.Write(cycles, "Slow.xml", Doc(Obj("Cycle.Cycle", "Slow")));

            // Subfolder Tools under Lib becomes script group Lib/Tools.
            comfort.ImportHmiScripts(scripts, "Lib", GeneralImportOptions.Override);
            comfort.ImportHmiTextLists(texts, GeneralImportOptions.Override);
            comfort.ImportHmiGraphicLists(graphics, GeneralImportOptions.Override);
            comfort.ImportHmiConnections(connections, GeneralImportOptions.Override);
            comfort.ImportHmiCycles(cycles, GeneralImportOptions.Override);

            Assert.Equal(new[] { "Calc", "Init" }, comfort.GetScripts().Select(s => s.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "Calc" }, comfort.GetScripts("Lib/Tools").Select(s => s.GetName()));
            // Comfort VB scripts refuse SourceAndXML export, as Comfort global elements do.
            Assert.Throws<NotSupportedException>(() => comfort.GetScripts().First().Export(_host.NewFolder("vb-documents"), GeneralExportFormats.SourceAndXML, GeneralExportOptions.WithDefaults, false));
            Assert.Equal("States", Assert.Single(comfort.GetTextLists()).GetName());
            Assert.Equal("Lamps", Assert.Single(comfort.GetGraphicLists()).GetName());
            Assert.Equal("PlcLink", Assert.Single(comfort.GetConnections()).GetName());
            Assert.Equal(new[] { "Fast", "Slow" }, comfort.GetCycles().Select(c => c.GetName()).OrderBy(n => n));

            var unifiedInput = _host.NewFolder("unified-f5");
            Host.Write(unifiedInput, "Helpers.hmi.yml", "HmiScriptModules:\n  - Name: \"Helpers\"\n");
            var unifiedTexts = _host.NewFolder("unified-texts");
            Host.Write(unifiedTexts, "Modes.hmi.yml", "HmiTextLists:\n  - Name: \"Modes\"\n");
            // This file neither adds a text list nor stops the import, since Modes remains the
            // only one.
            Host.Write(unifiedTexts, "Lib.TextLibrary.hmi.yml", "not a text list");
            unified.ImportHmiScripts(unifiedInput, null, GeneralImportOptions.Override);
            unified.ImportHmiTextLists(unifiedTexts, GeneralImportOptions.Override);
            // The Unified panel is given the Comfort XML folders for cycles, connections and
            // graphic lists. None of these imports throws, and connections stay empty.
            unified.ImportHmiCycles(cycles, GeneralImportOptions.Override);
            unified.ImportHmiConnections(connections, GeneralImportOptions.Override);
            unified.ImportHmiGraphicLists(graphics, GeneralImportOptions.Override);

            Assert.Equal("Helpers", Assert.Single(unified.GetScripts()).GetName());
            Assert.Equal("Modes", Assert.Single(unified.GetTextLists()).GetName());
            Assert.Empty(unified.GetConnections());

            // The first file that is no cycle stops the import.
            Host.Write(cycles, "A.xml", "<Document/>");
            // A bare Document root counts as no cycle, so the import throws even though Fast.xml
            // and Slow.xml beside it are valid.
            Assert.Throws<OpennessAccessException>(() => comfort.ImportHmiCycles(cycles, GeneralImportOptions.Override));
        }

        /// <summary>The two panels of a new project (the open one closed first).</summary>
        private (IHmi Comfort, IHmi Unified) Hmis(string name)
        {
            _host.Clean();
            var hmis = _host.NewProjectWithDevices(name).GetHmis();
            return (hmis.Single(h => h.GetName() == "HMI_1"), hmis.Single(h => h.GetName() == "HMI_2"));
        }

        private static string TagTable(string name, params string[] tags)
        {
            // The table object holds a Tags composition with one Tag.Tag per name, in order;
            // TagTable("Valves", "V1") gives a table Valves holding the single tag V1.
            return Obj("Tag.TagTable", name,
                "<Composition Key=\"Tags\" Type=\"Siemens.Engineering.Hmi.Tag.TagComposition\">" +
                string.Concat(tags.Select(tag => Obj("Tag.Tag", tag))) + "</Composition>");
        }

        /// <summary>A composition of one Unified object in the stand-in's project file shape (types below Siemens.Engineering.HmiUnified).</summary>
        private static XElement Unified(string key, string type, string name, XElement inner = null)
        {
            // The composition type is the object type plus "Composition": key Screens with type
            // UI.Screens.HmiScreen gives
            // Siemens.Engineering.HmiUnified.UI.Screens.HmiScreenComposition. A null inner is
            // dropped by XElement, so only a nested composition adds content.
            var ns = "Siemens.Engineering.HmiUnified.";
            return new XElement("Composition", new XAttribute("Key", key), new XAttribute("Type", ns + type + "Composition"),
                new XElement("Object", new XAttribute("Type", ns + type),
                    new XElement("Attribute", new XAttribute("Name", "Name"), new XAttribute("Type", "System.String"), name), inner));
        }

        /// <summary>An object of the stand-in's Comfort export shape (type below Siemens.Engineering.Hmi).</summary>
        private static string Obj(string type, string name, string inner = "")
        {
            // The name and the inner markup are inserted as raw text: Obj("Cycle.Cycle", "Fast")
            // gives an Object of type Siemens.Engineering.Hmi.Cycle.Cycle whose Name attribute is
            // Fast.
            return $"<Object Type=\"Siemens.Engineering.Hmi.{type}\"><Attribute Name=\"Name\" Type=\"System.String\">{name}</Attribute>{inner}</Object>";
        }

        private static string Color(string color)
        {
            // GetProperty("Color") reads this attribute back after the import.
            return $"<Attribute Name=\"Color\" Type=\"System.String\">{color}</Attribute>";
        }

        private static string Doc(string obj)
        {
            // Each import file holds exactly one object under a Document root.
            return "<Document>" + obj + "</Document>";
        }
    }
}
