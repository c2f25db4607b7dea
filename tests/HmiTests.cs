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

        private IProject _project;

        public HmiTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void ListsTheFixedComfortObjectsAndWhatUnifiedLacks()
        {
            var (comfort, unified) = Hmis("HmiList");

            Assert.Equal(new[] { "Left", "Right", "Top", "Bottom" }, comfort.GetSlideInScreens().Select(s => s.GetName()));
            Assert.Equal("Top", Assert.Single(comfort.GetSlideInScreens("Top")).GetName());
            Assert.Empty(comfort.GetSlideInScreens("top"));
            Assert.Equal("ScreenGlobalElements", comfort.GetGlobalScreenElements().GetName());
            Assert.Equal("ScreenOverview", comfort.GetScreenOverview().GetName());
            Assert.Empty(comfort.GetScreens());
            Assert.Empty(comfort.GetHmiTagTables());
            Assert.Empty(comfort.GetAlarms());
            Assert.Empty(comfort.GetAlarmClasses());
            // A folder that does not exist is walked as a null folder.
            Assert.Throws<OpennessAccessException>(() => comfort.GetScreens("Missing"));

            Assert.Empty(unified.GetSlideInScreens());
            Assert.Null(unified.GetGlobalScreenElements());
            Assert.Null(unified.GetScreenOverview());
            Assert.Empty(unified.GetCycles());
            Assert.Empty(unified.GetGraphicLists());
            Assert.Empty(unified.GetHmiTagTables("Missing"));
        }

        [Fact]
        public void ListsTheUnifiedScreensConnectionsAndAlarmsOfASavedProject()
        {
            _project = _host.NewProjectWithDevices("HmiSaved");
            _project.Save();
            _project.Close();
            _project = null;
            var file = Directory.GetFiles(_host.Root, "HmiSaved.ap21", SearchOption.AllDirectories).Single();
            var project = XDocument.Load(file);
            var software = project.Descendants("Object").Single(o => (string)o.Attribute("Type") == "Siemens.Engineering.HmiUnified.HmiSoftware");
            software.Add(
                Unified("Screens", "UI.Screens.HmiScreen", "Home"),
                Unified("ScreenGroups", "UI.ScreenGroup.HmiScreenGroup", "Plant", Unified("Screens", "UI.Screens.HmiScreen", "Tank")),
                Unified("Connections", "HmiConnections.HmiConnection", "PLC_Link"),
                Unified("DiscreteAlarms", "HmiAlarm.HmiDiscreteAlarm", "Door"),
                Unified("AnalogAlarms", "HmiAlarm.HmiAnalogAlarm", "High"),
                Unified("AlarmClasses", "HmiAlarm.HmiAlarmClass", "Errors"));
            project.Save(file);
            _project = _host.Portal.OpenProject(file);
            var unified = _project.GetHmis().Single(h => h.GetName() == "HMI_2");

            Assert.Equal(new[] { "Home", "Tank" }, unified.GetScreens().Select(s => s.GetName()));
            Assert.Equal("Tank", Assert.Single(unified.GetScreens("Plant")).GetName());
            var connection = Assert.Single(unified.GetConnections());
            Assert.Equal("PLC_Link", connection.GetName());
            Assert.Equal(new[] { "High", "Door" }, unified.GetAlarms().Select(a => a.GetName()));
            Assert.Equal("Errors", Assert.Single(unified.GetAlarmClasses()).GetName());

            // What the code says a Unified HMI can't export: screens as XML, connections (logged, no file), alarms.
            var output = _host.NewFolder("unified-export");
            Assert.Throws<NotSupportedException>(() => unified.GetScreens().First().Export(output, GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, false));
            connection.Export(output, GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, false);
            Assert.Empty(Directory.GetFiles(output));
            Assert.Throws<NotImplementedException>(() => unified.GetAlarms().First().Export(output, GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, false));
        }

        [Fact]
        public void ImportsComfortTagTablesFromAFolderTree()
        {
            var (comfort, _) = Hmis("HmiTags");
            var root = _host.NewFolder("comfort-tags");
            Write(Path.Combine(root, "Motors.xml"), TagTable("Motors", "Speed", "Run"));
            Write(Path.Combine(root, "Line", "Valves.xml"), TagTable("Valves", "V1"));
            File.WriteAllText(Path.Combine(root, "notes.txt"), "no tag table");

            comfort.ImportHmiTags(root, "Plant", GeneralImportOptions.Override);

            Assert.Equal(new[] { "Motors", "Valves" }, comfort.GetHmiTagTables().Select(t => t.GetName()).OrderBy(n => n));
            var valves = Assert.Single(comfort.GetHmiTagTables("Plant/Line"));
            Assert.Equal("Valves", valves.GetName());
            var motors = comfort.GetHmiTagTables("Plant").Single(t => t.GetName() == "Motors");
            Assert.Equal(new[] { "Speed", "Run" }, motors.GetHmiTags().Select(t => t.GetName()));
        }

        [Fact]
        public void ImportsUnifiedTagTablesIntoGroupsByFileName()
        {
            var (_, unified) = Hmis("HmiUnifiedTags");
            var root = _host.NewFolder("unified-tags");
            File.WriteAllText(Path.Combine(root, "Levels.hmi.yml"), "HmiTags:\n  - Name: \"Level1\"\n  - Name: \"Level2\"\n");
            Directory.CreateDirectory(Path.Combine(root, "Levels.hmi"));
            Directory.CreateDirectory(Path.Combine(root, "Pumps"));
            File.WriteAllText(Path.Combine(root, "Pumps", "Drives.hmi.yml"), "HmiTags:\n  - Name: \"Pump1\"\n");
            File.WriteAllText(Path.Combine(root, "Broken.hmi.yml"), "HmiScriptModules:\n  - Name: \"x\"\n");

            unified.ImportHmiTags(root, null, GeneralImportOptions.Override);

            Assert.Equal(new[] { "Broken", "Drives", "Levels" }, unified.GetHmiTagTables().Select(t => t.GetName()).OrderBy(n => n));
            Assert.Empty(unified.GetHmiTagTables().Single(t => t.GetName() == "Broken").GetHmiTags());
            Assert.Equal(new[] { "Level1", "Level2" }, unified.GetHmiTagTables().Single(t => t.GetName() == "Levels").GetHmiTags().Select(t => t.GetName()));
            var drives = Assert.Single(unified.GetHmiTagTables("Pumps"));
            Assert.Equal("Pump1", Assert.Single(drives.GetHmiTags()).GetName());

            unified.ImportHmiTags(Path.Combine(root, "Pumps"), "Area/Pumps", GeneralImportOptions.Override);
            Assert.Equal("Drives", Assert.Single(unified.GetHmiTagTables("Area/Pumps")).GetName());
        }

        [Fact]
        public void ExportsHmiObjectsSoThatAnotherHmiImportsThem()
        {
            var (comfort, unified) = Hmis("HmiExport");
            var input = _host.NewFolder("export-input");
            Write(Path.Combine(input, "Motors.xml"), TagTable("Motors", "Speed"));
            comfort.ImportHmiTags(input, "Plant", GeneralImportOptions.Override);
            File.WriteAllText(Path.Combine(input, "Levels.hmi.yml"), "HmiTags:\n  - Name: \"Level1\"\n");
            unified.ImportHmiTags(input, null, GeneralImportOptions.Override);
            var documents = _host.NewFolder("export-documents");
            File.WriteAllText(Path.Combine(documents, "Helpers.hmi.yml"), "HmiScriptModules:\n  - Name: \"Helpers\"\n    Code: \"x = 1\"\n");
            unified.ImportHmiScripts(documents, null, GeneralImportOptions.Override);
            File.Delete(Path.Combine(documents, "Helpers.hmi.yml"));
            File.WriteAllText(Path.Combine(documents, "Modes.hmi.yml"), "HmiTextLists:\n  - Name: \"Modes\"\n");
            unified.ImportHmiTextLists(documents, GeneralImportOptions.Override);

            var output = _host.NewFolder("export-output");
            comfort.GetHmiTagTables().Single().Export(Path.Combine(output, "tags"), GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, true);
            comfort.GetSlideInScreens("Left").Single().Export(Path.Combine(output, "slideins"), GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, false);
            var globalElements = comfort.GetGlobalScreenElements();
            globalElements.Export(output, GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, true);
            var levels = unified.GetHmiTagTables().Single(t => t.GetName() == "Levels");
            levels.Export(Path.Combine(output, "unified"), GeneralExportFormats.SourceAndXML, GeneralExportOptions.WithDefaults, false);
            Assert.Single(unified.GetScripts()).Export(Path.Combine(output, "scripts"), GeneralExportFormats.SourceAndXML, GeneralExportOptions.WithDefaults, false);
            Assert.Single(unified.GetTextLists()).Export(Path.Combine(output, "texts"), GeneralExportFormats.SourceAndXML, GeneralExportOptions.WithDefaults, false);

            Assert.True(File.Exists(Path.Combine(output, "tags", "Plant", "Motors.xml")));
            Assert.True(File.Exists(Path.Combine(output, "slideins", "Left.xml")));
            Assert.True(File.Exists(Path.Combine(output, "ScreenGlobalElements.xml")));
            Assert.Contains("Level1", File.ReadAllText(Path.Combine(output, "unified", "Levels.hmi.yml")));
            Assert.Contains("x = 1", File.ReadAllText(Path.Combine(output, "scripts", "Helpers.hmi.yml")));
            Assert.True(File.Exists(Path.Combine(output, "texts", "Modes.hmi.yml")));
            Assert.Throws<NotSupportedException>(() => levels.Export(output, GeneralExportFormats.UserXML, GeneralExportOptions.WithDefaults, false));
            Assert.Throws<NotSupportedException>(() => globalElements.Export(output, GeneralExportFormats.SourceAndXML, GeneralExportOptions.WithDefaults, false));

            var (comfort2, unified2) = Hmis("HmiExportTarget");
            comfort2.ImportHmiTags(Path.Combine(output, "tags"), null, GeneralImportOptions.Override);
            comfort2.ImportGlobalElements(Path.Combine(output, "ScreenGlobalElements.xml"), GeneralImportOptions.Override);
            comfort2.ImportHmiSlideInScreens(Path.Combine(output, "slideins"), GeneralImportOptions.Override);
            unified2.ImportHmiTags(Path.Combine(output, "unified"), null, GeneralImportOptions.Override);
            unified2.ImportHmiScripts(Path.Combine(output, "scripts"), null, GeneralImportOptions.Override);
            unified2.ImportHmiTextLists(Path.Combine(output, "texts"), GeneralImportOptions.Override);

            Assert.Equal("Speed", Assert.Single(Assert.Single(comfort2.GetHmiTagTables("Plant")).GetHmiTags()).GetName());
            Assert.Equal(4, comfort2.GetSlideInScreens().Count);
            Assert.Equal("Level1", Assert.Single(unified2.GetHmiTagTables().Single(t => t.GetName() == "Levels").GetHmiTags()).GetName());
            Assert.Equal("x = 1", Assert.Single(unified2.GetScripts()).GetProperty("Code"));
            Assert.Equal("Modes", Assert.Single(unified2.GetTextLists()).GetName());
        }

        [Fact]
        public void ImportsComfortScreensPopupsTemplatesSlideInsGlobalElementsAndOverview()
        {
            var (comfort, unified) = Hmis("HmiScreens");
            var screens = _host.NewFolder("screens");
            Write(Path.Combine(screens, "Start.xml"), Obj("Screen.Screen", "Start"));
            Write(Path.Combine(screens, "Area", "Tank.xml"), Obj("Screen.Screen", "Tank"));
            var popups = _host.NewFolder("popups");
            Write(Path.Combine(popups, "Confirm.xml"), Obj("Screen.ScreenPopup", "Confirm"));
            var templates = _host.NewFolder("templates");
            Write(Path.Combine(templates, "Frame.xml"), Obj("Screen.ScreenTemplate", "Frame"));
            var slideins = _host.NewFolder("slideins");
            Write(Path.Combine(slideins, "Bottom.xml"), Obj("Screen.ScreenSlidein", "Bottom", "<Attribute Name=\"SlideinType\" Type=\"Siemens.Engineering.Hmi.Screen.SlideinType\">Bottom</Attribute><Attribute Name=\"Color\" Type=\"System.String\">Blue</Attribute>"));
            var single = _host.NewFolder("single");
            Write(Path.Combine(single, "Overview.xml"), "<Object Type=\"Siemens.Engineering.Hmi.Screen.ScreenOverview\"/>");

            comfort.ImportHmiScreens(screens, "Main", GeneralImportOptions.Override);
            comfort.ImportHmiPopupScreens(popups, "Main", GeneralImportOptions.Override);
            comfort.ImportHmiTemplateScreens(templates, "Main", GeneralImportOptions.Override);
            comfort.ImportHmiSlideInScreens(slideins, GeneralImportOptions.Override);
            comfort.ImportScreenOverview(Path.Combine(single, "Overview.xml"), GeneralImportOptions.Override);
            unified.ImportHmiScreens(screens, null, GeneralImportOptions.Override);

            Assert.Equal(new[] { "Confirm", "Frame", "Start", "Tank" }, comfort.GetScreens().Select(s => s.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "Start", "Tank", "Confirm", "Frame" }, comfort.GetScreens("Main").Select(s => s.GetName()));
            // The path is looked up in the screen, popup and template trees alike.
            Assert.Throws<OpennessAccessException>(() => comfort.GetScreens("Main/Area"));
            Assert.Equal("Blue", comfort.GetSlideInScreens("Bottom").Single().GetProperty("Color"));
            Assert.Equal(4, comfort.GetSlideInScreens().Count);
            Assert.Equal("ScreenOverview", comfort.GetScreenOverview().GetName());
            Assert.Empty(unified.GetScreens());

            // A file that holds no slide-in stops the import; an already imported name needs Override.
            File.WriteAllText(Path.Combine(slideins, "Bottom.xml"), "no xml");
            Assert.Throws<OpennessAccessException>(() => comfort.ImportHmiSlideInScreens(slideins, GeneralImportOptions.Override));
            comfort.ImportHmiScreens(screens, "Main", GeneralImportOptions.Ignore);
            Assert.Equal(4, comfort.GetScreens("Main").Count);
            Assert.Throws<OpennessAccessException>(() => comfort.ImportGlobalElements(Path.Combine(single, "missing.xml"), GeneralImportOptions.Override));
        }

        [Fact]
        public void ImportsScriptsTextListsGraphicListsConnectionsAndCycles()
        {
            var (comfort, unified) = Hmis("HmiF5");
            var scripts = _host.NewFolder("vbscripts");
            Write(Path.Combine(scripts, "Init.xml"), Obj("RuntimeScripting.VBScript", "Init"));
            Write(Path.Combine(scripts, "Tools", "Calc.xml"), Obj("RuntimeScripting.VBScript", "Calc"));
            var texts = _host.NewFolder("textlists");
            Write(Path.Combine(texts, "States.xml"), Obj("TextGraphicList.TextList", "States"));
            var graphics = _host.NewFolder("graphiclists");
            Write(Path.Combine(graphics, "Lamps.xml"), Obj("TextGraphicList.GraphicList", "Lamps"));
            var connections = _host.NewFolder("connections");
            Write(Path.Combine(connections, "PlcLink.xml"), Obj("Communication.Connection", "PlcLink"));
            var cycles = _host.NewFolder("cycles");
            Write(Path.Combine(cycles, "Fast.xml"), Obj("Cycle.Cycle", "Fast"));
            Write(Path.Combine(cycles, "Slow.xml"), Obj("Cycle.Cycle", "Slow"));

            comfort.ImportHmiScripts(scripts, "Lib", GeneralImportOptions.Override);
            comfort.ImportHmiTextLists(texts, GeneralImportOptions.Override);
            comfort.ImportHmiGraphicLists(graphics, GeneralImportOptions.Override);
            comfort.ImportHmiConnections(connections, GeneralImportOptions.Override);
            comfort.ImportHmiCycles(cycles, GeneralImportOptions.Override);

            Assert.Equal(new[] { "Calc", "Init" }, comfort.GetScripts().Select(s => s.GetName()).OrderBy(n => n));
            Assert.Equal(new[] { "Calc" }, comfort.GetScripts("Lib/Tools").Select(s => s.GetName()));
            Assert.Equal("States", Assert.Single(comfort.GetTextLists()).GetName());
            Assert.Equal("Lamps", Assert.Single(comfort.GetGraphicLists()).GetName());
            Assert.Equal("PlcLink", Assert.Single(comfort.GetConnections()).GetName());
            Assert.Equal(new[] { "Fast", "Slow" }, comfort.GetCycles().Select(c => c.GetName()).OrderBy(n => n));

            var unifiedInput = _host.NewFolder("unified-f5");
            File.WriteAllText(Path.Combine(unifiedInput, "Helpers.hmi.yml"), "HmiScriptModules:\n  - Name: \"Helpers\"\n");
            var unifiedTexts = _host.NewFolder("unified-texts");
            File.WriteAllText(Path.Combine(unifiedTexts, "Modes.hmi.yml"), "HmiTextLists:\n  - Name: \"Modes\"\n");
            File.WriteAllText(Path.Combine(unifiedTexts, "Lib.TextLibrary.hmi.yml"), "not a text list");
            unified.ImportHmiScripts(unifiedInput, null, GeneralImportOptions.Override);
            unified.ImportHmiTextLists(unifiedTexts, GeneralImportOptions.Override);
            unified.ImportHmiCycles(cycles, GeneralImportOptions.Override);
            unified.ImportHmiConnections(connections, GeneralImportOptions.Override);
            unified.ImportHmiGraphicLists(graphics, GeneralImportOptions.Override);

            Assert.Equal("Helpers", Assert.Single(unified.GetScripts()).GetName());
            Assert.Equal("Modes", Assert.Single(unified.GetTextLists()).GetName());
            Assert.Empty(unified.GetConnections());

            // The first file that is no cycle stops the import.
            File.WriteAllText(Path.Combine(cycles, "A.xml"), "<Document/>");
            Assert.Throws<OpennessAccessException>(() => comfort.ImportHmiCycles(cycles, GeneralImportOptions.Override));
        }

        public void Dispose()
        {
            _project?.Close();
        }

        private (IHmi Comfort, IHmi Unified) Hmis(string name)
        {
            _project?.Close();
            _project = _host.NewProjectWithDevices(name);
            var hmis = _project.GetHmis();
            return (hmis.Single(h => h.GetName() == "HMI_1"), hmis.Single(h => h.GetName() == "HMI_2"));
        }

        private static string TagTable(string name, params string[] tags)
        {
            return Obj("Tag.TagTable", name,
                "<Composition Key=\"Tags\" Type=\"Siemens.Engineering.Hmi.Tag.TagComposition\">" +
                string.Concat(tags.Select(tag => Obj("Tag.Tag", tag))) + "</Composition>");
        }

        /// <summary>A composition of one Unified object in the stand-in's project file shape (types below Siemens.Engineering.HmiUnified).</summary>
        private static XElement Unified(string key, string type, string name, XElement inner = null)
        {
            var ns = "Siemens.Engineering.HmiUnified.";
            return new XElement("Composition", new XAttribute("Key", key), new XAttribute("Type", ns + type + "Composition"),
                new XElement("Object", new XAttribute("Type", ns + type),
                    new XElement("Attribute", new XAttribute("Name", "Name"), new XAttribute("Type", "System.String"), name), inner));
        }

        /// <summary>An object of the stand-in's Comfort export shape (type below Siemens.Engineering.Hmi).</summary>
        private static string Obj(string type, string name, string inner = "")
        {
            return $"<Object Type=\"Siemens.Engineering.Hmi.{type}\"><Attribute Name=\"Name\" Type=\"System.String\">{name}</Attribute>{inner}</Object>";
        }

        private static void Write(string path, string obj)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<Document>" + obj + "</Document>");
        }
    }
}
