namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    #region usings
    using log4net;
    using Siemens.Engineering;
    using Siemens.Engineering.SW;
    using Siemens.Engineering.SW.Tags;
    using Siemens.Engineering.SW.Types;
    using Siemens.TiaPortal.OpennessContracts;
    using Siemens.TiaPortal.OpennessContracts.Enums;
    using Siemens.TiaPortal.OpennessContracts.Interfaces;
    using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    #endregion

    /// <summary>
    /// Shared base for controller data objects. Subclasses supply the name, the export formats, the
    /// parent group chain and the export operations. This class adds path handling and error
    /// wrapping.
    /// </summary>
    public abstract class PlcDataBase : BaseScripting, IPlcDataBase
    {
        private ILog _log;

        /// <summary>
        /// The engineering object wrapped by this instance.
        /// </summary>
        private IEngineeringObject _instance { get; }

        #region constructor
        /// <summary>
        /// Constructor of PlcBlock. Expects an instance of a
        /// IEngineeringObject
        /// to create a bi-directional links between differentiated data
        /// block instances and interface
        /// </summary>
        /// <param name="instance">IEngineeringObject with instance
        /// of a PlcBlock</param>
        /// <param name="log">Current Log4Net for this library</param>
        public PlcDataBase(IEngineeringObject instance, ILog log) : base(instance, log)
        {
            this._log = log;
            // The log is assigned before the null check. A null instance still throws before the
            // object can be used.
            this._instance = instance ?? throw new ArgumentNullException(nameof(instance));
        }
        #endregion
        // Must be implemented
        #region Properties
        /// <summary>
        /// Must be implemented. Have the object actually plc block type in
        /// the respective siemens library to call the respective methods
        /// from the API.
        /// </summary>
        public abstract string _name { get; }

        /// <summary>
        /// Read on every GetSupportedExportFormat call, so it may be computed each time rather than
        /// cached.
        /// </summary>
        public abstract List<string> _supportedExportFormats { get; }
        #endregion

        #region methods

        /// <summary>
        /// This implementation will recall the export per options, with a
        /// visual or invisible interaction of the user in the TIA gui.
        /// Collision or custom option simply do not check is any user
        /// attention is neccesary.
        /// </summary>
        /// <param name="filePath">Export block file path
        /// <see cref="String"/></param>
        /// <param name="exportOptions">File export option
        /// <see cref="GeneralExportOptions"/></param>
        /// <remarks>
        /// Expects the existence of the path and the export name provided
        /// by the user, unlike the Scripting Wrapper.
        /// </remarks>
        protected abstract void InnerExport(string filePath,
            GeneralExportOptions exportOptions);

        /// <summary>
        /// Have the respective block export as external source with the
        /// respective given options.
        /// </summary>
        /// <param name="targetDirectoryPath">Target
        /// <see cref="DirectoryInfo"/> path</param>
        /// <param name="keepFolderStructure"> Keep
        /// folder structure if used
        /// <see cref= "bool" /></param>
        /// <remarks>
        /// This method is not implemented for simple types. Support for it
        /// should be implemented in the PLC or in DataBlock export methods
        /// </remarks>
        protected abstract void InnerGenerateExternalSource(
            string targetDirectoryPath, bool keepFolderStructure);

        /// <summary>
        /// Inner export as documents to support the export of
        /// strict data types in XML.
        /// </summary>
        /// <param name="dir">Directory to export <see cref="DirectoryInfo"/></param>
        /// <param name="fileNameWithoutExtension">
        /// File name without extension
        /// <see cref="string"/></param>
        protected abstract void InnerExportAsDocuments(DirectoryInfo dir,
            string fileNameWithoutExtension);

        /// <summary>
        /// Automatically generated but not implemented get parent group.
        /// </summary>
        protected abstract List<string> GetParentGroupName();

        /// <summary>
        /// Get the type name of this plc object.
        /// </summary>
        public new abstract string GetType();

        /// <summary>
        /// Simple conversion of the ExportOption enum clr to convert to the
        /// respective dll version of this enumerator called
        /// <see cref="ExportOptions"/>
        /// </summary>
        /// <param name="exportOptions">
        /// Export option <see cref="GeneralExportOptions"/>
        /// </param>
        /// <returns></returns>
        protected Siemens.Engineering.ExportOptions ParseOptions(GeneralExportOptions exportOptions)
        {
            Siemens.Engineering.ExportOptions options;
            switch (exportOptions)
            {
                case GeneralExportOptions.WithDefaults:
                    options = Siemens.Engineering.ExportOptions.WithDefaults;
                    break;
                case GeneralExportOptions.None:
                    options = Siemens.Engineering.ExportOptions.None;
                    break;
                case GeneralExportOptions.WithReadOnly:
                    options = Siemens.Engineering.ExportOptions.WithReadOnly;
                    break;
                default:
                    // Any option outside the three mapped values throws, so a new contract value
                    // needs a case here.
                    throw new ArgumentOutOfRangeException(nameof(exportOptions),
                        exportOptions, null);
            }
            return options;
        }

        /// <summary>
        /// GUID of the library type that the instance belongs to.
        /// </summary>
        protected string GetTypeGuidBase(Siemens.Engineering.Library.Types.LibraryTypeInstanceInfo info)
        {
            return info.LibraryTypeVersion.TypeObject.Guid.ToString();
        }

        /// <summary>
        /// GUID of the library type version that the instance was created from.
        /// </summary>
        protected string GetTypeVersionGuidBase(Siemens.Engineering.Library.Types.LibraryTypeInstanceInfo info)
        {
            return info.LibraryTypeVersion.Guid.ToString();
        }

        #region methods
        /// <summary>
        /// Get the name of this plc block.
        /// </summary>
        /// <returns>String name of the plc block.</returns>
        public string GetName()
        {
            try
            {
                // The subclass name getter runs inside the try, so engineering faults raised by it
                // come out as OpennessAccessException.
                return this._name;

            }
            catch (Exception ex)
                when (ex is EngineeringException or NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("", e);
                throw e;
            }
        }

        /// <summary>
        /// Get list of supported export format of this plc block.
        /// </summary>
        /// <returns>Supported formats.</returns>
        public IReadOnlyList<string> GetSupportedExportFormat()
        {
            var supportedFormats = new List<string>();
            try
            {
                this._log.Info("");
                // The list is copied into a new list, so callers can't change the subclass's list
                // through the result.
                foreach (var format in this._supportedExportFormats)
                {
                    supportedFormats.Add(format);
                }
            }
            catch (Exception ex)
                when (ex is EngineeringException or NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("", e);
                throw e;
            }

            return supportedFormats.AsReadOnly();
        }

        /// <summary>
        /// Export method for the different formats.
        /// </summary>
        /// <param name="targetDirectoryPath">Target <see cref="string"/></param>
        /// <param name="exportFormat">Export format <see cref="string"/></param>
        /// <param name="exportOptions">Export options <see cref="string"/></param>
        /// <param name="keepFolderStructure">
        /// Optional, keep folder structure if used <see cref="bool"/>
        /// </param>
        public void Export(string targetDirectoryPath,
            GeneralExportFormats exportFormat, GeneralExportOptions exportOptions,
            [Optional] bool keepFolderStructure)
        {
            try
            {
                switch (exportFormat)
                {
                    case GeneralExportFormats.UserXML:
                        // Compute path for plc blocks
                        var path = BasicHelper.BuildPath(targetDirectoryPath, null,
                            this.GetName(), "xml");
                        // With folder structure, the file goes under the parent group names.
                        // Without it, all objects share the target directory, so objects with the
                        // same name overwrite each other.
                        if (keepFolderStructure)
                        {
                            path = BasicHelper.BuildPath(targetDirectoryPath,
                                this.GetParentGroupName(), this.GetName(),
                                "xml");
                        }

                        // Having a plc block of the same name in the same path
                        // may cause an exception.
                        if (File.Exists(path))
                        {
                            // Any existing file is removed first, because the export may throw
                            // when the target file exists.
                            File.Delete(path);
                        }

                        // Create the path if it is not existence.
                        // In other case, the respective exception will be thrown
                        // by te API.
                        Directory.CreateDirectory(BasicHelper.NameToPathName(Path.GetDirectoryName(path)));
                        // The directory created above includes any group subfolders that
                        // BuildPath added.
                        this.InnerExport(path, exportOptions);
                        break;
                    case GeneralExportFormats.SCL:
                        this.InnerGenerateExternalSource(targetDirectoryPath,
                            keepFolderStructure);
                        break;
                    case GeneralExportFormats.SourceAndXML:
                    // Unknown formats fall through to the document export, so no value of the enum
                    // is rejected.
                    default:
                        // This library only supports s7dcl & s7res series format
                        var name = this.GetName();
                        var path1 = targetDirectoryPath;
                        if (keepFolderStructure)
                        {
                            path1 = BasicHelper.BuildFolderPath(targetDirectoryPath,
                                this.GetParentGroupName());
                        }
                        // Unlike the XML case, this creates the full folder that is actually
                        // written to, including the group subfolders.
                        if (!Directory.Exists(path1))
                        {
                            Directory.CreateDirectory(
                                BasicHelper.NameToPathName(path1));
                        }
                        // Prepare the files for deletion
                        var fileExtensions = new List<string>();
                        fileExtensions.Add(".s7dcl");
                        fileExtensions.Add(".s7res");

                        // Both document files are removed before export, so leftovers from an
                        // earlier export never mix with new output.
                        foreach (var extension in fileExtensions)
                        {
                            var filePath = Path.Combine(path1, name + extension);
                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                                this._log.Info($"Deleted existing file: {filePath}");
                            }
                        }

                        this.InnerExportAsDocuments(new DirectoryInfo(path1),
                            name);
                        break;
                }
            }
            catch (Exception ex)
                when (ex is EngineeringException or NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("", e);
                throw e;
            }
        }

        #region fingerprint GET

        /// <summary>
        /// Gets the fingerprints of a plc object. Use the attribute
        /// FingerprintType to determine the scope of the fingerprints.
        /// </summary>
        /// <returns>A tuple value of fingerprints, FirstItem is the
        /// fingerprint type and second is the value of it.</returns>
        public List<Tuple<string, string>> GetFingerprints()
        {
            try
            {
                // The generic GetService is called through reflection on the runtime type, because
                // only IEngineeringObject is known here.
                var ft = ((object)this._instance).GetType().GetMethod("GetService")
                    .MakeGenericMethod(typeof(FingerprintProvider))
                    .Invoke(this._instance, null) as FingerprintProvider;
                // Null is returned, not an empty list, when the object has no fingerprint service.
                // Each tuple holds the fingerprint id as text and its value.
                return ft?.GetFingerprints()
                    .Select(fingerprint =>
                        new Tuple<string, string>(fingerprint.Id.ToString(), fingerprint.Value))
                    .ToList();
            }
            catch (Exception ex)
                when (ex is EngineeringException or NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("", e);
                throw e;
            }
        }
        #endregion

        /// <summary>
        /// Retrieves the relative path of the current group showing the path
        /// to the block/datatype/datablock/tag table/etc in its respective
        /// folder structure
        /// </summary>
        /// <returns>A string containing the relative path</returns>
        public string GetRelativePath()
        {
            try
            {
                // Groups are joined with forward slashes whatever the OS separator. For example,
                // groups "A","B" become "A/B". No groups gives an empty string.
                return Path.Combine(this.GetParentGroupName().ToArray()).Replace("\\",
                    "/");
            }
            catch (Exception ex)
                when (ex is EngineeringException or NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("Error retrieving group path.", e);
                throw e;
            }
        }

        /// <summary>
        /// Retrieves the full path of the current PLC object showing the path 
        /// to the device/software unit/plc block/tag table/datatype/datablock/tag
        /// </summary>
        /// <returns>A string containing the full path</returns>
        public string GetFullPath()
        {
            try
            {
                // Walks up the parents and puts each container name in front, building for example
                // "Dev/Software units/U1/Folder".
                var parent = ((IEngineeringInstance)this._instance).Parent;
                var path = "";
                while (parent != null)
                {
                    string containerName = null;
                    //IEngineeringInstance.GetInstance ultimately throws an exception because PlcSoftware is not supported
                    //Hopefully our parent never has an attribute "Name" except when we use it
                    if (parent.ToString() == "Siemens.Engineering.SW.PlcSoftware"
                        || parent.ToString() == "Siemens.Engineering.HW.DeviceImpl"
                        || parent.ToString() == "Siemens.Engineering.HW.Features.SoftwareContainer")
                    {
                        // Software and device containers add no segment to the path.
                        containerName = null;
                    }
                    //Prepend Software Units folder name if needed
                    else if (parent.ToString() == "Siemens.Engineering.SW.Units.PlcUnit")
                    {
                        try
                        {
                            // Errors from reading the attribute are swallowed and the level is
                            // skipped, so one unreadable parent doesn't abort the path.
                            containerName = "Software units/" + (parent.GetAttribute("Name") as string);
                        }
                        catch
                        {
                        }
                    }
                    else if (parent.GetAttributeInfos().Any(x => x.Name == "Name"))
                    {
                        try
                        {
                            containerName = parent.GetAttribute("Name") as string;
                        }
                        catch
                        {
                        }
                    }
                    // Null or empty names add no segment, which also avoids double slashes.
                    if (!string.IsNullOrEmpty(containerName))
                    {
                        path = $"/{containerName}{path}";
                    }

                    parent = ((IEngineeringInstance)parent).Parent;
                    //Possibly because of ambiguity between the API class Siemens.TiaPortal.OpennessContracts.Interfaces.Device
                    //and the class of Siemens interface Siemens.Engineering.Project,
                    //sometimes type casting just does not work
                    //so we also check for null. For instance, with
                    //the first online connection after opening TIA, type casting
                    //is broken.
                    if (parent is Siemens.Engineering.Project || parent == null)
                    {
                        // The walk stops at the project or at a missing parent, so the project
                        // name is never part of the path.
                        break;
                    }
                }

                // Trims the leading slash added by the first prepend. An object with no named
                // parents gives an empty string.
                return path.TrimStart('/');
            }
            catch (Exception ex)
                when (ex is EngineeringException or NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("Error retrieving group path.", e);
                throw e;
            }
        }
        #endregion methods
        #endregion methods
    }
}
