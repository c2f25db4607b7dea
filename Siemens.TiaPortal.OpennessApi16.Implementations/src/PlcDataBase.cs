using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// Base for wrappers of PLC engineering objects; subclasses supply name, formats, group path
    /// and the per-format export steps, while this class adds file cleanup, folder layout and
    /// wrapping of engineering errors.
    /// </summary>
    public abstract class PlcDataBase : BaseScripting, IPlcDataBase
    {
        private ILog _log;
        public abstract string _name { get; }
        public abstract List<string> _supportedExportFormats { get; }

        /// <summary>
        /// Exports Plc data as SimaticML
        /// </summary>
        protected abstract void InnerExport(string filePath, OpennessContracts.Enums.ExportOptions exportOptions);
        /// <summary>
        /// Exports Plc data as ExternalSource
        /// </summary>   
        protected abstract void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure);
        /// <summary>
        /// Exports Plc data as SimaticSD, for every export format one file is created (.s7dcl, .s7res)
        /// </summary>
        /// <param name="fileNameWithoutExtension">File name without extension, e.g. "PLC_1 [CPU 1511-1 PN]"</param>
        protected abstract void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension);
        protected abstract List<string> GetParentGroupName();
        public abstract string GetType();

        /// <summary>
        /// Kept alongside the base class copy so fingerprints and the parent walk can reach the raw
        /// engineering object.
        /// </summary>
        private IEngineeringObject _instance { get; }

        public PlcDataBase(IEngineeringObject instance, ILog log) : base(instance, log)
        {
            _log = log;
            _instance = instance ?? throw new ArgumentNullException(nameof(instance));
        }

        /// <summary>
        /// None maps to None and WithDefaults maps to WithDefaults. Any other value, including a
        /// combination of flags, throws.
        /// </summary>
        protected Siemens.Engineering.ExportOptions ParseOptions(OpennessContracts.Enums.ExportOptions exportOptions)
        {
            switch (exportOptions)
            {
                case OpennessContracts.Enums.ExportOptions.None:
                    return Siemens.Engineering.ExportOptions.None;
                case OpennessContracts.Enums.ExportOptions.WithDefaults:
                    return Siemens.Engineering.ExportOptions.WithDefaults;
                case OpennessContracts.Enums.ExportOptions.WithReadOnly:
                    return Siemens.Engineering.ExportOptions.WithReadOnly;
                default:
                    throw new ArgumentOutOfRangeException(nameof(exportOptions), exportOptions, null);
            }

        }

        /// <summary>
        /// Returns a name of instance
        /// </summary>
        public string GetName()
        {
            // Reading the name can fail if the engineering object is gone; engineering errors are
            // rethrown as OpennessAccessException with the trimmed message.
            try
            {
                return _name;
            }
            catch (Exception ex)
            when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }

        }

        /// <summary>
        /// Returns a list of supported export formats
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<string> GetSupportedExportFormat()
        {
            var list = new List<string>();
            try
            {
                #region logging

                _log.Info("");

                #endregion

                // Copied into a new list so callers get a read-only snapshot, not the subclass
                // list.
                foreach (var item in _supportedExportFormats)
                {
                    list.Add(item);
                }

            }
            catch (Exception ex)
            when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
            return list.AsReadOnly();
        }

        /// <summary>
        /// Export Plc data to a specified path
        /// </summary>
        /// <param name="targetDirectoryPath">
        /// Target path for export, if keepFolderStructure is false, specifies the path directly
        /// </param>
        /// <param name="keepFolderStructure">
        /// If true, will keep original outline of Tag table groups; 
        /// Plc data will be exported to a path specified by targetDirectoryPath 
        /// followed by group structure
        /// </param>
        public void Export(string targetDirectoryPath, OpennessContracts.Enums.ExportFormats exportFormat,
            OpennessContracts.Enums.ExportOptions exportOptions, bool keepFolderStructure = false)
        {
            try
            {
                // Only ExternalSource skips file cleanup here; its subclass handles paths itself.
                // Any unlisted format falls through to the SimaticSD branch.
                switch (exportFormat)
                {
                    case OpennessContracts.Enums.ExportFormats.SimaticML:
                        {
                            string full_path = BasicHelper.BuildPath(targetDirectoryPath, null, GetName(), "xml");
                            if (keepFolderStructure)
                            {
                                // With keepFolderStructure the group names go between the target
                                // path and the file, e.g. target "out", groups ["A","B"], name "T"
                                // gives a file under out/A/B named from "T" with extension "xml".
                                full_path = BasicHelper.BuildPath(targetDirectoryPath, GetParentGroupName(), GetName(), "xml");
                            }
                            // An existing file is removed before export so the engineering export
                            // does not meet a file already in place.
                            if (File.Exists(full_path))
                            {
                                File.Delete(full_path);
                            }
                            // The folder of full_path is created here, including the group
                            // subfolders that may be part of it.
                            Directory.CreateDirectory(Path.GetDirectoryName(full_path));
                            InnerExport(full_path, exportOptions);

                            break;
                        }
                    case OpennessContracts.Enums.ExportFormats.ExternalSource:
                        InnerGenerateExternalSource(targetDirectoryPath, keepFolderStructure);
                        break;
                    case OpennessContracts.Enums.ExportFormats.SimaticSD:
                    default:
                        {
                            var pureName = GetName();
                            string directoryPath = targetDirectoryPath;
                            if (keepFolderStructure)
                            {
                                directoryPath = BasicHelper.BuildFolderPath(targetDirectoryPath, GetParentGroupName());
                            }
                            // The group folder is created when keepFolderStructure adds one, since
                            // the document export writes into it.
                            if (!Directory.Exists(directoryPath))
                            {
                                Directory.CreateDirectory(BasicHelper.NameToPathName(directoryPath));
                            }

                            // Delete existing files for known extensions (.s7dcl, .s7res)
                            List<string> knownExtensions = new List<string> { ".s7dcl", ".s7res" };
                            // Both known extensions are cleared even if this object writes only
                            // one, so no stale file with the same name stays behind.
                            foreach (var extension in knownExtensions)
                            {
                                string filePath = Path.Combine(directoryPath, pureName + extension);
                                if (File.Exists(filePath))
                                {
                                    File.Delete(filePath);
                                    _log.Info("Deleted existing file: " + filePath);
                                }
                            }

                            // The name without extension is passed because the export adds one
                            // file per format, e.g. "T.s7dcl" and "T.s7res".
                            InnerExportAsDocuments(new DirectoryInfo(directoryPath), pureName);

                            break;
                        }
                }
            }
            catch (Exception ex)
            when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
        }

        /// <summary>
        /// Returns (Id, Value) pairs, or null when the object has no GetService method or the
        /// provider is not available.
        /// </summary>
        public List<Tuple<string, string>> GetFingerprints()
        {
            try
            {
                // Call GetService<FingerprintProvider>() dynamically
                var naming = _instance.GetType().GetMethod("GetService")
                                     ?.MakeGenericMethod(typeof(Siemens.Engineering.SW.FingerprintProvider))
                                     .Invoke(_instance, null) as Siemens.Engineering.SW.FingerprintProvider;

                return naming?.GetFingerprints()
                                ?.Select(fingerprint => new Tuple<string, string>(
                                    fingerprint.Id.ToString(),
                                    fingerprint.Value))
                                .ToList();
            }
            catch (Exception ex)
            when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
        }

        /// <summary>
        /// Retrieves the relative path of a list of parent groups using the file system path combination.
        /// </summary>
        /// <returns>Relative path composed of the parent group names.</returns>
        public string GetRelativePath()
        {
            try
            {
                // Group names are joined with the platform separator and then turned into forward
                // slashes, e.g. ["A","B"] gives "A/B"; no groups gives an empty string.
                return Path.Combine(GetParentGroupName().ToArray()).Replace("\\", "/");
            }
            catch (Exception ex)
            when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("Error retrieving group path.", e);
                throw e;
            }
        }

        /// <summary>
        /// Retrieves the full path of a group using its `IEngineeringObject` Parent.
        /// </summary>
        /// <returns>Full path in format 'Group 1/Group 2'.</returns>
        public string GetFullPath()
        {
            try
            {
                // Walks up from the direct parent, so the object's own name is not part of the
                // path.
                var current = _instance.Parent;
                string path = "";
                while (current != null)
                {
                    string name = null;
                    string type = current.ToString();

                    // Skip PlcSoftware and DeviceImpl
                    if (type == "Siemens.Engineering.SW.PlcSoftware" || type == "Siemens.Engineering.HW.DeviceImpl" || type == "Siemens.Engineering.HW.Features.SoftwareContainer")
                    {
                        name = null;
                    }
                    // Special handling for PlcUnit
                    else if (type == "Siemens.Engineering.SW.Units.PlcUnit")
                    {
                        // Unit names are prefixed with "Software units/", so a tag under unit "U"
                        // and group "G" gives "Software units/U/G"; a failed read leaves that
                        // level out.
                        try
                        {
                            name = current.GetAttribute("Name") as string;
                            name = "Software units/" + name; // Add 'Software units' prefix
                        }
                        catch { /* Ignore errors */ }
                    }
                    // Handle standard Name attributes
                    else if (current.GetAttributeInfos().Any(x => x.Name == "Name"))
                    {
                        try
                        {
                            name = current.GetAttribute("Name") as string;
                        }
                        catch { /* Ignore errors */ }
                    }

                    // Prepend the name to the path if it's not empty
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Prepending while walking up yields the path in top-down order.
                        path = $"/{name}{path}";
                    }

                    // Move up to the parent
                    current = current.Parent;
                    // The project level itself is never added to the path.
                    if (current is Siemens.Engineering.Project || current == null)
                    {
                        break; // Stop when we reach the project level or a null parent
                    }
                }
                return path.TrimStart('/'); // Remove leading slash
            }
            catch (Exception ex)
            when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("Error retrieving group path.", e);
                throw e;
            }
        }
    }
}
