/*
 * Tests device-level operations on projects created through Host: CAx export and import, listing
 * devices and modules, compile results, hardware upgrades, module descriptions, web server block
 * generation and SiVArc generation. Most tests start from NewProjectWithDevices, which imports the
 * default PLC_1, HMI_1 and HMI_2 from a generated AML file. GetDevices is reached by casting to
 * the implementation's Project type. Dispose calls Clean, so each test's project is closed unsaved
 * before the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Xunit;
using Impl = Siemens.TiaPortal.OpennessApi21_1.Implementations;

namespace Openness.Tests
{
    /// <summary>
    /// Shares the collection's single Host, so every test uses the same portal.
    /// </summary>
    [Collection(nameof(Host))]
    public class DeviceTests : IDisposable
    {
        private readonly Host _host;

        public DeviceTests(Host host)
        {
            _host = host;
        }

        /// <summary>
        /// Clean closes whichever project the portal holds, dropping this test's changes.
        /// </summary>
        public void Dispose() => _host.Clean();

        [Fact]
        public void CaxExportWritesTheDevicesThatAnImportCreatesInAnotherProject()
        {
            var folder = _host.NewFolder("cax");
            var aml = Path.Combine(folder, "plant.aml");
            var source = _host.NewProjectWithDevices("CaxSource");
            // Export returns true and writes both the AML file and the log.
            Assert.True(source.ExportCaxData(aml, Path.Combine(folder, "export.log")));
            // The source is closed before the second project is created, because Clean only closes
            // the one project that GetProject returns.
            source.Close();
            // Only elements with Kind Device are kept, and device items are left out. Document
            // order is preserved.
            var devices = XElement.Load(aml).Descendants("InternalElement").Where(e => (string)e.Attribute("Kind") == "Device");
            // The order matches the order in which Host's default device string lists them.
            Assert.Equal(new[] { "PLC_1", "HMI_1", "HMI_2" }, devices.Select(e => (string)e.Attribute("Name")));
            Assert.Contains("Exported device 'PLC_1'.", File.ReadAllLines(Path.Combine(folder, "export.log")));

            var target = _host.NewProject("CaxTarget");
            Assert.True(target.ImportCaxData(aml, Path.Combine(folder, "import.log")));
            // Single also checks that the import created exactly one PLC.
            Assert.Equal("PLC_1", target.GetPlcs().Single().GetName());
            Assert.Equal(new[] { "HMI_1", "HMI_2" }, target.GetHmis().Select(hmi => hmi.GetName()));
        }

        [Fact]
        public void CaxExportAndImportCheckTheirFilesFirst()
        {
            var project = _host.NewProject("CaxChecks");
            var folder = _host.NewFolder("caxchecks");
            var aml = Host.Write(folder, "present.aml", "<CAEXFile/>");
            var log = Host.Write(folder, "present.log", "");
            var newAml = Path.Combine(folder, "new.aml");
            var newLog = Path.Combine(folder, "new.log");

            // A blank path, whether whitespace here or empty below, counts as missing.
            Assert.Throws<ArgumentNullException>(() => project.ExportCaxData(" ", newLog));
            Assert.Throws<ArgumentNullException>(() => project.ImportCaxData(aml, ""));
            // Export will not overwrite an existing AML file.
            Assert.Throws<InvalidOperationException>(() => project.ExportCaxData(aml, newLog));
            // .xml is refused; the data file must be .aml.
            Assert.Throws<NotSupportedException>(() => project.ExportCaxData(Path.Combine(folder, "new.xml"), newLog));
            // An existing log is not overwritten either.
            Assert.Throws<InvalidOperationException>(() => project.ExportCaxData(newAml, log));
            Assert.Throws<NotSupportedException>(() => project.ExportCaxData(newAml, Path.Combine(folder, "new.txt")));
            // Import needs its AML file to exist.
            Assert.Throws<FileNotFoundException>(() => project.ImportCaxData(newAml, newLog));
            // A .log file is refused as import data.
            Assert.Throws<NotSupportedException>(() => project.ImportCaxData(log, newLog));
            // Like export, import refuses to reuse an existing log.
            Assert.Throws<InvalidOperationException>(() => project.ImportCaxData(aml, log));
            // None of the refused calls left a new file behind.
            Assert.False(File.Exists(newAml) || File.Exists(newLog));
        }

        [Fact]
        public void ListsDevicesWithTheirModulesPlcsAndHmis()
        {
            var project = _host.NewProjectWithDevices("Lists");
            // A device in a group, whose CPU sits one level below its first module.
            _host.ImportCax(project, "<InternalElement Name=\"Line\" Kind=\"DeviceGroup\"><InternalElement Name=\"Station\" Kind=\"Device\">" +
                Host.Item("Rack", "6ES7 521-1BH00-0AB0/V2.0", Host.Item("PLC_2", "6ES7 511-1AK02-0AB0/V2.0")) + "</InternalElement></InternalElement>");

            var devices = ((Impl.Project)project).GetDevices();
            // Station sits inside the Line group, but it is still listed, after the three default
            // devices.
            Assert.Equal(new[] { "PLC_1", "HMI_1", "HMI_2", "Station" }, devices.Select(device => device.GetName()));
            Assert.Equal("PLC_1", devices[0].GetModules().Single().GetName());
            // Modules are listed parent first: Rack, then PLC_2, which sits one level below it.
            Assert.Equal(new[] { "Rack", "PLC_2" }, devices[3].GetModules().Select(module => module.GetName()));
            // PLC_2 is found even though it is nested in a group and under a rack module.
            Assert.Equal(new[] { "PLC_1", "PLC_2" }, project.GetPlcs().Select(plc => plc.GetName()));
            // Comfort and Unified are told apart per panel, matching how HMI_1 and HMI_2 were
            // imported.
            Assert.Equal(new[] { "HMI_1:Comfort", "HMI_2:Unified" }, project.GetHmis().Select(hmi => hmi.GetName() + ":" + hmi.GetHmiType()));
        }

        [Fact]
        public void CompileResultsNameWhatWasCompiledAndCarryItsState()
        {
            var project = _host.NewProjectWithDevices("Compile");
            var plc = project.GetPlcs().Single();
            var sources = _host.NewFolder("sources");
            // Calc calls a block named Missing that does not exist yet, so compiling must fail.
            Host.Write(sources, "Calc.scl", "FUNCTION \"Calc\" : Void\nBEGIN\n  \"Missing\"();\nEND_FUNCTION\n");
            // The empty group name is used for both import and listing, so both address the same
            // block group.
            plc.ImportBlocks(sources, "", GeneralImportOptions.Override);
            var block = plc.GetProgramBlocks("").Single();

            var software = plc.CompileSoftware();
            Assert.Equal(ReturnCode.Error, software.GetResultState());
            // Messages read device > path > text.
            Assert.Contains("PLC_1 > BlockGroup/Blocks[Calc] > Error: 'Calc' could not be compiled.", software.GetErrors());
            Assert.False(block.IsConsistent());
            // Compiling the block alone fails in the same way.
            Assert.Equal(ReturnCode.Error, block.Compile().GetResultState());

            Host.Write(sources, "Missing.scl", "FUNCTION \"Missing\" : Void\nBEGIN\nEND_FUNCTION\n");
            File.Delete(Path.Combine(sources, "Calc.scl"));
            // Missing is added and Calc.scl is deleted, so re-importing with Override brings in
            // Missing. The Calc block that already exists now compiles.
            plc.ImportBlocks(sources, "", GeneralImportOptions.Override);
            Assert.Equal(ReturnCode.Success, plc.CompileSoftware().GetResultState());
            // The block object fetched before the re-import reflects the new state.
            Assert.True(block.IsConsistent());

            var hardware = plc.CompileHardware();
            Assert.Equal(ReturnCode.Success, hardware.GetResultState());
            // For the PLC the hardware message has no path segment, whereas software messages name
            // DeviceItems[...]/Software.
            Assert.Equal("PLC_1 > 'PLC_1' was compiled successfully.", hardware.GetAllMessages().First());
            var hmis = project.GetHmis();
            Assert.Contains("HMI_1 > 'HMI_1' was compiled successfully.", hmis[0].CompileSoftware().GetAllMessages());
            // The Unified panel's message names its software path; the Comfort panel's message
            // does not.
            Assert.Contains("HMI_2 > DeviceItems[HMI_2]/Software > 'HMI_2' was compiled successfully.", hmis[1].CompileSoftware().GetAllMessages());
            // The HMI hardware cannot be compiled: an empty result, which counts as an error.
            var hmiHardware = hmis[0].CompileHardware();
            Assert.Empty(hmiHardware.GetAllMessages());
            Assert.Equal(ReturnCode.Error, hmiHardware.GetResultState());
            var device = ((Impl.Project)project).GetDevices()[0];
            // A device-level compile includes the software messages.
            Assert.Contains("PLC_1 > DeviceItems[PLC_1]/Software > 'PLC_1' was compiled successfully.", device.Compile().GetAllMessages());
            Assert.Equal(ReturnCode.Success, device.GetModules()[0].Compile().GetResultState());
        }

        [Fact]
        public void HardwareUpgradeTakesTheNewestCatalogEntry()
        {
            var project = _host.NewProjectWithDevices("Upgrade");
            var plc = project.GetPlcs().Single();

            // With false, the PLC keeps its order number and its firmware rises from V2.5 to V2.9.
            plc.UpgradeHardware(false);
            Assert.Equal("OrderNumber:6ES7 513-1AL02-0AB0/V2.9", plc.GetProperty("TypeIdentifier"));
            // With true, HMI_1 still keeps its order number, moving from V17 to V18.
            project.GetHmis()[0].UpgradeHardware(true);
            Assert.Equal("OrderNumber:6AV2 124-0GC01-0AX0/V18.0.0.0", project.GetHmis()[0].GetProperty("TypeIdentifier"));
            project.UpgradeHardware(true);
            // The project-wide upgrade with true moves the PLC to a different order number at V3.1
            // and raises HMI_2 from V19 to V21.
            Assert.Equal("OrderNumber:6ES7 513-1AL03-0AB0/V3.1", plc.GetProperty("TypeIdentifier"));
            Assert.Equal("OrderNumber:6AV2 128-3GB06-0AX1/V21.0.0.0", project.GetHmis()[1].GetProperty("TypeIdentifier"));
        }

        [Fact]
        public void ModuleDescriptionsFollowTheUpgradedType()
        {
            var project = _host.NewProjectWithDevices("Descriptions");
            var plc = project.GetPlcs().Single();
            // Returns false because nothing has changed yet.
            Assert.False(plc.UpdateModuleDescription());

            project.UpgradeHardware(true);
            Assert.True(plc.UpdateModuleDescription());
            // Format: product name, order number in brackets, then the firmware version.
            Assert.Equal("CPU 1513-1 PN (6ES7 513-1AL03-0AB0), firmware V3.1", plc.GetProperty("Description"));
            // Covers every device. HMI_1 got its V18 type from the project-wide upgrade above.
            project.UpdateModuleDescription();
            Assert.Equal("TP700 Comfort (6AV2 124-0GC01-0AX0), firmware V18.0.0.0", project.GetHmis()[0].GetProperty("Description"));
        }

        [Fact]
        public void WebServerBlocksAreGeneratedFromTheHtmlDirectoryOfAnActiveWebServer()
        {
            var project = _host.NewProjectWithDevices("Web");
            var plc = project.GetPlcs().Single();
            var html = _host.NewFolder("html");
            Host.Write(html, "index.html", "<html/>");
            Host.Write(html, "style.css", "");
            // Active without an HTML directory: the failure is only logged.
            plc.SetProperty("WebserverActivate", "true");
            project.WebBlockGenerate();
            Assert.Empty(plc.GetProgramBlocks(""));
            plc.SetProperty("WebserverActivate", "false");
            // The directory can be set while the server is inactive.
            Assert.Equal(ReturnCode.Success, plc.SetProperty("WebserverHTMLDirectory", html));
            plc.SetProperty("WebserverDefaultHTMLPage", Path.Combine(html, "index.html"));
            plc.SetProperty("WebserverApplicationName", "App");

            project.WebBlockGenerate();
            // Even with a directory and a default page set, an inactive server generates nothing.
            Assert.Empty(plc.GetProgramBlocks(""));

            plc.SetProperty("WebserverActivate", "true");
            project.WebBlockGenerate();
            // Block names are built from the application name App.
            Assert.Equal(new[] { "WWW_App", "App_Fragment0", "App_Fragment1" }, plc.GetProgramBlocks("").Select(block => block.GetName()));
        }

        [Fact]
        public void SiVArcGeneratesForTheHmiFromThePlc()
        {
            var project = _host.NewProjectWithDevices("SiVArc");
            project.SiVArcFunctionGenerate();
            // Saving is required because the check below reads the project file from disk.
            project.Save();

            // FileOf finds the file through the name that NewProject recorded.
            var model = XElement.Load(_host.FileOf(project));
            // Single also checks that exactly one element carries this attribute.
            var generated = model.Descendants("Attribute").Single(a => (string)a.Attribute("Name") == "SivarcGeneratedFrom");
            Assert.Equal("PLC_1", generated.Value);
            // The attribute's sibling Name shows it belongs to HMI_1, generated from PLC_1.
            Assert.Equal("HMI_1", generated.Parent.Elements("Attribute").Single(a => (string)a.Attribute("Name") == "Name").Value);
        }
    }
}
