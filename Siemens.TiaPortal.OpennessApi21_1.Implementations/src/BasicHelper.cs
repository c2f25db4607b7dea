using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Units;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Shared helpers of the implementation: paths and names, folder paths, option mapping,
    /// secure strings, serialization, parent lookups and compile. Host types are written in full
    /// because classes of this namespace carry the same names (Device, Project, ...).
    /// </summary>
    internal static class BasicHelper
    {
        /// <summary>
        /// Characters that cannot stand in a file or folder name. The set is fixed, so a path built
        /// here is the same on every platform.
        /// </summary>
        private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars()
            .Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).Distinct().ToArray();

        /// <summary>
        /// Characters that cannot stand in a path; the separators are allowed here.
        /// </summary>
        private static readonly char[] InvalidPathChars = InvalidNameChars.Where(c => c != '\\' && c != '/').ToArray();

        /// <summary>
        /// Environment variable that holds the password of the safety offline program, Base64
        /// encoded like UPGRADER_P_PW. No caller shows where this password comes from, so it
        /// follows the UPGRADER_P_* variables that hold the UMAC credentials.
        /// </summary>
        internal const string SafetyPasswordVariable = "UPGRADER_P_SAFETY_PW";

        /// <summary>
        /// Environment variable that holds the read access password of an online device, Base64
        /// encoded like UPGRADER_P_PW.
        /// </summary>
        internal const string ReadAccessPasswordVariable = "UPGRADER_P_READ_ACCESS_PW";

        #region paths and names

        /// <summary>
        /// Builds "dir\folder1\...\name.extension". Each folder and the name are made valid file
        /// names with <see cref="NameToFileName"/>, so a name holding '/' or ':' stays one path
        /// segment. The extension is given without the dot; an empty extension adds none.
        /// </summary>
        internal static string BuildPath(string directoryPath, List<string> folders, string name, string extension)
        {
            string fileName = NameToFileName(name);
            if (!string.IsNullOrEmpty(extension))
            {
                fileName += "." + extension.TrimStart('.');
            }
            return Path.Combine(BuildFolderPath(directoryPath, folders), fileName);
        }

        /// <summary>
        /// Builds "dir\folder1\...\folderN"; null or empty folders give the directory itself.
        /// </summary>
        internal static string BuildFolderPath(string directoryPath, List<string> folders)
        {
            string path = directoryPath;
            if (folders != null)
            {
                foreach (string folder in folders.Where(f => !string.IsNullOrEmpty(f)))
                {
                    path = Path.Combine(path, NameToFileName(folder));
                }
            }
            return path;
        }

        /// <summary>
        /// Sanitized path: characters that no path may hold (':' outside the drive, '*', '?', '"',
        /// '&lt;', '&gt;', '|', control characters) become '_'. Separators and the root stay, and a
        /// path made by <see cref="BuildPath"/> comes back unchanged.
        /// </summary>
        internal static string NameToPathName(string path)
        {
            // A drive ("C:") or a rooted start keeps its characters.
            Match root = Regex.Match(path, @"^([A-Za-z]:)?[\\/]*");
            var result = new StringBuilder(path.Substring(0, root.Length));
            foreach (char c in path.Substring(root.Length))
            {
                result.Append(InvalidPathChars.Contains(c) ? '_' : c);
            }
            return result.ToString();
        }

        private static string NameToFileName(string name)
        {
            var result = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                result.Append(InvalidNameChars.Contains(c) ? '_' : c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Splits a folder path ("Folder1\Folder2" or "Folder1/Folder2") into its folder names, outermost
        /// first. Null, empty or separator-only paths give an empty list (the root).
        /// </summary>
        internal static ReadOnlyCollection<string> GetFolderStructure(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return new List<string>().AsReadOnly();
            }
            return folderPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// Loose IPv4 check, used only to choose between address and name lookup (taken from the
        /// V21 implementation). int.TryParse accepts leading zeros, signs and surrounding spaces.
        /// </summary>
        internal static bool IsIpAddress(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            // Split the string into four parts based on periods
            string[] parts = input.Split('.');

            // A valid IPv4 address must have exactly four octets
            if (parts.Length != 4)
            {
                return false;
            }

            // Check each part to ensure it is a number between 0 and 255
            foreach (string part in parts)
            {
                if (!int.TryParse(part, out int segment) || segment < 0 || segment > 255)
                {
                    return false;
                }
            }

            // If all parts are valid, the input looks like an IP address
            return true;
        }

        /// <summary>
        /// File name of the project (or library) file inside an archive, e.g. "Line1.ap21" for an
        /// archive holding the folder "Line1"; callers take the name without extension. The
        /// archive is a zip file; the entry nearest to the top whose extension is ".ap&lt;n&gt;" or
        /// ".al&lt;n&gt;" is the project file.
        /// </summary>
        internal static string GetProjectNameFromArchive(string archivePath)
        {
            using (ZipArchive archive = ZipFile.OpenRead(archivePath))
            {
                ZipArchiveEntry projectEntry = archive.Entries
                    .Where(e => !string.IsNullOrEmpty(e.Name) && Regex.IsMatch(Path.GetExtension(e.Name), @"^\.a[pl]\d+$", RegexOptions.IgnoreCase))
                    .OrderBy(e => e.FullName.Count(c => c == '/' || c == '\\'))
                    .FirstOrDefault();
                if (projectEntry == null)
                {
                    throw new InvalidDataException($"The archive '{archivePath}' holds no project file.");
                }
                return projectEntry.Name;
            }
        }

        #endregion

        #region options and values

        /// <summary>
        /// Maps the general import option onto the host's ImportOptions, as
        /// Project.ImportApplicationTests does: Ignore = None, Append = SkipInactiveCultures,
        /// SkipExisting = ActivateInactiveCultures, anything else Override.
        /// </summary>
        internal static Siemens.Engineering.ImportOptions ParseImportOptions(GeneralImportOptions importOptions)
        {
            switch (importOptions)
            {
                case GeneralImportOptions.Ignore:
                    return Siemens.Engineering.ImportOptions.None;
                case GeneralImportOptions.Override:
                    return Siemens.Engineering.ImportOptions.Override;
                case GeneralImportOptions.Append:
                    return Siemens.Engineering.ImportOptions.SkipInactiveCultures;
                case GeneralImportOptions.SkipExisting:
                    return Siemens.Engineering.ImportOptions.ActivateInactiveCultures;
                default:
                    return Siemens.Engineering.ImportOptions.Override;
            }
        }

        /// <summary>
        /// Maps the general import option onto the options of ImportFromDocuments: only Override
        /// (and an unknown value, as in <see cref="ParseImportOptions"/>) replaces existing objects.
        /// </summary>
        internal static Siemens.Engineering.SW.Blocks.ImportDocumentOptions ParseImportDocumentOptions(GeneralImportOptions importOptions)
        {
            switch (importOptions)
            {
                case GeneralImportOptions.Ignore:
                case GeneralImportOptions.Append:
                case GeneralImportOptions.SkipExisting:
                    return Siemens.Engineering.SW.Blocks.ImportDocumentOptions.None;
                default:
                    return Siemens.Engineering.SW.Blocks.ImportDocumentOptions.Override;
            }
        }

        /// <summary>
        /// Parses a color as ColorTranslator.FromHtml does: a name ("Red"), "#RRGGBB", or "R,G,B" /
        /// "A,R,G,B" with the current culture's list separator. Other text throws.
        /// </summary>
        internal static System.Drawing.Color ParseSimpleColor(string value)
        {
            return System.Drawing.ColorTranslator.FromHtml(value);
        }

        /// <summary>
        /// Copies the text into a SecureString, one AppendChar per character; null gives an empty
        /// SecureString.
        /// </summary>
        internal static SecureString GetSecureString(string plain)
        {
            var secureString = new SecureString();
            if (plain != null)
            {
                foreach (char c in plain)
                {
                    secureString.AppendChar(c);
                }
            }
            return secureString;
        }

        /// <summary>
        /// Decodes Base64 text (UTF-8 bytes) into a SecureString. Text that is not Base64 throws
        /// FormatException.
        /// </summary>
        internal static SecureString DecodeBase64String(string base64)
        {
            return GetSecureString(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
        }

        #endregion

        #region serialization

        /// <summary>
        /// Writes the [DataContract] model as indented XML; the folder is created and an existing
        /// file is replaced.
        /// </summary>
        internal static void WriteXml<T>(string path, T data)
        {
            CreateParentDirectory(path);
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                new DataContractSerializer(typeof(T)).WriteObject(writer, data);
            }
        }

        /// <summary>
        /// Reads a [DataContract] model written by <see cref="WriteXml{T}"/>.
        /// </summary>
        internal static T ReadXml<T>(string path)
        {
            using (XmlReader reader = XmlReader.Create(path))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
            }
        }

        /// <summary>
        /// The namespaces in scope at the root element of an XML file, prefix ("" for the default
        /// namespace) to namespace name.
        /// </summary>
        internal static IDictionary<string, string> GetNamespaces(string xmlFile)
        {
            XPathNavigator navigator = new XPathDocument(xmlFile).CreateNavigator();
            navigator.MoveToFollowing(XPathNodeType.Element);
            return navigator.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml);
        }

        /// <summary>
        /// Writes the model as indented JSON; dictionaries are JSON objects keyed by name. Plain
        /// classes are written with their public read/write properties.
        /// </summary>
        internal static void WriteJson<T>(string path, T data)
        {
            CreateParentDirectory(path);
            using (FileStream stream = File.Create(path))
            using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, new UTF8Encoding(false), false, true, "  "))
            {
                CreateJsonSerializer<T>().WriteObject(writer, data);
                writer.Flush();
            }
        }

        /// <summary>
        /// Reads a JSON file into the model; members missing in the file keep the values the
        /// model's constructor gives them.
        /// </summary>
        internal static T ReadJson<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)CreateJsonSerializer<T>().ReadObject(stream);
            }
        }

        private static DataContractJsonSerializer CreateJsonSerializer<T>()
        {
            return new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }

        private static void CreateParentDirectory(string path)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Maps the host's cross-reference result into the contract model: one source per host
        /// source, with its children and references and their locations.
        /// </summary>
        internal static CrossReferences GetCrossReferences(Siemens.Engineering.CrossReference.CrossReferenceResult result)
        {
            var crossReferences = new CrossReferences();
            if (result?.Sources != null)
            {
                foreach (Siemens.Engineering.CrossReference.SourceObject source in result.Sources)
                {
                    crossReferences.Sources.Add(ToSourceObject(source));
                }
            }
            return crossReferences;
        }

        private static CrossReferenceSourceObject ToSourceObject(Siemens.Engineering.CrossReference.SourceObject source)
        {
            var sourceObject = new CrossReferenceSourceObject
            {
                Name = source.Name,
                Address = source.Address,
                Device = source.Device,
                Path = source.Path,
                TypeName = source.TypeName,
                UnderlyingObject = ToUnderlyingObject(source.UnderlyingObject, source.Name)
            };
            if (source.Children != null)
            {
                foreach (Siemens.Engineering.CrossReference.SourceObject child in source.Children)
                {
                    sourceObject.Children.Add(ToSourceObject(child));
                }
            }
            if (source.References != null)
            {
                foreach (Siemens.Engineering.CrossReference.ReferenceObject reference in source.References)
                {
                    var referenceObject = new CrossReferenceReferenceObject
                    {
                        Address = reference.Address,
                        Device = reference.Device,
                        Name = reference.Name,
                        Path = reference.Path,
                        TypeName = reference.TypeName,
                        UnderlyingObject = ToUnderlyingObject(reference.UnderlyingObject, reference.Name)
                    };
                    if (reference.Locations != null)
                    {
                        foreach (Siemens.Engineering.CrossReference.Location location in reference.Locations)
                        {
                            referenceObject.Locations.Add(new CrossReferenceLocation
                            {
                                Access = location.Access,
                                Address = location.Address,
                                Name = location.Name,
                                ReferenceLocation = location.ReferenceLocation,
                                ReferenceType = location.ReferenceType,
                                ReferencedAs = location.ReferencedAs,
                                ReferencedAsName = location.ReferencedAsName,
                                TypeName = location.TypeName
                            });
                        }
                    }
                    sourceObject.References.Add(referenceObject);
                }
            }
            return sourceObject;
        }

        /// <summary>
        /// Type is the host type of the object behind the entry, Name the entry's name (the
        /// object's name).
        /// </summary>
        private static UnderlyingObject ToUnderlyingObject(IEngineeringObject engineeringObject, string name)
        {
            if (engineeringObject == null)
            {
                return null;
            }
            return new UnderlyingObject { Type = engineeringObject.GetType().FullName, Name = name };
        }

        #endregion

        #region parents and lookups

        /// <summary>
        /// The project that holds the object (LibraryTypeVersion.GetParentProject). Null when the
        /// object is not in a project, or is in a multiuser project (a local session), which is
        /// not a Project.
        /// </summary>
        internal static Siemens.Engineering.Project GetParentProject(IEngineeringObject engineeringObject)
        {
            return LibraryTypeVersion.GetParentProject(engineeringObject) as Siemens.Engineering.Project;
        }

        /// <summary>
        /// The portal that the object belongs to (the object itself when it is the portal), or
        /// null.
        /// </summary>
        internal static Siemens.Engineering.TiaPortal GetParentPortal(IEngineeringObject engineeringObject)
        {
            IEngineeringObject current = engineeringObject;
            while (current != null && !(current is Siemens.Engineering.TiaPortal))
            {
                current = current.Parent;
            }
            return current as Siemens.Engineering.TiaPortal;
        }

        /// <summary>
        /// The nearest parent of the given type, or null.
        /// </summary>
        internal static T GetParentObjectByType<T>(IEngineeringObject engineeringObject) where T : class
        {
            IEngineeringObject parent = engineeringObject?.Parent;
            while (parent != null && !(parent is T))
            {
                parent = parent.Parent;
            }
            return parent as T;
        }

        /// <summary>
        /// The first device item with the name, searched depth first through the items and their
        /// sub-items; null when none has it.
        /// </summary>
        internal static DeviceItem GetDeviceByName(string name, DeviceItemComposition deviceItems)
        {
            if (deviceItems == null)
            {
                return null;
            }
            foreach (DeviceItem deviceItem in deviceItems)
            {
                if (deviceItem.Name == name)
                {
                    return deviceItem;
                }
                DeviceItem found = GetDeviceByName(name, deviceItem.DeviceItems);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The PLC software of the device item, or null when its software is not PLC software
        /// (Plc.CheckPlcSoftware).
        /// </summary>
        internal static PlcSoftware GetPlcSoftware(DeviceItem deviceItem)
        {
            return Plc.CheckPlcSoftware(deviceItem);
        }

        /// <summary>
        /// The software container of the device whose top-level device item has the name (ignoring
        /// case, as LibraryTypeVersion does), searched in the project's devices and device groups;
        /// the first container in that item's subtree. Null for an empty name or when none is
        /// found.
        /// </summary>
        internal static SoftwareContainer GetSoftwareContainerByDeviceName(string deviceName, ProjectBase project)
        {
            if (project == null || string.IsNullOrEmpty(deviceName))
            {
                return null;
            }
            foreach (Siemens.Engineering.HW.Device device in GetAllDevices(project))
            {
                foreach (DeviceItem deviceItem in device.DeviceItems)
                {
                    if (string.Equals(deviceItem.Name, deviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        SoftwareContainer softwareContainer = GetSoftwareContainer(deviceItem);
                        if (softwareContainer != null)
                        {
                            return softwareContainer;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The software unit (safety units first, as Plc.GetSoftwareUnits lists them) with the
        /// name, or null when the software has no units or none has the name.
        /// </summary>
        internal static PlcUnitBase GetSoftwareUnitByName(string name, PlcSoftware plcSoftware)
        {
            PlcUnitProvider unitProvider = plcSoftware?.GetService<PlcUnitProvider>();
            return unitProvider?.UnitGroup.SafetyUnits.Cast<PlcUnitBase>().Concat(unitProvider.UnitGroup.Units).FirstOrDefault(unit => unit.Name == name);
        }

        /// <summary>
        /// PLC when an item of the device (slots and their sub-slots, as Project.IsUmacDevice
        /// looks) holds PLC software, HMI when it holds HMI software (Project.IsHmi), otherwise
        /// (also for null) Unknown.
        /// </summary>
        internal static DeviceType GetTypeOfDevice(Siemens.Engineering.HW.Device device)
        {
            if (device != null)
            {
                foreach (DeviceItem deviceItem in device.DeviceItems)
                {
                    foreach (DeviceItem item in new[] { deviceItem }.Concat(deviceItem.DeviceItems))
                    {
                        if (GetPlcSoftware(item) != null)
                        {
                            return DeviceType.PLC;
                        }
                        if (Project.IsHmi(item, out _))
                        {
                            return DeviceType.HMI;
                        }
                    }
                }
            }
            return DeviceType.Unknown;
        }

        private static IEnumerable<Siemens.Engineering.HW.Device> GetAllDevices(ProjectBase project)
        {
            foreach (Siemens.Engineering.HW.Device device in project.Devices)
            {
                yield return device;
            }
            var groups = new Stack<DeviceUserGroup>(project.DeviceGroups);
            while (groups.Count > 0)
            {
                DeviceUserGroup group = groups.Pop();
                foreach (Siemens.Engineering.HW.Device device in group.Devices)
                {
                    yield return device;
                }
                foreach (DeviceUserGroup innerGroup in group.Groups)
                {
                    groups.Push(innerGroup);
                }
            }
        }

        private static SoftwareContainer GetSoftwareContainer(DeviceItem deviceItem)
        {
            SoftwareContainer softwareContainer = deviceItem.GetService<SoftwareContainer>();
            if (softwareContainer != null)
            {
                return softwareContainer;
            }
            foreach (DeviceItem innerItem in deviceItem.DeviceItems)
            {
                softwareContainer = GetSoftwareContainer(innerItem);
                if (softwareContainer != null)
                {
                    return softwareContainer;
                }
            }
            return null;
        }

        #endregion

        #region compile and safety

        /// <summary>
        /// Compiles, logs the error and warning messages (CompilerHelper) and the overall state,
        /// and returns the result wrapped in an ExecutionResult.
        /// </summary>
        internal static IExecutionResult Compile(ICompilable compilable, ILog log)
        {
            try
            {
                CompilerResult compilerResult = compilable.Compile();
                var compilerHelper = new CompilerHelper();
                foreach (string message in compilerHelper.GetCompilerMessages(compilerResult, "Error"))
                {
                    log.Error(message);
                }
                foreach (string message in compilerHelper.GetCompilerMessages(compilerResult, "Warning"))
                {
                    log.Warn(message);
                }
                log.Info($"Compile result: {compilerResult.State}");
                return new ExecutionResult(compilerResult);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Logs on to the safety offline program of the device item when it has one with a
        /// password. The password is read from the environment variable
        /// <see cref="SafetyPasswordVariable"/> (Base64); without it the login is skipped with a
        /// warning. A wrong password fails in the host with its exception.
        /// </summary>
        internal static void LoginToSafetyOfflineProgram(ILog log, DeviceItem deviceItem)
        {
            Siemens.Engineering.Safety.SafetyAdministration safetyAdministration =
                deviceItem.GetService<Siemens.Engineering.Safety.SafetyAdministration>();
            if (safetyAdministration == null || !safetyAdministration.IsSafetyOfflineProgramPasswordSet)
            {
                return;
            }

            string encodedPassword = Environment.GetEnvironmentVariable(SafetyPasswordVariable);
            if (string.IsNullOrEmpty(encodedPassword))
            {
                log.Warn($"Safety login skipped for '{deviceItem.Name}': environment variable {SafetyPasswordVariable} is not set");
                return;
            }

            log.Info($"Logging on to the safety offline program of '{deviceItem.Name}'...");
            safetyAdministration.LoginToSafetyOfflineProgram(DecodeBase64String(encodedPassword));
        }

        #endregion
    }
}
