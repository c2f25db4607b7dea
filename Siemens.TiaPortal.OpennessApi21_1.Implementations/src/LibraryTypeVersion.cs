using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Library;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Each wrapper holds exactly one engineering version. Methods that return versions, such as
    /// Edit, return new wrappers.
    /// </summary>
    public class LibraryTypeVersion : BaseScripting, ILibraryTypeVersion
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.Types.LibraryTypeVersion _libraryTypeVersion;
        /// <summary>
        /// This logger is separate from the one passed to the base class, though both share the
        /// same category.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(LibraryTypeVersion));

        internal LibraryTypeVersion(Siemens.Engineering.Library.Types.LibraryTypeVersion libraryTypeVersion)
               : base(libraryTypeVersion, LogManager.GetLogger(typeof(LibraryTypeVersion)))
        {
            // The base class receives the same engineering object, and null is rejected here, so
            // every member can dereference the field without checks.
            _libraryTypeVersion = libraryTypeVersion ?? throw new ArgumentNullException(nameof(libraryTypeVersion));
        }

        #pragma warning disable SYSLIB0004
        /// <summary>
        /// Returning null from InitializeLifetimeService gives this remoting object an unlimited
        /// lease, so it is not disconnected while scripts hold it across calls.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService() { return null; }
        #pragma warning restore SYSLIB0004

        /// <summary>
        /// Deletes the type version
        /// </summary>
        protected override void InnerDelete()
        {
            // Deletion goes straight to the engineering object. The base class decides when this
            // runs.
            _libraryTypeVersion.Delete();
        }

        public string GetAuthor()
        {
            _log.Info($"Retrieving author for version '{_libraryTypeVersion.VersionNumber}'...");
            string result;
            try
            {
                result = _libraryTypeVersion.Author;
                _log.Debug($"Retrieved author for version '{_libraryTypeVersion.VersionNumber}': '{result}'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only engineering exceptions are converted, with the message trimmed. Any other
                // exception propagates unchanged, and getters do not log the error.
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return result;
        }

        /// <summary>
        /// Gets the GUID of the type version
        /// </summary>
        /// <returns>The GUID of the type version</returns>
        public Guid GetGuid()
        {
            _log.Info($"Retrieving GUID for version '{_libraryTypeVersion.VersionNumber}'...");
            Guid result;
            try
            {
                result = _libraryTypeVersion.Guid;
                _log.Debug($"Retrieved GUID for version '{_libraryTypeVersion.VersionNumber}': {result}");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return result;
        }

        /// <summary>
        /// Gets the date of when the type version was last modified
        /// </summary>
        /// <returns>The date of when the type version was last modified</returns>
        public DateTime GetModifiedDate()
        {
            _log.Info($"Retrieving modified date for version '{_libraryTypeVersion.VersionNumber}'...");
            DateTime result;
            try
            {
                result = _libraryTypeVersion.ModifiedDate;
                _log.Debug($"Retrieved modified date for version '{_libraryTypeVersion.VersionNumber}': {result}");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return result;
        }

        /// <summary>
        /// Gets the state of the type version
        /// </summary>
        /// <returns>The state of the type version</returns>
        public Siemens.TiaPortal.OpennessContracts.Enums.LibraryTypeVersionState GetState()
        {
            _log.Info($"Retrieving state for version '{_libraryTypeVersion.VersionNumber}'...");
            Siemens.TiaPortal.OpennessContracts.Enums.LibraryTypeVersionState result;
            try
            {
                // This is a direct numeric cast between the two enums. Their member values must
                // stay aligned, because a value with no counterpart passes through unnamed.
                result = (Siemens.TiaPortal.OpennessContracts.Enums.LibraryTypeVersionState)_libraryTypeVersion.State;
                _log.Debug($"Retrieved state for version '{_libraryTypeVersion.VersionNumber}': {result}");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return result;
        }

        /// <summary>
        /// Gets the type object of the type version
        /// </summary>
        /// <returns>The type object of the type version</returns>
        public ILibraryType GetTypeObject()
        {
            _log.Info($"Retrieving type object for version '{_libraryTypeVersion.VersionNumber}'...");
            LibraryType result;
            try
            {
                // Each call creates a new wrapper around the type object, so wrappers from
                // separate calls are not the same instance.
                result = new LibraryType(_libraryTypeVersion.TypeObject);
                _log.Debug($"Retrieved type object '{_libraryTypeVersion.TypeObject.Name}' for version '{_libraryTypeVersion.VersionNumber}'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return result;
        }

        /// <summary>
        /// Gets the version number of the type version
        /// </summary>
        /// <returns>The version number of the type version</returns>
        public Version GetVersionNumber()
        {
            // The version number is not in this log line; the Debug line after the read includes
            // it.
            _log.Info($"Retrieving version number...");
            Version result;
            try
            {
                result = _libraryTypeVersion.VersionNumber;
                _log.Debug($"Retrieved version number: '{result}'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return result;
        }

        /// <summary>
        /// Finds instances of the type across all devices in the project
        /// </summary>
        /// <returns>List of instances of the type in the project</returns>
        public IReadOnlyList<IPlcDataBase> FindInstances(string deviceName)
        {
            _log.Info($"Searching for instances of type '{_libraryTypeVersion.TypeObject.Name}' version '{_libraryTypeVersion.VersionNumber}'" +
                (string.IsNullOrEmpty(deviceName) ? " across all devices..." : $" on device '{deviceName}'..."));
            try
            {
                IEnumerable<IInstanceSearchScope> instanceSearchScopes = null;
                // This returns null when no Project or MultiuserProject ancestor exists. The
                // cached path then throws ArgumentNullException, while the by-name path yields
                // nothing and returns an empty list.
                IEngineeringObject engineeringObjectProject = GetParentProject(_libraryTypeVersion);
                if (string.IsNullOrEmpty(deviceName))
                {
                    // Without a device name, the cached list of every PLC software in the project
                    // is searched. It is refreshed only when the project's LastModified moves past
                    // the cache time.
                    instanceSearchScopes = GetCachedPlcSoftware(engineeringObjectProject as ProjectBase);
                }
                else
                {
                    // With a device name, the search is never cached. Matching is by device item
                    // name, case-insensitive, and can return several PLC softwares.
                    instanceSearchScopes = EnumeratePlcSoftwareByName(engineeringObjectProject as ProjectBase, deviceName).ToList();
                }
                var instances = new List<IPlcDataBase>();
                foreach (var instanceSearchScope in instanceSearchScopes)
                {
                    var instancesFound = _libraryTypeVersion.FindInstances(instanceSearchScope);
                    foreach (var instanceFound in instancesFound)
                    {
                        var instanceType = instanceFound.LibraryTypeVersion.TypeObject;
                        // The check compares the runtime type's full name as a string, so a
                        // renamed or subclassed type would no longer be matched.
                        if (instanceType.GetType().ToString().Equals("Siemens.Engineering.SW.Types.PlcDocumentLibraryType"))
                        {
                            // note: Named Valuse are a legacy feature from V2 and are not supported anymore, but they are still present in the Type structure
                            // however, Named Values in Multiuser projects are somehow detected as such; so just ignore these instances for now
                            _log.Warn("Found named value type; finding instances of this type is not supported via Openness for API version V20");
                            // Skipped instances are left out of the result entirely, so the
                            // returned count can be lower than the number of instances the
                            // engineering API reported.
                            continue;
                        }

                        // Only blocks and PLC types map to wrappers. Other instance kinds return
                        // null and are dropped without a log entry.
                        var instance = CastEngineeringObjectToScriptingObject(instanceFound.LibraryTypeInstance);
                        if (instance != null)
                        {
                            _log.Debug($"Found instance of type '{instanceType.Name}'");
                            instances.Add(instance);
                        }
                    }
                }
                _log.Debug($"Found {instances.Count} instance(s) of type '{_libraryTypeVersion.TypeObject.Name}' version '{_libraryTypeVersion.VersionNumber}'");
                return instances;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
        }

        /// <summary>
        /// Instantiates (copies) the type version to the specified device, software unit, and folder path
        /// </summary>
        /// <param name="deviceName">Device name where the type is to be copied</param>
        /// <param name="softwareUnitName">Software unit name where the type is to be copied. If not provided, the type is copied to the root software unit</param>
        /// <param name="folderPath">The folder path, e.g. "folder\subfolder". If not provided, the type is copied to the root group</param>
        public void Instantiate(string deviceName, string softwareUnitName, string folderPath)
        {
            _log.Info($"Instantiating '{_libraryTypeVersion.TypeObject.Name}' v{_libraryTypeVersion.VersionNumber}" +
                $" on device '{deviceName}'" +
                (string.IsNullOrEmpty(softwareUnitName) ? "" : $", unit '{softwareUnitName}'") +
                (string.IsNullOrEmpty(folderPath) ? "" : $", folder '{folderPath}'") + "...");
            try
            {
                Siemens.Engineering.Project engineeringObjectProject = BasicHelper.GetParentProject(_libraryTypeVersion);
                SoftwareContainer softwareContainer = BasicHelper.GetSoftwareContainerByDeviceName(deviceName, engineeringObjectProject);
                // This is computed before the container check. An empty path gives zero parts and
                // selects the root group.
                ReadOnlyCollection<string> folderStructure = BasicHelper.GetFolderStructure(folderPath);
                // A device without a software container only logs a warning. The caller cannot
                // tell that nothing was created.
                if (softwareContainer != null)
                {
                    // instantiate blocks to PLC software
                    if (softwareContainer.Software is PlcSoftware && _libraryTypeVersion is CodeBlockLibraryTypeVersion)
                    {
                        if (!string.IsNullOrEmpty(softwareUnitName))
                        {
                            var plcSoftwareUnit = BasicHelper.GetSoftwareUnitByName(softwareUnitName, softwareContainer.Software as PlcSoftware);
                            // An unknown software unit name silently skips creation. It does not
                            // fall back to the root software.
                            if (plcSoftwareUnit != null)
                            {
                                if (folderStructure.Count > 0)
                                {
                                    var blockGroup = plcSoftwareUnit.BlockGroup;
                                    // Missing folders in the path are created, and existing ones
                                    // are reused.
                                    var parentFolder = ImportHelper.CreateOrGetBlockGroupStructure(blockGroup, folderStructure.ToList());
                                    parentFolder.Blocks.CreateFrom(_libraryTypeVersion as CodeBlockLibraryTypeVersion);
                                    _log.Info($"PLC block '{_libraryTypeVersion.TypeObject.Name}' instantiated in unit '{softwareUnitName}', group '{parentFolder.Name}' on device '{deviceName}'");
                                }
                                else
                                {
                                    var blockGroup = plcSoftwareUnit.BlockGroup;
                                    blockGroup.Blocks.CreateFrom(_libraryTypeVersion as CodeBlockLibraryTypeVersion);
                                    _log.Info($"PLC block '{_libraryTypeVersion.TypeObject.Name}' instantiated in unit '{softwareUnitName}' on device '{deviceName}'");
                                }
                            }
                        }
                        else if (folderStructure.Count > 0)
                        {
                            PlcBlockGroup parentFolder = ImportHelper.CreateOrGetBlockGroupStructure((softwareContainer.Software as PlcSoftware).BlockGroup, folderStructure.ToList());
                            parentFolder.Blocks.CreateFrom(_libraryTypeVersion as CodeBlockLibraryTypeVersion);
                            _log.Info($"PLC block '{_libraryTypeVersion.TypeObject.Name}' instantiated in group '{parentFolder.Name}' on device '{deviceName}'");
                        }
                        else
                        {
                            (softwareContainer.Software as PlcSoftware).BlockGroup.Blocks.CreateFrom(_libraryTypeVersion as CodeBlockLibraryTypeVersion);
                            _log.Info($"PLC block '{_libraryTypeVersion.TypeObject.Name}' instantiated on device '{deviceName}'");
                        }
                    }

                    // instantiate types to PLC software
                    if (softwareContainer.Software is PlcSoftware && _libraryTypeVersion is PlcTypeLibraryTypeVersion)
                    {
                        if (!string.IsNullOrEmpty(softwareUnitName))
                        {
                            var plcSoftwareUnit = BasicHelper.GetSoftwareUnitByName(softwareUnitName, softwareContainer.Software as PlcSoftware);
                            if (plcSoftwareUnit != null)
                            {
                                if (folderStructure.Count > 0)
                                {
                                    var typeGroup = plcSoftwareUnit.TypeGroup;
                                    var parentFolder = ImportHelper.CreateOrGetTypeStructure(typeGroup, folderStructure.ToList());
                                    parentFolder.Types.CreateFrom(_libraryTypeVersion as PlcTypeLibraryTypeVersion);
                                    _log.Info($"PLC type '{_libraryTypeVersion.TypeObject.Name}' instantiated in unit '{softwareUnitName}', group '{parentFolder.Name}' on device '{deviceName}'");
                                }
                                else
                                {
                                    var typeGroup = plcSoftwareUnit.TypeGroup;
                                    typeGroup.Types.CreateFrom(_libraryTypeVersion as PlcTypeLibraryTypeVersion);
                                    _log.Info($"PLC type '{_libraryTypeVersion.TypeObject.Name}' instantiated in unit '{softwareUnitName}' on device '{deviceName}'");
                                }
                            }
                        }
                        else if (folderStructure.Count > 0)
                        {
                            PlcTypeUserGroup parentFolder = ImportHelper.CreateOrGetTypeStructure((softwareContainer.Software as PlcSoftware).TypeGroup, folderStructure.ToList());
                            parentFolder.Types.CreateFrom(_libraryTypeVersion as PlcTypeLibraryTypeVersion);
                            _log.Info($"PLC type '{_libraryTypeVersion.TypeObject.Name}' instantiated in group '{parentFolder.Name}' on device '{deviceName}'");
                        }
                        else
                        {
                            (softwareContainer.Software as PlcSoftware).TypeGroup.Types.CreateFrom(_libraryTypeVersion as PlcTypeLibraryTypeVersion);
                            _log.Info($"PLC type '{_libraryTypeVersion.TypeObject.Name}' instantiated on device '{deviceName}'");
                        }
                    }

                    // instantiate screens to HMI target
                    if (softwareContainer.Software is Siemens.Engineering.Hmi.HmiTarget && _libraryTypeVersion is Siemens.Engineering.Hmi.Screen.ScreenLibraryTypeVersion)
                    {
                        // HMI targets have no software units, so softwareUnitName is ignored for
                        // screens and scripts.
                        if (folderStructure.Count > 0)
                        {
                            Siemens.Engineering.Hmi.Screen.ScreenUserFolder parentFolder = ImportHelper.CreateOrGetScreenStructure((softwareContainer.Software as Siemens.Engineering.Hmi.HmiTarget).ScreenFolder, folderStructure.ToList());
                            parentFolder.Screens.CreateFrom(_libraryTypeVersion as Siemens.Engineering.Hmi.Screen.ScreenLibraryTypeVersion);
                            _log.Info($"Screen '{_libraryTypeVersion.TypeObject.Name}' instantiated in group '{parentFolder.Name}' on device '{deviceName}'");
                        }
                        else
                        {
                            (softwareContainer.Software as Siemens.Engineering.Hmi.HmiTarget).ScreenFolder.Screens.CreateFrom(_libraryTypeVersion as Siemens.Engineering.Hmi.Screen.ScreenLibraryTypeVersion);
                            _log.Info($"Screen '{_libraryTypeVersion.TypeObject.Name}' instantiated on device '{deviceName}'");
                        }
                    }

                    // instantiate scripts to HMI target
                    if (softwareContainer.Software is Siemens.Engineering.Hmi.HmiTarget && _libraryTypeVersion is Siemens.Engineering.Hmi.RuntimeScripting.VBScriptLibraryTypeVersion)
                    {
                        if (folderStructure.Count > 0)
                        {
                            Siemens.Engineering.Hmi.RuntimeScripting.VBScriptUserFolder parentFolder = ImportHelper.CreateOrGetScriptStructure((softwareContainer.Software as Siemens.Engineering.Hmi.HmiTarget).VBScriptFolder, folderStructure.ToList());
                            parentFolder.VBScripts.CreateFrom(_libraryTypeVersion as Siemens.Engineering.Hmi.RuntimeScripting.VBScriptLibraryTypeVersion);
                            _log.Info($"VBScript '{_libraryTypeVersion.TypeObject.Name}' instantiated in group '{parentFolder.Name}' on device '{deviceName}'");
                        }
                        else
                        {
                            (softwareContainer.Software as Siemens.Engineering.Hmi.HmiTarget).VBScriptFolder.VBScripts.CreateFrom(_libraryTypeVersion as Siemens.Engineering.Hmi.RuntimeScripting.VBScriptLibraryTypeVersion);
                            _log.Info($"VBScript '{_libraryTypeVersion.TypeObject.Name}' instantiated on device '{deviceName}'");
                        }
                    }
                }
                else
                {
                    _log.Warn($"Software container not found for device '{deviceName}', instantiation skipped");
                }
                _log.Debug($"Instantiation finished for '{_libraryTypeVersion.TypeObject.Name}' v{_libraryTypeVersion.VersionNumber}");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
        }

        /// <summary>
        /// Gets the files formats supported by the type version
        /// </summary>
        /// <returns>List of supported file formats</returns>
        public IReadOnlyList<string> GetSupportedExportFormat()
        {
            _log.Info($"Retrieving supported export formats for '{_libraryTypeVersion.TypeObject.Name}' v{_libraryTypeVersion.VersionNumber}...");
            var formatHashSet = new HashSet<string>();
            try
            {
                foreach (var format in _libraryTypeVersion.TypeObject.GetSupportedExportFormats())
                {
                    // Each "SimaticMLWithExportOptions..." variant is reported under the plain
                    // alias "SimaticML" as well, and Export maps that alias back.
                    if (format.StartsWith("SimaticMLWithExportOptions"))
                    {
                        formatHashSet.Add("SimaticML");
                    }
                    // External Source format covers a set of file extensions
                    if (format.Equals("AWL") || format.Equals("SCL") || format.Equals("UDT"))
                    {
                        formatHashSet.Add("ExternalSource");
                    }
                    // The raw format is always added too, so callers see both the alias and the
                    // concrete name. The HashSet removes duplicates, and its output order is not
                    // guaranteed.
                    formatHashSet.Add(format);
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
            _log.Debug($"Found {formatHashSet.Count} supported export format(s): {string.Join(", ", formatHashSet)}");
            return formatHashSet.ToList();
        }

        /// <summary>
        /// Exports the type version to the target directory folder, using the specified format and export options
        /// </summary>
        /// <param name="targetDirectoryPath">The directory folder path where the file will be exported</param>
        /// <param name="format">File format to be exported (e.g. "AWL" for AWL files, "SimaticML", "SimaticSD" for SD archive, etc.,
        /// ingored for single User Defined Type (UDT), use the related value also for exporting all types)</param>
        /// <param name="libraryExportOptions">Options for the backup</param>
        /// <param name="keepFolderStructure">A parameter to avoid file path conflicts when exporting multiple types with the same name</param>
        public void Export(string targetDirectoryPath, string format, Siemens.TiaPortal.OpennessContracts.Enums.LibraryExportOptions libraryExportOptions, [Optional] Boolean keepFolderStructure)
        {
            _log.Info($"Exporting '{_libraryTypeVersion.TypeObject.Name}' v{_libraryTypeVersion.VersionNumber}" +
                $" to '{targetDirectoryPath}' (format: '{format}', options: '{libraryExportOptions}')...");
            try
            {
                Siemens.Engineering.Library.LibraryExportOptions exportOption = Siemens.Engineering.Library.LibraryExportOptions.None;
                switch (libraryExportOptions)
                {
                    case Siemens.TiaPortal.OpennessContracts.Enums.LibraryExportOptions.None:
                        exportOption = Siemens.Engineering.Library.LibraryExportOptions.None;
                        break;
                    case Siemens.TiaPortal.OpennessContracts.Enums.LibraryExportOptions.Force:
                        exportOption = Siemens.Engineering.Library.LibraryExportOptions.Force;
                        break;
                    case Siemens.TiaPortal.OpennessContracts.Enums.LibraryExportOptions.IgnoreUnitSpecificDependencies:
                        exportOption = Siemens.Engineering.Library.LibraryExportOptions.IgnoreUnitSpecificDependencies;
                        break;
                    // Unknown option values fall back to IgnoreUnitSpecificDependencies, not to
                    // None.
                    default:
                        exportOption = Siemens.Engineering.Library.LibraryExportOptions.IgnoreUnitSpecificDependencies;
                        break;
                }

                string targetDirectoryPathDerived = targetDirectoryPath;
                // A null or empty format resolves to SimaticSD when supported, otherwise to the
                // first supported format.
                string formatDerived = ParseSupportedFormat(format);
                if (string.IsNullOrEmpty(formatDerived) == false)
                {
                    string fileName = _libraryTypeVersion.TypeObject.Name;
                    if (keepFolderStructure)
                    {
                        // With keepFolderStructure set, the type's library folder is appended to
                        // the path. Same-named types from different folders then land in different
                        // directories.
                        targetDirectoryPathDerived = BasicHelper.BuildFolderPath(targetDirectoryPath, GetParentGroupName<LibraryTypeUserFolder, LibraryTypeSystemFolder>(_libraryTypeVersion.TypeObject));
                    }

                    if (!Directory.Exists(targetDirectoryPathDerived))
                    {
                        // The directory is created from a sanitized path name, while the existence
                        // check and the export use the unsanitized path.
                        Directory.CreateDirectory(BasicHelper.NameToPathName(targetDirectoryPathDerived));
                    }

                    // Delete existing files to avoid export conflict
                    var extensions = new List<string>();
                    // Only .s7dcl and .s7res files named after the type are removed beforehand.
                    // Files of other formats with that name stay and may conflict with the export.
                    extensions.Add(".s7dcl");
                    extensions.Add(".s7res");

                    foreach (var extension in extensions)
                    {
                        string filePath = Path.Combine(targetDirectoryPathDerived, fileName + extension);
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                            _log.Debug($"Deleted existing file: '{filePath}'");
                        }
                    }

                    // Export the LibraryTypeVersion
                    var exportTransferResult = _libraryTypeVersion.ExportAsDocuments(new DirectoryInfo(targetDirectoryPathDerived), fileName, formatDerived, exportOption);

                    // Handle feedback
                    if (exportTransferResult != null && exportTransferResult.TransferResultState == TransferResultState.Successful)
                    {
                        _log.Debug($"'{_libraryTypeVersion.TypeObject.Name}' exported successfully with format '{formatDerived}'");
                    }
                    else
                    {
                        _log.Warn($"Export of '{_libraryTypeVersion.TypeObject.Name}' completed with state: {exportTransferResult?.TransferResultState}");
                    }
                }
                else
                {
                    // An unsupported requested format skips the export without throwing.
                    // ParseSupportedFormat has already logged why.
                    _log.Warn($"Export skipped: no valid format resolved for '{_libraryTypeVersion.TypeObject.Name}'");
                }
                _log.Debug($"Export finished for '{_libraryTypeVersion.TypeObject.Name}'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
        }

        /// <summary>
        /// Edits the type version in the project
        /// </summary>
        /// <returns>The type version that is in edit mode</returns>
        public ILibraryTypeVersion Edit(string deviceName)
        {
            _log.Info($"Opening '{_libraryTypeVersion.TypeObject.Name}' v{_libraryTypeVersion.VersionNumber} for editing" +
                (string.IsNullOrEmpty(deviceName) ? "..." : $" on device '{deviceName}'..."));
            LibraryTypeVersion result;
            try
            {
                if (string.IsNullOrEmpty(deviceName))
                {
                    // Without a device name, the version is opened for editing with no instance
                    // context.
                    var libraryTypeVersion = _libraryTypeVersion.Edit();
                    _log.Debug($"'{_libraryTypeVersion.TypeObject.Name}' opened for editing successfully");
                    result = new LibraryTypeVersion(libraryTypeVersion);
                }
                else
                {
                    IEnumerable<IInstanceSearchScope> instanceSearchScopes = null;
                    instanceSearchScopes = EnumeratePlcSoftwareByName(GetParentProject(_libraryTypeVersion) as ProjectBase, deviceName).ToList();
                    // Editing by device needs exactly one PLC software. Zero matches, or a name
                    // that matches several items or nested CPUs, returns null instead of throwing.
                    if (instanceSearchScopes.Count() != 1)
                    {
                        _log.Error($"Expected exactly one device named '{deviceName}' but found {instanceSearchScopes.Count()}; please specify a unique device name");
                        _log.Debug($"Edit finished without result for '{_libraryTypeVersion.TypeObject.Name}'");
                        result = null;
                    }
                    else
                    {
                        var instanceSearchScope = instanceSearchScopes.FirstOrDefault();

                        // find all instances on plc software
                        IList<LibraryTypeInstanceInfo> itemsFound = _libraryTypeVersion.FindInstances(instanceSearchScope);
                        // get first instance of the found instances
                        if (itemsFound.Count == 0)
                        {
                            _log.Error($"No instances of type '{_libraryTypeVersion.TypeObject.Name}' found on device '{deviceName}'");
                            _log.Debug($"Edit finished without result for '{_libraryTypeVersion.TypeObject.Name}'");
                            result = null;
                        }
                        else
                        {
                            // When several instances exist on the device, the first one reported
                            // by the API is edited, and the rest are not considered.
                            var instanceInfo = itemsFound.First();
                            // The edited version is a different engineering object, so it is
                            // wrapped anew instead of reusing this wrapper.
                            var libraryTypeVersion = _libraryTypeVersion.Edit(instanceInfo);
                            _log.Debug($"'{_libraryTypeVersion.TypeObject.Name}' opened for editing on device '{deviceName}' successfully");
                            result = new LibraryTypeVersion(libraryTypeVersion);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
            return result;
        }

        /// <summary>
        /// Releases the type version
        /// </summary>
        /// <param name="mode">Mode for dependencies</param>
        /// <param name="version">Version of the type version</param>
        /// <param name="author">Author</param>
        /// <param name="comment">Comment</param>
        public void Release(LibraryDependenciesMode mode, string version, string author, string comment)
        {
            _log.Info($"Releasing '{_libraryTypeVersion.TypeObject.Name}' as version '{version}' (author: '{author}', mode: '{mode}')...");
            try
            {
                // check for empty version
                if (string.IsNullOrEmpty(version))
                {
                    _log.Error("Release version is invalid or empty");
                    _log.Debug($"Release finished without changes for '{_libraryTypeVersion.TypeObject.Name}'");
                    return;
                }
                // validate and assign version
                var newVersion = new Version(version);

                // Any mode value other than Local, including undefined enum values, releases
                // dependencies globally.
                CreateOrReleaseDependenciesMode createOrReleaseDependenciesMode = CreateOrReleaseDependenciesMode.Global;
                switch (mode)
                {
                    case LibraryDependenciesMode.Global:
                        createOrReleaseDependenciesMode = CreateOrReleaseDependenciesMode.Global;
                        break;
                    case LibraryDependenciesMode.Local:
                        createOrReleaseDependenciesMode = CreateOrReleaseDependenciesMode.Local;
                        break;
                    default:
                        break;
                }
                _libraryTypeVersion.Release(createOrReleaseDependenciesMode, newVersion, author, comment);
                _log.Debug($"'{_libraryTypeVersion.TypeObject.Name}' released as version '{version}' successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
        }

        /// <summary>
        /// Discards the type version
        /// </summary>
        public void Discard()
        {
            _log.Info($"Discarding changes for '{_libraryTypeVersion.TypeObject.Name}' v{_libraryTypeVersion.VersionNumber}...");
            try
            {
                // Discard and SetAsDefault call the engineering API without checking state first.
                // Any state violation surfaces as a converted OpennessAccessException.
                _libraryTypeVersion.Discard();
                _log.Debug($"Changes for '{_libraryTypeVersion.TypeObject.Name}' v{_libraryTypeVersion.VersionNumber} discarded successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
        }

        /// <summary>
        /// Sets the type version as default. This action applies to a released type version
        /// </summary>
        public void SetAsDefault()
        {
            _log.Info($"Setting '{_libraryTypeVersion.TypeObject.Name}' v{_libraryTypeVersion.VersionNumber} as default...");
            try
            {
                _libraryTypeVersion.SetAsDefault();
                _log.Debug($"'{_libraryTypeVersion.TypeObject.Name}' v{_libraryTypeVersion.VersionNumber} set as default successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
        }

        /// <summary>
        /// Retrieves the comment of the type version for the editing language
        /// </summary>
        /// <returns>The comment of the type version for the editing language</returns>
        public string GetComment()
        {
            _log.Info($"Retrieving comment for '{_libraryTypeVersion.TypeObject.Name}' v{_libraryTypeVersion.VersionNumber}...");
            try
            {
                var project = BasicHelper.GetParentProject(_libraryTypeVersion);
                CultureInfo editLanguage = project.LanguageSettings.EditingLanguage.Culture;
                // The comment must match the project's editing language culture exactly. No
                // fallback to another language is attempted.
                var text = _libraryTypeVersion.Comment.Items.FirstOrDefault(x => x.Language.Culture.Equals(editLanguage));
                if (text != null)
                {
                    _log.Debug($"Comment found for '{_libraryTypeVersion.TypeObject.Name}' v{_libraryTypeVersion.VersionNumber}");
                    return text.Text;
                }
                _log.Debug($"No comment found for '{_libraryTypeVersion.TypeObject.Name}' v{_libraryTypeVersion.VersionNumber} in editing language '{editLanguage}'");
                // Null means there is no comment in the editing language. It is not an error.
                return null;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var e = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
        }

        private string ParseSupportedFormat(string format)
        {
            // The supported formats are queried again here, independently of
            // GetSupportedExportFormat, and the sequence is enumerated several times below.
            IEnumerable<string> supportedFormats = _libraryTypeVersion.TypeObject.GetSupportedExportFormats();
            if (supportedFormats.ToList().Count > 0)
            {
                if (string.IsNullOrEmpty(format))
                {
                    // if user didn't specify format, default to SimaticSD if available
                    // else take the first supported
                    if (supportedFormats.Contains("SimaticSD"))
                    {
                        return "SimaticSD";
                    }
                    return supportedFormats.First();
                }
                else
                {
                    switch (format)
                    {
                        // "SimaticML" is exported with the format
                        // "SimaticMLWithExportOptionsWithoutDocumentInfo" when the type supports it
                        case "SimaticML":
                            // The "SimaticML" alias succeeds only with this exact variant. A type
                            // offering only other SimaticML variants returns null.
                            if (supportedFormats.Contains("SimaticMLWithExportOptionsWithoutDocumentInfo"))
                            {
                                return "SimaticMLWithExportOptionsWithoutDocumentInfo";
                            }
                            _log.Error("SimaticML Format is not supported by this type");
                            return null;
                        case "ExternalSource":
                            string[] formatsToCheck = { "AWL", "SCL", "UDT" };
                            // The first of AWL, SCL or UDT in the API's order is chosen, not the
                            // order of formatsToCheck.
                            format = supportedFormats.FirstOrDefault(f => formatsToCheck.Contains(f));

                            if (format == null)
                            {
                                _log.Error("External Source format is not supported by this type");
                            }
                            // This returns directly, so it skips the shared error log below. Null
                            // means no external source format exists.
                            return format;
                        default:
                            // Any other name must match a supported format exactly, including
                            // case.
                            if (supportedFormats.Contains(format))
                            {
                                return format;
                            }
                            // else type not supported
                            break;
                    }
                    // This is reached only from the default branch for an unsupported name. At
                    // this point format still holds the caller's value.
                    _log.Error($"Format {format} is not supported by {_libraryTypeVersion.TypeObject.Name} type");
                }
            }
            else
            {
                _log.Error($" Library version {_libraryTypeVersion.TypeObject.Name} does not support any export formats");
            }

            return null;
        }

        private IPlcDataBase CastEngineeringObjectToScriptingObject(IEngineeringObject engineeringObject)
        {
            // Classification uses the namespace prefix of the runtime type name. Any block class
            // under SW.Blocks becomes a ProgramBlock, and any class under SW.Types becomes a
            // UserDataType.
            var objectType = engineeringObject.GetType().ToString();
            if (objectType != null)
            {
                if (objectType.StartsWith("Siemens.Engineering.SW.Blocks."))
                {
                    return new ProgramBlock(engineeringObject as PlcBlock);
                }
                else if (objectType.StartsWith("Siemens.Engineering.SW.Types."))
                {
                    return new UserDataType(engineeringObject as PlcType);
                }
            }
            return null;
        }

        internal static IEngineeringObject GetParentProject(IEngineeringObject libraryTypeVersion)
        {
            IEngineeringObject engObjParent = libraryTypeVersion.Parent;
            // The walk stops at the first Project or MultiuserProject ancestor. It returns null if
            // the root is reached without one, for example for a global library version.
            while (engObjParent != null && !(engObjParent is Siemens.Engineering.Project || engObjParent is Siemens.Engineering.Multiuser.MultiuserProject))
            {
                engObjParent = engObjParent.Parent;
            }
            return engObjParent;
        }

        /// <summary>
        /// Recursively enumerates all <see cref="PlcSoftware"/> instances contained in the specified
        /// <paramref name="project"/>, including those contained in devices and device user groups.
        /// </summary>
        /// <remarks>
        /// This method traverses all devices in the project and searches each device for
        /// <see cref="PlcSoftware"/> instances.  It also recursively walks through all device
        /// user groups in the project and searches their contained devices for additional
        /// <see cref="PlcSoftware"/> instances.  The traversal includes any nested device items
        /// (for example modules beneath a device) to make sure all software containers are
        /// discovered.
        /// </remarks>
        /// <param name="project">The project to enumerate.  If <c>null</c>, an empty sequence is returned.</param>
        /// <returns>
        /// An <see cref="IEnumerable{T}"/> containing all discovered <see cref="PlcSoftware"/> instances.
        /// If no PLC software is found, the method will simply return an empty sequence.
        /// </returns>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftware(ProjectBase project)
        {
            if (project is null)
            {
                yield break;
            }

            // direct devices on the project
            foreach (var sw in EnumeratePlcSoftwareInDevices(project.Devices, null)) yield return sw;

            // devices inside device user groups
            foreach (var sw in EnumeratePlcSoftwareInGroups(project.DeviceGroups, null)) yield return sw;
        }

        /// <summary>
        /// Recursively enumerates the <see cref="PlcSoftware"/> instances contained in the specified
        /// <paramref name="project"/> whose device item matches <paramref name="deviceName"/>,
        /// including those contained in devices and device user groups.
        /// </summary>
        /// <remarks>
        /// This method traverses all devices in the project and searches each device for
        /// <see cref="PlcSoftware"/> instances.  It also recursively walks through all device
        /// user groups in the project and searches their contained devices for additional
        /// <see cref="PlcSoftware"/> instances.  The traversal includes any nested device items
        /// (for example modules beneath a device) to make sure all software containers are
        /// discovered.
        /// </remarks>
        /// <param name="project">The project to enumerate.  If <c>null</c>, an empty sequence is returned.</param>
        /// <param name="deviceName">Enumerate a specific PLC software by device name.</param>
        /// <returns>
        /// An <see cref="IEnumerable{T}"/> containing all discovered <see cref="PlcSoftware"/> instances.
        /// If no PLC software is found, the method will simply return an empty sequence.
        /// </returns>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareByName(ProjectBase project, string deviceName)
        {
            if (project is null)
            {
                yield break;
            }

            // direct devices on the project
            foreach (var sw in EnumeratePlcSoftwareInDevices(project.Devices, deviceName)) yield return sw;

            // devices inside device user groups
            foreach (var sw in EnumeratePlcSoftwareInGroups(project.DeviceGroups, deviceName)) yield return sw;
        }

        /// <summary>
        /// Recursively enumerates all <see cref="PlcSoftware"/> instances contained in the
        /// specified <paramref name="groups"/> hierarchy.  This includes both direct devices
        /// contained in each group as well as any nested subgroups.
        /// </summary>
        /// <remarks>
        /// This helper is used by <see cref="EnumeratePlcSoftware"/> to
        /// traverse the device user group tree.  It does not itself inspect the root
        /// <see cref="ProjectBase.DeviceGroups"/> collection; callers should pass the
        /// relevant <see cref="DeviceUserGroupComposition"/> instance.
        /// </remarks>
        /// <param name="groups">The collection of device user groups to search.</param>
        /// <param name="deviceName">The device to search only.</param>
        /// <returns>An enumeration of any discovered <see cref="PlcSoftware"/> instances.</returns>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInGroups(DeviceUserGroupComposition groups, string deviceName)
        {
            foreach (DeviceUserGroup group in groups)
            {
                // process devices directly within the group
                foreach (var sw in EnumeratePlcSoftwareInDevices(group.Devices, deviceName)) yield return sw;

                // recursively process nested subgroups
                foreach (var sw in EnumeratePlcSoftwareInGroups(group.Groups, deviceName)) yield return sw;
            }
        }

        /// <summary>
        /// Recursively enumerates all <see cref="PlcSoftware"/> instances contained in the
        /// specified <paramref name="devices"/> hierarchy.  For each device the
        /// method examines each <see cref="DeviceItem"/> recursively for
        /// <see cref="PlcSoftware"/> containers.
        /// </summary>
        /// <remarks>
        /// The helper is used by both project‑level and group‑level enumerations to
        /// ensure consistent yield semantics.  It does not inspect the
        /// <see cref="ProjectBase.DeviceGroups"/> collection; callers must pass any
        /// required device composition themselves.
        /// </remarks>
        /// <param name="devices">The device collection to search.</param>
        /// <param name="deviceName">Search only in this device (if not null)</param>
        /// <returns>An enumeration of any discovered <see cref="PlcSoftware"/> instances.</returns>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInDevices(DeviceComposition devices, string deviceName)
        {
            foreach (var device in devices)
            {
                foreach (DeviceItem deviceItem in device.DeviceItems)
                {
                    // An empty name is treated the same as null and means every device item of
                    // every device.
                    if (string.IsNullOrEmpty(deviceName))
                    {
                        foreach (var sw in EnumeratePlcSoftwareInDeviceItems(deviceItem))
                            yield return sw;
                    }
                    else
                    {
                        // The name is compared against top-level device items, not the device
                        // itself. ToLower uses the current culture, so culture-specific casing
                        // rules apply.
                        if (deviceItem.Name.ToLower() == deviceName.ToLower())
                        {
                            // Once a device item matches, its whole subtree is searched with no
                            // further name filtering.
                            foreach (var sw in EnumeratePlcSoftwareInDeviceItems(deviceItem))
                                yield return sw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recursively enumerates all <see cref="PlcSoftware"/> instances contained in the
        /// specified <see cref="DeviceItem"/>.
        /// </summary>
        /// <remarks>
        /// As a <see cref="DeviceItem"/> may have child items, the method goes substep further and enumerates
        /// even downstream in the hierarchy.
        /// </remarks>
        /// <param name="deviceItem">The <see cref="DeviceItem"/> to enumerate.</param>
        /// <returns>An enumeration of any discovered <see cref="PlcSoftware"/> instances.</returns>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInDeviceItems(DeviceItem deviceItem)
        {
            // a device item itself may still have its own software container
            var swContainer = deviceItem.GetService<SoftwareContainer>();
            if (swContainer != null)
            {
                // Only PLC software is yielded. HMI targets and other software kinds in the same
                // container are ignored.
                if (swContainer.Software is PlcSoftware sw)
                    yield return sw;
            }

            // process nested items when present
            foreach (DeviceItem nested in deviceItem.DeviceItems)
            {
                foreach (var nestedSw in EnumeratePlcSoftwareInDeviceItems(nested))
                    yield return nestedSw;
            }
        }

        /// <summary>
        /// The lock and cache are static, so they are shared by all wrappers in the process, across
        /// projects and portal instances.
        /// </summary>
        private static readonly object _plcSoftwareCacheLock = new object();

        /// <summary>
        /// Entries are replaced only when their project is queried again after a change. Keys for
        /// closed projects are never evicted.
        /// </summary>
        private static readonly Dictionary<Tuple<Guid, int>, CacheEntry<List<PlcSoftware>>> _plcSoftwareCache =
            new Dictionary<Tuple<Guid, int>, CacheEntry<List<PlcSoftware>>>();

        /// <summary>
        /// The entry pairs a value with the local time it was stored, and both are immutable once
        /// created.
        /// </summary>
        private class CacheEntry<T>
        {
            public T Value { get; }
            public DateTime Timestamp { get; }
            public CacheEntry(T value, DateTime timestamp)
            {
                this.Value = value;
                this.Timestamp = timestamp;
            }
        }

        /// <summary>
        /// Creates a cache key from a project instance.
        /// </summary>
        /// <param name="project">The project for which to create the cache key.</param>
        /// <returns>A <see cref="Tuple{Guid, Int32}"/> where the first field is the project ID
        /// and the second field is the HashCode of the TIA Portal instance.</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="project"/> is <c>null</c>.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the project's TIA Portal instance cannot be determined.</exception>
        private static Tuple<Guid, int> GetCacheKey(ProjectBase project)
        {
            // The null check is repeated in GetProjectUniqueId, so this method can also be called
            // on its own.
            if (project == null)
            {
                throw new ArgumentNullException(nameof(project));
            }

            // Generate ID for the project
            Guid projectUniqueId = GetProjectUniqueId(project);

            // Get the hash code of the associated TIA Portal instance
            Siemens.Engineering.TiaPortal tiaPortal = (project as Siemens.Engineering.Project)?.Parent as Siemens.Engineering.TiaPortal
                ?? (project as Siemens.Engineering.Multiuser.MultiuserProject)?.Parent.Parent as Siemens.Engineering.TiaPortal;

            // Any other ProjectBase subtype, or an unexpected parent chain, ends here.
            // GetCachedPlcSoftware, and so FindInstances without a device name, then fail with
            // this exception, which the catch filters there do not wrap.
            if (tiaPortal == null)
            {
                throw new InvalidOperationException(
                    "Cannot determine the associated TIA Portal instance from the project.");
            }

            // Use the hash code of the TIA Portal instance
            int tiaPortalHashCode = tiaPortal.GetHashCode();

            return Tuple.Create(projectUniqueId, tiaPortalHashCode);
        }

        /// <summary>
        /// Gets an identifier for the project.
        /// </summary>
        /// <remarks>
        /// The hash code of the project is put into the first four bytes of a GUID.
        /// </remarks>
        /// <param name="project">The project for which to get the identifier.</param>
        /// <returns>A GUID that identifies the project.</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="project"/> is <c>null</c>.</exception>
        private static Guid GetProjectUniqueId(ProjectBase project)
        {
            if (project == null)
            {
               throw new ArgumentNullException(nameof(project));
            }
            // This is the object hash code, not a persisted project identifier. Two distinct
            // projects can collide, and they are then told apart only by the portal hash in the
            // key.
            int projectId = project.GetHashCode();

            byte[] bytes = new byte[16];
            // BitConverter writes the int in machine byte order, little-endian on .NET Framework
            // targets. The hash 0x12345678 becomes bytes 78 56 34 12 followed by twelve zero
            // bytes.
            BitConverter.GetBytes(projectId).CopyTo(bytes, 0);
            return new Guid(bytes);
        }

        // Checks whether the project has been modified since the cache timestamp
        private static bool HasProjectChanged(ProjectBase project, DateTime cacheTimestamp)
        {
            // Strictly later only. A modification stamped at exactly the cache time still counts
            // as unchanged.
            return project.LastModified > cacheTimestamp;
        }

        // Cache implementation for EnumeratePlcSoftware
        private static List<PlcSoftware> GetCachedPlcSoftware(ProjectBase project)
        {
            if (project == null)
            {
                throw new ArgumentNullException(nameof(project));
            }

            // Create cache key
            Tuple<Guid, int> cacheKey = GetCacheKey(project);

            // Check cache with thread safety
            lock (_plcSoftwareCacheLock)
            {
                // A stored entry is reused only while the project's LastModified is not later than
                // the time the entry was stored.
                if (_plcSoftwareCache.TryGetValue(cacheKey, out var cachedEntry))
                {
                   // If nothing in the project has changed since the entry was stored, the same
                   // list instance is returned to every caller. Callers share it and must not
                   // modify it.
                   if (!HasProjectChanged(project, cachedEntry.Timestamp))
                    {
                        return cachedEntry.Value;
                    }
                    // If project has changed, remove from cache
                    _plcSoftwareCache.Remove(cacheKey);
                }

                // If not in cache or project changed, enumerate PLC software
                var plcSoftwareList = new List<PlcSoftware>();
                foreach (var software in EnumeratePlcSoftware(project))
                {
                    plcSoftwareList.Add(software);
                }

                // Cache the result
                _plcSoftwareCache[cacheKey] = new CacheEntry<List<PlcSoftware>>(plcSoftwareList, DateTime.Now);

                // An empty list is cached too. A project with no PLC software is not enumerated
                // again until it is modified.
                return plcSoftwareList;
            }
        }
    }
}
