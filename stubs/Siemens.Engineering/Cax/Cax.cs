// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the CAx exchange: export of the project's devices to a plain AML (CAEX-like XML) file and import
// of such a file, which creates the devices (with their software, see HardwareRules).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.HW;

namespace Siemens.Engineering.Cax
{
    /// <summary>
    /// This stub's enum has only RetainTiaDevice, while the library's also offers MoveToParkingLot
    /// and OverwriteTiaDevice; here any other value, such as a cast integer, makes Import delete
    /// and recreate a device that already exists.
    /// </summary>
    public enum CaxImportOptions
    {
        RetainTiaDevice
    }

    /// <summary>
    /// The AML file: CAEXFile / InstanceHierarchy (Name = project) / InternalElement elements with Kind
    /// "DeviceGroup", "Device" or "DeviceItem" and Name; each holds its attributes as
    /// &lt;Attribute Name="..."&gt;&lt;Value&gt;...&lt;/Value&gt;&lt;/Attribute&gt; (TypeIdentifier, OrderNumber,
    /// FirmwareVersion, Classification, ...) and the elements below it. On import a device item takes its
    /// TypeIdentifier first (which gives the derived attributes and its software), then the other attributes
    /// (an attribute the item already has is converted to its type, others are kept as text).
    /// </summary>
    public class CaxProvider
    {
        private readonly ProjectBase _project;

        internal CaxProvider(ProjectBase project)
        {
            _project = project;
        }

        public bool Export(ProjectBase project, FileInfo exportFile, FileInfo logFile)
        {
            if (project == null || exportFile == null || logFile == null)
            {
                throw new EngineeringException("The project, the AML file and the log file must be given.");
            }
            var log = new List<string> { $"CAx export of project '{project.NameValue}' to '{exportFile.FullName}'" };
            var hierarchy = new XElement("InstanceHierarchy", new XAttribute("Name", project.NameValue ?? string.Empty));
            foreach (var device in project.Devices.Concat(project.UngroupedDevicesGroup.Devices))
            {
                hierarchy.Add(Write(device, "Device", log));
            }
            foreach (var group in project.DeviceGroups)
            {
                hierarchy.Add(Write(group, log));
            }
            exportFile.Directory?.Create();
            new XDocument(new XElement("CAEXFile", new XAttribute("FileName", exportFile.Name), new XAttribute("SchemaVersion", "2.15"), hierarchy))
                .Save(exportFile.FullName);
            log.Add("Export finished.");
            WriteLog(logFile, log);
            return true;
        }

        public bool Import(FileInfo importFile, FileInfo logFile, CaxImportOptions options)
        {
            if (importFile == null || logFile == null)
            {
                throw new EngineeringException("The AML file and the log file must be given.");
            }
            var log = new List<string> { $"CAx import of '{importFile.FullName}' into project '{_project.NameValue}' ({options})" };
            XElement hierarchy;
            try
            {
                hierarchy = XElement.Load(importFile.FullName).Element("InstanceHierarchy");
            }
            catch (Exception e) when (e is IOException || e is System.Xml.XmlException || e is UnauthorizedAccessException)
            {
                log.Add("Error: " + e.Message);
                WriteLog(logFile, log);
                return false;
            }
            if (hierarchy == null)
            {
                log.Add("Error: the file holds no InstanceHierarchy.");
                WriteLog(logFile, log);
                return false;
            }
            var ok = true;
            foreach (var element in hierarchy.Elements("InternalElement"))
            {
                ok &= Read(element, _project.Devices, _project.DeviceGroups, options, log);
            }
            log.Add(ok ? "Import finished." : "Import finished with errors.");
            WriteLog(logFile, log);
            return ok;
        }

        private static XElement Write(DeviceUserGroup group, List<string> log)
        {
            var element = new XElement("InternalElement", new XAttribute("Name", group.Name), new XAttribute("Kind", "DeviceGroup"));
            foreach (var device in group.Devices)
            {
                element.Add(Write(device, "Device", log));
            }
            foreach (var inner in group.Groups)
            {
                element.Add(Write(inner, log));
            }
            return element;
        }

        private static XElement Write(HardwareObject item, string kind, List<string> log)
        {
            var element = new XElement("InternalElement", new XAttribute("Name", item.Name ?? string.Empty), new XAttribute("Kind", kind));
            foreach (var attribute in item.Attributes.Where(a => a.Key != "Name" && a.Value != null))
            {
                element.Add(new XElement("Attribute", new XAttribute("Name", attribute.Key), new XElement("Value", ModelFile.ToText(attribute.Value))));
            }
            foreach (var child in item.DeviceItems)
            {
                element.Add(Write(child, "DeviceItem", log));
            }
            log.Add($"Exported {kind.ToLowerInvariant()} '{item.Name}'.");
            return element;
        }

        private static bool Read(XElement element, DeviceComposition devices, DeviceUserGroupComposition groups, CaxImportOptions options, List<string> log)
        {
            var name = (string)element.Attribute("Name");
            var kind = (string)element.Attribute("Kind");
            if (string.IsNullOrEmpty(name))
            {
                log.Add("Error: an element without name was skipped.");
                return false;
            }
            if (kind == "DeviceGroup")
            {
                var group = groups.Find(name) ?? groups.Create(name);
                var ok = true;
                foreach (var inner in element.Elements("InternalElement"))
                {
                    ok &= Read(inner, group.Devices, group.Groups, options, log);
                }
                return ok;
            }
            var existing = devices.Find(name);
            if (existing != null)
            {
                if (options == CaxImportOptions.RetainTiaDevice)
                {
                    log.Add($"Device '{name}' exists and was retained.");
                    return true;
                }
                existing.Delete();
                log.Add($"Device '{name}' exists and was replaced.");
            }
            try
            {
                var device = devices.CreateDevice(name, Value(element, "TypeIdentifier"));
                ReadAttributes(device, element, "TypeIdentifier");
                foreach (var itemElement in element.Elements("InternalElement"))
                {
                    ReadItem(device.DeviceItems, itemElement);
                }
                log.Add($"Imported device '{name}' with {device.AllDeviceItems.Count()} device item(s).");
                return true;
            }
            catch (EngineeringException e)
            {
                log.Add($"Error: device '{name}': {e.Message}");
                return false;
            }
        }

        private static void ReadItem(DeviceItemComposition items, XElement element)
        {
            var item = items.CreateDeviceItem((string)element.Attribute("Name"), Value(element, "TypeIdentifier"));
            ReadAttributes(item, element, "TypeIdentifier", "TypeIdentifierNormalized", "OrderNumber", "FirmwareVersion");
            foreach (var inner in element.Elements("InternalElement"))
            {
                ReadItem(item.DeviceItems, inner);
            }
        }

        private static void ReadAttributes(HardwareObject item, XElement element, params string[] skip)
        {
            foreach (var attribute in element.Elements("Attribute"))
            {
                var name = (string)attribute.Attribute("Name");
                if (string.IsNullOrEmpty(name) || name == "Name" || skip.Contains(name))
                {
                    continue;
                }
                var text = (string)attribute.Element("Value") ?? string.Empty;
                item.Attributes[name] = item.Attributes.TryGetValue(name, out var current) && current != null ? ModelFile.FromImportText(current.GetType(), text) : text;
            }
        }

        private static string Value(XElement element, string name)
        {
            return (string)element.Elements("Attribute").FirstOrDefault(a => (string)a.Attribute("Name") == name)?.Element("Value");
        }

        private static void WriteLog(FileInfo logFile, List<string> lines)
        {
            logFile.Directory?.Create();
            File.WriteAllLines(logFile.FullName, lines);
        }
    }
}
