/*
 * Wraps a TIA Portal Openness library type version behind the ILibraryTypeVersion contract. Each
 * member forwards to the wrapped engineering object and rethrows EngineeringException or
 * NonRecoverableException as OpennessAccessException with the trimmed message; other exceptions
 * pass through unchanged. Instance search and edit walk the owning project's devices, nested
 * device groups and device item trees to collect PLC software, optionally keeping only device
 * items whose name matches a given device name. When no name is given, FindInstances reads that
 * collection from a static, lock-guarded cache keyed by project and TIA Portal instance; an entry
 * is rebuilt once the project's LastModified is later than the time it was stored. Export and
 * GetSupportedExportFormat translate between the contract's format names, such as SimaticML and
 * ExternalSource, and the engine's own format strings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Library;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using log4net;
using Siemens.Engineering.SW.Units;
using Siemens.Engineering.Hmi.Screen;
using PlcType = Siemens.Engineering.SW.Types.PlcType;
using Siemens.Engineering.Multiuser;
using Siemens.Engineering.SW.ExternalSource;
using Siemens.Engineering.WinCC;
using System.Globalization;
using System.Collections.Generic;
using WinCCUnified = Siemens.Engineering.WinCCUnified;
using Microsoft.Win32;
using Siemens.Engineering.Sivarc;

namespace Siemens.TiaPortal.OpennessApi21.Implementations
{
    /// <summary>
    /// Holds one engineering library type version for its whole lifetime. Every contract call reads
    /// or acts on that object at the moment of the call, so there is no per-instance state beyond
    /// the wrapped object and the logger.
    /// </summary>
    public class LibraryTypeVersion : BaseScripting, ILibraryTypeVersion
    {
        #region Global defines
        #region Private definitions

        /// <summary>
        /// Set once in the constructor and never null afterwards, so no method checks it again. It
        /// is hidden from debugger variable views.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.Types.LibraryTypeVersion _libraryTypeVersion;
        /// <summary>
        /// Instance logger used for the Info, Warn and Error messages below. The base class
        /// receives a separate logger from the constructor call.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(Siemens.Engineering.Library.Types.LibraryTypeFolder));

        /// <summary>
        /// Simple cache for PLC software objects to avoid repeated enumeration during find instances
        /// Thread-safe with automatic invalidation based on project modification time
        /// </summary>
        private static readonly object _plcSoftwareCacheLock = new object();
        /// <summary>
        /// Shared by every LibraryTypeVersion wrapper and every thread, and read or written only
        /// while _plcSoftwareCacheLock is held. The key pairs a Guid derived from the project
        /// object's hash code with the hash code of the owning TIA Portal object. Each value is the
        /// PLC software list for that project plus the local time it was stored.
        /// </summary>
        private static readonly Dictionary<Tuple<Guid, int>, CacheEntry<List<PlcSoftware>>> _plcSoftwareCache = new Dictionary<Tuple<Guid, int>, CacheEntry<List<PlcSoftware>>>();

        /// <summary>
        /// Immutable pair of a cached value and the local time it was stored. GetCachedPlcSoftware
        /// compares that time against the project's LastModified to decide whether the value is
        /// still usable.
        /// </summary>
        private class CacheEntry<T>
        {
            public T Value { get; }
            public DateTime Timestamp { get; }

            public CacheEntry(T value, DateTime timestamp)
            {
                Value = value;
                Timestamp = timestamp;
            }
        }
        #endregion

        #region Ctor
        /// <summary>
        /// Only code in this assembly can create wrappers. A null engineering object is rejected
        /// here, which is why the other members dereference _libraryTypeVersion without checking
        /// it.
        /// </summary>
        internal LibraryTypeVersion(Siemens.Engineering.Library.Types.LibraryTypeVersion libraryTypeVersion) : base(
            libraryTypeVersion, LogManager.GetLogger(typeof(Siemens.Engineering.Library.Types.LibraryTypeFolder)))
        {
            _libraryTypeVersion = libraryTypeVersion ??
                                  throw new ArgumentNullException(nameof(libraryTypeVersion));
        }
        #endregion

        #region Remoting methods
        /// <summary>
        /// Returning null gives the object an infinite .NET remoting lease, so a remote proxy to it
        /// does not expire while the hosting process keeps running.
        /// </summary>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion

        #region Base IBaseScripting interface implementation methods
        /// <summary>
        /// Deleting through the base class always fails for this type, whatever the state of the
        /// wrapped version.
        /// </summary>
        protected override void InnerDelete()
        {
            throw new NotSupportedException("Deleting a library type version is not supported.");
        }
        #endregion
        #endregion

        #region ILibraryTypeVersion interface implementations
        /// <summary>
        /// The getters in this region share one pattern: read a single engineering property, and
        /// turn only engine exceptions into OpennessAccessException. A null engine message stays
        /// null because of the ?. before Trim.
        /// </summary>
        public string GetAuthor()
        {
            try
            {
                return _libraryTypeVersion.Author;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public Guid GetGuid()
        {
            try
            {
                return _libraryTypeVersion.Guid;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public DateTime GetModifiedDate()
        {
            try
            {
                return _libraryTypeVersion.ModifiedDate;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public Siemens.TiaPortal.OpennessContracts.Enums.LibraryTypeVersionState GetState()
        {
            try
            {
                // A direct numeric cast between the two enums, so it relies on both declaring
                // matching underlying values. An engine value with no counterpart becomes an
                // unnamed contract value rather than an error.
                return (Siemens.TiaPortal.OpennessContracts.Enums.LibraryTypeVersionState)_libraryTypeVersion.State;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public ILibraryType GetTypeObject()
        {
            try
            {
                // Builds a new wrapper on every call, so two calls return distinct objects around
                // the same engineering type.
                return new LibraryType(_libraryTypeVersion.TypeObject);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public Version GetVersionNumber()
        {
            try
            {
                return _libraryTypeVersion.VersionNumber;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Collects PLC software scopes, asks the engine for instances of this version in each
        /// scope, and converts every instance that is a block or PLC data type into a contract
        /// object. A null or empty deviceName searches the whole project through the cache;
        /// otherwise only PLC software under device items whose name matches is searched.
        /// </summary>
        public IReadOnlyList<IPlcDataBase> FindInstances(string deviceName)
        {
            try
            {
                IEnumerable<IInstanceSearchScope> _plcSoftwareObjecs = null;
                // Returns null when no Project or MultiuserProject ancestor exists. In that case
                // the cached path throws ArgumentNullException, which the catch filter does not
                // convert, while the by-name path simply yields nothing.
                var project = GetParentProject(_libraryTypeVersion);

                // Example: deviceName "" takes the cached, whole-project path, while deviceName
                // "PLC_1" enumerates afresh on every call and matches device item names without
                // regard to case.
                if (string.IsNullOrEmpty(deviceName))
                {
                    // Use cached enumeration for better performance when no specific device is specified
                    _plcSoftwareObjecs = GetCachedPlcSoftware(project as ProjectBase);
                }
                else
                {
                    // Use uncached enumeration when filtering by specific device name
                    _plcSoftwareObjecs = EnumeratePlcSoftwareByName(project as ProjectBase, deviceName).ToList();
                }

                List<IPlcDataBase> result = new List<IPlcDataBase>();

                // PlcSoftware serves as an IInstanceSearchScope here, which is why both branches
                // can assign to the same variable.
                foreach (var item in _plcSoftwareObjecs)
                {
                    foreach (var libraryTypeInstance in _libraryTypeVersion.FindInstances(item))
                    {
                        var typeObject = libraryTypeInstance.LibraryTypeVersion.TypeObject;
                        // Compares the runtime type name of the instance's type object. Matching
                        // instances are skipped with a warning and never reach the result list.
                        if (typeObject.GetType().ToString() == "Siemens.Engineering.SW.Types.PlcDocumentLibraryType") 
                        {
                            _log.Warn("Found named value type, find instance of this is not available with openness for the Engineering version V20");
                            continue;
                        }
                        // Only blocks and PLC data types produce a wrapper. Any other instance
                        // yields null and is left out, so the result can be shorter than the
                        // engine's instance list.
                        IPlcDataBase instance = CastEngineeringObjectToScriptingObject(libraryTypeInstance .LibraryTypeInstance);
                        if (instance != null)
                        {
                            _log.Info("Found instance of type: " + typeObject.Name);
                            result.Add(instance);
                        }

                    }
                }
                // The result can be empty. Its order follows the scope enumeration order, then the
                // engine's instance order within each scope.
                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Engine failures are logged before being rethrown, so the caller and the log both
                // see the same OpennessAccessException.
                OpennessAccessException exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                throw exceptionToThrow;
            }

        }

        /// <summary>
        /// Creates a project object from this library version in the device's software, choosing
        /// the target collection by the pair of software kind and version kind. An optional
        /// software unit applies only to PLC targets. An optional folder path places the object in
        /// nested groups, which are created or reused as needed.
        /// </summary>
        public void Instantiate(string deviceName, string softwareUnitName, string folderPath)
        {
            try
            {

                _log.Info("Instantiate object on device: " + deviceName);
                Siemens.Engineering.Project parentProject = BasicHelper.GetParentProject(_libraryTypeVersion);

                // When no container is found for deviceName, none of the branches run and the
                // method returns without creating anything or reporting it.
                var targetSoftwareContainer = BasicHelper.GetSoftwareContainerByDeviceName(deviceName, parentProject);

                // The resulting structure's Count decides each branch below. An empty structure
                // places the object directly in the root collection of the unit, PLC or HMI
                // target.
                var folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (targetSoftwareContainer != null)
                {
                    // The four blocks are independent if statements, each handling one
                    // combination: PLC with code block, PLC with PLC type, HMI with screen, HMI
                    // with VB script. Any other combination creates nothing.
                    if (targetSoftwareContainer.Software is PlcSoftware && _libraryTypeVersion is CodeBlockLibraryTypeVersion)
                    {
                        // With a unit name, the block goes into that software unit's block group.
                        // If no unit with that name exists, nothing is created and no message is
                        // logged.
                        if (!string.IsNullOrEmpty(softwareUnitName))
                        {
                            var targetPlcUnit = BasicHelper.GetSoftwareUnitByName(softwareUnitName, targetSoftwareContainer.Software as PlcSoftware);
                            if (targetPlcUnit != null)
                            {
                                if (folderStructure.Count > 0)
                                {
                                    // Example: a structure holding two names creates or reuses the
                                    // second group inside the first, under the unit's block group,
                                    // and the block is created in that innermost group.
                                    var groupFolder = ImportHelper.CreateOrGetBlockGroupStructure(targetPlcUnit.BlockGroup, folderStructure.ToList());
                                    groupFolder.Blocks.CreateFrom((CodeBlockLibraryTypeVersion)_libraryTypeVersion);
                                    _log.Info("Successfully instantiate plc block: " + _libraryTypeVersion.TypeObject.Name + " on software unit: " + softwareUnitName + " in group: " + groupFolder.Name + " on device: " + deviceName);
                                    // Returns right after creation so the later type and HMI
                                    // checks are never reached for this call.
                                    return;
                                }
                                _log.Info("Successfully instantiate plc block: " + _libraryTypeVersion.TypeObject.Name + " on software unit: " + softwareUnitName + " on device: " + deviceName);
                                targetPlcUnit.BlockGroup.Blocks.CreateFrom((CodeBlockLibraryTypeVersion)_libraryTypeVersion);
                            }                            
                        }
                        else
                        {
                            // Without a unit name, the block goes under the PLC software's own
                            // root block group or the requested subgroup.
                            if (folderStructure.Count > 0)
                            {
                                var groupFolder = ImportHelper.CreateOrGetBlockGroupStructure(((PlcSoftware)targetSoftwareContainer.Software).BlockGroup, folderStructure.ToList());
                                groupFolder.Blocks.CreateFrom((CodeBlockLibraryTypeVersion)_libraryTypeVersion);
                                _log.Info("Successfully instantiate plc block: " + _libraryTypeVersion.TypeObject.Name + " in group: " + groupFolder.Name + " on device: " + deviceName);
                                return;
                            }
                            _log.Info("Successfully instantiate plc block: " + _libraryTypeVersion.TypeObject.Name + " on device: " + deviceName);
                            ((PlcSoftware)targetSoftwareContainer.Software).BlockGroup.Blocks.CreateFrom((CodeBlockLibraryTypeVersion)_libraryTypeVersion);
                        }
                    }

                    // Same layout as the block case, but PLC data types are created in TypeGroup
                    // collections instead of BlockGroup collections.
                    if (targetSoftwareContainer.Software is PlcSoftware && _libraryTypeVersion is PlcTypeLibraryTypeVersion)
                    {
                        if (!string.IsNullOrEmpty(softwareUnitName))
                        {
                            var targetPlcUnit = BasicHelper.GetSoftwareUnitByName(softwareUnitName, targetSoftwareContainer.Software as PlcSoftware);
                            if (targetPlcUnit != null)
                            {
                                if (folderStructure.Count > 0)
                                {
                                    var typeFolder = ImportHelper.CreateOrGetTypeStructure(targetPlcUnit.TypeGroup, folderStructure.ToList());
                                    typeFolder.Types.CreateFrom((PlcTypeLibraryTypeVersion)_libraryTypeVersion);
                                    _log.Info("Successfully instantiate type: " + _libraryTypeVersion.TypeObject.Name + " on software unit: " + softwareUnitName + " in group: " + typeFolder.Name + " on device: " + deviceName);
                                    return;
                                }
                                _log.Info("Successfully instantiate type: " + _libraryTypeVersion.TypeObject.Name + " on software unit: " + softwareUnitName + " on device: " + deviceName);
                                targetPlcUnit.TypeGroup.Types.CreateFrom((PlcTypeLibraryTypeVersion)_libraryTypeVersion);
                            }
                        }
                        else
                        {
                            if (folderStructure.Count > 0)
                            {
                                var typeFolder = ImportHelper.CreateOrGetTypeStructure(((PlcSoftware)targetSoftwareContainer.Software).TypeGroup, folderStructure.ToList());
                                typeFolder.Types.CreateFrom((PlcTypeLibraryTypeVersion)_libraryTypeVersion);
                                _log.Info("Successfully instantiate type: " + _libraryTypeVersion.TypeObject.Name + " in group: " + typeFolder.Name + " on device: " + deviceName);
                                return;
                            }
                            ((PlcSoftware)targetSoftwareContainer.Software).TypeGroup.Types.CreateFrom((PlcTypeLibraryTypeVersion)_libraryTypeVersion);
                            _log.Info("Successfully instantiate type: " + _libraryTypeVersion.TypeObject.Name + " on device: " + deviceName);
                        }
                     }

                    // HMI screens ignore softwareUnitName and are placed in the HMI target's
                    // screen folder tree.
                    if (targetSoftwareContainer.Software is HmiTarget && _libraryTypeVersion is ScreenLibraryTypeVersion)
                    {
                        if (folderStructure.Count > 0)
                        {
                            var screenFolder = ImportHelper.CreateOrGetScreenStructure(((HmiTarget)targetSoftwareContainer.Software).ScreenFolder, folderStructure.ToList());
                            screenFolder.Screens.CreateFrom((ScreenLibraryTypeVersion)_libraryTypeVersion);
                            _log.Info("Successfully instantiate screen: " + _libraryTypeVersion.TypeObject.Name + " in group: " + screenFolder.Name + " on device: " + deviceName);
                            return;
                        }
                        ((HmiTarget)targetSoftwareContainer.Software).ScreenFolder.Screens.CreateFrom((ScreenLibraryTypeVersion)_libraryTypeVersion);
                        _log.Info("Successfully instantiate screen: " + _libraryTypeVersion.TypeObject.Name + " on device: " + deviceName);
                    }

                    // VB scripts also ignore softwareUnitName and go into the HMI target's VB
                    // script folder tree.
                    if (targetSoftwareContainer.Software is HmiTarget && _libraryTypeVersion is VBScriptLibraryTypeVersion)
                    {
                        if (folderStructure.Count > 0)
                        {
                            var vbScriptFolder = ImportHelper.CreateOrGetScriptStructure(((HmiTarget)targetSoftwareContainer.Software).VBScriptFolder, folderStructure.ToList());
                            vbScriptFolder.VBScripts.CreateFrom((VBScriptLibraryTypeVersion)_libraryTypeVersion);
                            _log.Info("Successfully instantiate vbscript: " + _libraryTypeVersion.TypeObject.Name + " in group: " + vbScriptFolder.Name + " on device: " + deviceName);
                            return;
                        }
                        ((HmiTarget)targetSoftwareContainer.Software).VBScriptFolder.VBScripts.CreateFrom((VBScriptLibraryTypeVersion)_libraryTypeVersion);
                        _log.Info("Successfully instantiate vbscript: " + _libraryTypeVersion.TypeObject.Name + " on device: " + deviceName);
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                throw exceptionToThrow;
            }
        }

        /// <summary>
        /// Lists the engine's export formats for the type, plus the contract aliases that
        /// ParseSupportedFormat accepts.
        /// </summary>
        public IReadOnlyList<string> GetSupportedExportFormat()
        {
            HashSet<string> formatsToReturn = new HashSet<string>();
            try
            {
                _log.Info("");
                var formats = _libraryTypeVersion.TypeObject.GetSupportedExportFormats();

                foreach (var format in formats)
                {
                    // Example: engine formats "SimaticMLWithExportOptionsWithoutDocumentInfo" and
                    // "SCL" produce a set containing that name, "SimaticML", "SCL" and
                    // "ExternalSource".
                    if (format.StartsWith("SimaticMLWithExportOptions")) 
                    {
                        formatsToReturn.Add("SimaticML");
                    }

                    if (format.Equals("AWL")
                        || format.Equals("SCL")
                        || format.Equals("UDT")) 
                    {
                        formatsToReturn.Add("ExternalSource");
                    }

                    // The engine's own name is always added as well, so callers can also pass it
                    // to Export unchanged.
                    formatsToReturn.Add(format);
                }

            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                throw exceptionToThrow;
            }
            
            // The set collapses duplicates, so several SimaticML variants or several source
            // formats still add each alias only once.
            return formatsToReturn.ToList();
        }

        /// <summary>
        /// Maps the contract options to engine options, resolves the format, optionally nests the
        /// target directory by the type's library folder path, then exports the type as documents
        /// named after the type.
        /// </summary>
        public void Export(string targetDirectoryPath, string format, Siemens.TiaPortal.OpennessContracts.Enums.LibraryExportOptions libraryExportOptions, bool keepFolderStructure = false)
        {
            try
            {
                // This starting value is always overwritten by the switch below.
                Siemens.Engineering.Library.LibraryExportOptions engineeringLibraryExportOptions = Engineering.Library.LibraryExportOptions.UpdateLibraryProjectElements;
                switch (libraryExportOptions)
                {
                    case Siemens.TiaPortal.OpennessContracts.Enums.LibraryExportOptions.None: 
                        engineeringLibraryExportOptions = Engineering.Library.LibraryExportOptions.None;
                        break;
                    case Siemens.TiaPortal.OpennessContracts.Enums.LibraryExportOptions.UpdateLibraryProjectElements:
                        engineeringLibraryExportOptions = Engineering.Library.LibraryExportOptions.UpdateLibraryProjectElements;
                        break;
                    case Siemens.TiaPortal.OpennessContracts.Enums.LibraryExportOptions.IncludeReferencedObjects:
                        engineeringLibraryExportOptions = Engineering.Library.LibraryExportOptions.IncludeReferencedObjects;
                        break;
                    // Any contract value outside the three named cases is exported with
                    // IncludeReferencedObjects.
                    default:
                        engineeringLibraryExportOptions = Engineering.Library.LibraryExportOptions.IncludeReferencedObjects;
                        break;
                }

                var path = targetDirectoryPath;
                // Null when the type has no usable format. Export then does nothing; the only
                // trace is the error that ParseSupportedFormat logs.
                var useFormat = ParseSupportedFormat(format);

                if (!string.IsNullOrEmpty(useFormat))
                {
                    var libraryTypeName = _libraryTypeVersion.TypeObject.Name;
                    // With keepFolderStructure, the path gains the name path of the type's library
                    // folders, derived from its user and system folders.
                    if (keepFolderStructure)
                        path = BasicHelper.BuildFolderPath(targetDirectoryPath, GetParentGroupName<LibraryTypeUserFolder, LibraryTypeSystemFolder>(_libraryTypeVersion.TypeObject));

                    if (!Directory.Exists(path)) Directory.CreateDirectory(BasicHelper.NameToPathName(path));

                    // Delete existing type files before export to avoid exporting with old name
                    string[] typeExtensionsToCheck = { ".s7dcl", ".s7res" };
                    // Removes files that carry the type's current name and one of these extensions
                    // before exporting, so the export writes fresh files in their place.
                    foreach (var ext in typeExtensionsToCheck)
                    {
                        string potentialPathWithOldName = Path.Combine(path, libraryTypeName + ext);
                        if (File.Exists(potentialPathWithOldName))
                        {
                            File.Delete(potentialPathWithOldName);
                            _log.Info("Deleted existing file: " + potentialPathWithOldName);
                        }
                    }

                    // The type name serves as the document name. The engine writes the files into
                    // the target directory.
                    var result = _libraryTypeVersion.ExportAsDocuments(new DirectoryInfo(path), libraryTypeName, useFormat , engineeringLibraryExportOptions);

                    // Only success is logged. A null result or any other transfer state returns
                    // silently, without an exception.
                    if (result != null && result.TransferResultState == Siemens.Engineering.Library.TransferResultState.Success)
                    {
                        _log.Info("Successfully exported type " + _libraryTypeVersion.TypeObject.Name + " with " + useFormat + " format");
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                throw exceptionToThrow;
            }
        }

        /// <summary>
        /// Opens this version for editing and wraps the version the engine returns. With a device
        /// name, the edit is tied to the first instance of the type found in that device's PLC
        /// software.
        /// </summary>
        public ILibraryTypeVersion Edit(string deviceName)
        {
            try
            {
                if (string.IsNullOrEmpty(deviceName)) 
                {
                    // Without a device name, the engine's parameterless Edit is used and no
                    // project instance is involved.
                    return new LibraryTypeVersion(_libraryTypeVersion.Edit());
                }
                else 
                {
                    var _plcSoftwareObjecs = EnumeratePlcSoftwareByName(GetParentProject(_libraryTypeVersion) as ProjectBase, deviceName).ToList();
                    // Unless exactly one matching PLC software is found, the method returns null
                    // instead of editing.
                    if (_plcSoftwareObjecs.Count() != 1) 
                    {
                        _log.Error("There are more than one device with name " + deviceName + " in project, please specify device name");
                        return null;
                    }

                    // Searches only that one PLC software. When several instances exist, the first
                    // one the engine returns is used.
                    var types = _libraryTypeVersion.FindInstances(_plcSoftwareObjecs.FirstOrDefault());
                    if (types.Count == 0) 
                    {
                        _log.Error("There are no instances of type " + _libraryTypeVersion.TypeObject.Name + " in device " + deviceName);
                        return null;
                    }
                    return new LibraryTypeVersion(_libraryTypeVersion.Edit(types.First()));
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                throw exceptionToThrow;
            }
        }

        /// <summary>
        /// Releases this version under a number given as text, with author and comment passed
        /// through to the engine unchanged.
        /// </summary>
        public void Release(DependenciesMode mode, string version, string author, string comment)
        { 
            try
            {
                // A null or empty version is logged and the release is skipped, without any
                // exception.
                if(string.IsNullOrEmpty(version))
                {
                    _log.Error("Version is invalid");
                    return;
                }

                // System.Version parsing: "1.0.2" becomes 1.0.2. A malformed string throws
                // ArgumentException, FormatException or OverflowException, which the catch filter
                // does not convert, so it reaches the caller as is.
                Version useVersion = new Version(version);
                
                // Synchronize is used for Synchronize and for any mode value other than Force.
                Siemens.Engineering.Library.Types.CreateOrReleaseDependenciesMode useMode = Engineering.Library.Types.CreateOrReleaseDependenciesMode.Synchronize;
                switch (mode) 
                {
                    case DependenciesMode.Synchronize:
                        useMode = Engineering.Library.Types.CreateOrReleaseDependenciesMode.Synchronize;
                        break;
                    case  DependenciesMode.Force: 
                        useMode = Engineering.Library.Types.CreateOrReleaseDependenciesMode.Force;
                        break;
                }

                _libraryTypeVersion.Release(useMode, useVersion, author, comment);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                throw exceptionToThrow;
            }
        }

        /// <summary>
        /// Forwards to the engine. Only engine exceptions are converted, as in the other actions.
        /// </summary>
        public void Discard()
        {
            try
            {
                _libraryTypeVersion.Discard();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                throw exceptionToThrow;
            }
        }

        /// <summary>
        /// Forwards to the engine, which makes this version the type's default version.
        /// </summary>
        public void SetAsDefault()
        { 
            try
            {
                _libraryTypeVersion.SetAsDefault();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                throw exceptionToThrow;
            }
        }

        /// <summary>
        /// Returns the comment text in the project's current editing language. It returns null when
        /// the comment has no entry for that culture. Example: with the editing language de-DE and
        /// comment items only for en-US, the result is null.
        /// </summary>
        public string GetComment()
        {
            try
            {
                var parentProject = BasicHelper.GetParentProject(_libraryTypeVersion);
                CultureInfo projectEditLanguage = parentProject.LanguageSettings.EditingLanguage.Culture;
                MultilingualTextItem multilingualTextItem = _libraryTypeVersion.Comment.Items.FirstOrDefault(x => x.Language.Culture.Equals(projectEditLanguage));
                if (multilingualTextItem != null)
                {
                    return multilingualTextItem.Text;
                }
                else return null;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException exceptionToThrow = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exceptionToThrow);
                throw exceptionToThrow;
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Resolves a contract format name to the engine format string to export with, or null when
        /// it cannot. Null or empty prefers "SimaticSD" if the type supports it and otherwise takes
        /// the first supported format. "SimaticML" and "ExternalSource" are aliases, and any other
        /// name must appear exactly in the engine's list.
        /// </summary>
        private string ParseSupportedFormat(string format)
        {
            var typeFormats = _libraryTypeVersion.TypeObject.GetSupportedExportFormats();
            if (typeFormats.ToList().Count > 0)
            {
                if (string.IsNullOrEmpty(format))
                {
                    // Example: supported formats "SCL" and "SimaticSD" give "SimaticSD"; supported
                    // formats "SCL" and "AWL" give "SCL".
                    if (typeFormats.Contains("SimaticSD"))
                    {
                        return "SimaticSD";
                    }
                    return typeFormats.First();
                }
                else
                {
                    switch (format)
                    {
                        // The SimaticML alias resolves only to the variant without document info.
                        // Other SimaticML variants are not considered here.
                        case "SimaticML":
                            if (typeFormats.Contains("SimaticMLWithExportOptionsWithoutDocumentInfo"))
                            {
                                return "SimaticMLWithExportOptionsWithoutDocumentInfo";
                            }
                            else
                            {
                                _log.Error("SimaticML Format is not supported by this type");
                            }
                            break;
                        case "ExternalSource":
                            // Picks the first source format in the engine's list order. Null is
                            // returned when none of the three appears.
                            string[] formatsToCheck = new[] { "AWL", "SCL", "UDT" };
                            format = typeFormats.FirstOrDefault(f => formatsToCheck.Contains(f));
                            if (format == null) 
                            {
                                _log.Error("External Source format is not supported by this type");
                            }
                            return format;
                        default:
                            // The match is exact and case-sensitive, so "scl" does not match
                            // "SCL".
                            if (typeFormats.Contains(format))
                            {
                                return format;
                            }
                            else
                            {
                                _log.Error("Format " + format + " is not supported by " + _libraryTypeVersion.TypeObject.Name + " type");
                            }
                            break;
                    }
                }
            }
            else
            {
                _log.Error(" Library version " + _libraryTypeVersion.TypeObject.Name + " does not support any export formats");
            }
            
            return null;
        }

        /// <summary>
        /// Chooses the wrapper by the namespace prefix of the runtime type: block types become
        /// ProgramBlock and PLC type types become UserDataType. Objects from any other namespace
        /// give null.
        /// </summary>
        private IPlcDataBase CastEngineeringObjectToScriptingObject(IEngineeringObject engineeringObject)
        {
            var typeName = engineeringObject.GetType().ToString();
            if (typeName != null)
            {
                if (typeName.StartsWith("Siemens.Engineering.SW.Blocks."))
                {
                    return new ProgramBlock(engineeringObject as PlcBlock);
                }
                else if (typeName.StartsWith("Siemens.Engineering.SW.Types."))
                {
                    return new UserDataType(engineeringObject as PlcType);
                }
            }
            return null;
        }

        /// <summary>
        /// Walks up the Parent chain from the given object until it reaches a Project or
        /// MultiuserProject. It returns null when the chain ends without one.
        /// </summary>
        private IEngineeringObject GetParentProject(IEngineeringObject libraryTypeVersion)
        {
            var parent = libraryTypeVersion.Parent;
            while (parent != null
                   && !(parent is Project)
                   && !(parent is MultiuserProject))
            {
                parent = parent.Parent;
            }

            return parent;
        }

        /// <summary>
        /// Lazy iterator over the whole project: PLC software under top-level devices first, then
        /// under device groups, searched depth-first. A null project yields nothing.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftware(ProjectBase project)
        {
            if (project == null)
                yield break;

            foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInDevices(project.Devices, null))
                yield return plcSoftware;

            foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInGroups(project.DeviceGroups, null))
                yield return plcSoftware;

        }

        /// <summary>
        /// Same traversal as EnumeratePlcSoftware, but with the device name passed down so that
        /// only matching device items are searched.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareByName(ProjectBase project, string deviceName)
        {
            if (project == null)
                yield break;

            foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInDevices(project.Devices, deviceName))
                yield return plcSoftware;

            foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInGroups(project.DeviceGroups, deviceName))
                yield return plcSoftware;
        }


        /// <summary>
        /// Recurses through nested user groups: each group's own devices are yielded before those
        /// of its subgroups.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInGroups(DeviceUserGroupComposition groups, string deviceName)
        {
            foreach (DeviceUserGroup group in groups)
            {
                foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInDevices(group.Devices, deviceName))
                    yield return plcSoftware;

                foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInGroups(group.Groups, deviceName))
                    yield return plcSoftware;
            }
        }

        /// <summary>
        /// Looks only at each device's top-level device items. With a name, an unmatched top-level
        /// item is not searched below at all. A matched item is searched through its whole subtree.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInDevices(DeviceComposition devices, string deviceName)
        {
            foreach (Device device in devices)
            {
                foreach (DeviceItem deviceItem in device.DeviceItems)
                {
                    if (string.IsNullOrEmpty(deviceName))
                    {
                        foreach (var item in EnumeratePlcSoftwareInDeviceItems(deviceItem)) 
                        {
                            yield return item;
                        }
                    }
                    else 
                    {
                        // Both names are lowercased before comparing, so "PLC_1" matches "plc_1".
                        if (deviceItem.Name.ToLower() == deviceName.ToLower())
                        {
                            foreach (var item in EnumeratePlcSoftwareInDeviceItems(deviceItem))
                            {
                                yield return item;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields this item's PLC software, if its software container holds any, then recurses into
        /// each sub item. Items without a container or with non-PLC software are still descended
        /// into.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInDeviceItems(DeviceItem deviceItem) 
        {
            SoftwareContainer softwareContainer =  deviceItem.GetService<SoftwareContainer>();
            if (softwareContainer != null)
            {
                var plcSoftware = softwareContainer.Software as PlcSoftware;
                if (plcSoftware != null) 
                {
                    yield return plcSoftware;
                }
            }

            foreach (DeviceItem deviceSubItem in deviceItem.DeviceItems)
            {
                foreach (var item in EnumeratePlcSoftwareInDeviceItems(deviceSubItem)) 
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Creates a cache key from the TIA Portal instance and project
        /// Key consists of an identifier derived from the project and the hash code of the parent TIA Portal instance
        /// </summary>
        private static Tuple<Guid, int> GetCacheKey(ProjectBase project)
        {
            // GetCacheKey accepts both plain and multiuser projects and rejects a null project up
            // front.
            if (project == null)
                throw new ArgumentNullException(nameof(project));

            // Get project ID deterministically from the project's hash code
            Guid projectId = GetProjectUniqueId(project);

            // Get parent TIA Portal instance - works for both Project and MultiuserProject
            Siemens.Engineering.TiaPortal tiaPortal = (project as Project)?.Parent as Siemens.Engineering.TiaPortal;
            // A plain project's parent is the TIA Portal object. For a multiuser project, the
            // parent of its parent is used instead.
            if (tiaPortal == null)
            {
                MultiuserProject multiuserProject = project as MultiuserProject;
                tiaPortal = multiuserProject?.Parent?.Parent as Siemens.Engineering.TiaPortal;
            }

            // This exception is not an engine exception, so FindInstances does not convert it into
            // OpennessAccessException.
            if (tiaPortal == null)
                throw new InvalidOperationException("Cannot determine the associated TIA Portal instance from the project.");

            // Identifies the TIA Portal instance by its object hash code. The key is therefore
            // only meaningful while these engineering objects stay alive.
            int tiaPortalHashCode = tiaPortal.GetHashCode();

            return Tuple.Create(projectId, tiaPortalHashCode);
        }

        /// <summary>
        /// Derives a project identifier by using the object's hash code as a deterministic value.
        /// </summary>
        private static Guid GetProjectUniqueId(ProjectBase project)
        {
            // Builds a Guid from the project's hash code alone, so the same project object always
            // gives the same Guid.
            if (project == null)
                throw new ArgumentNullException(nameof(project));

            // Use the hash code as a deterministic identifier for this project instance
            int hashCode = project.GetHashCode();
            
            // Convert hash code to GUID deterministically
            // Create a byte array from the hash code and use it to initialize a GUID
            byte[] guidBytes = new byte[16];
            // Fills only the first four of the sixteen bytes; the rest stay zero. Example: on a
            // little-endian machine, hash code 1 gives the bytes 01 00 00 00 followed by zeros,
            // which is Guid 00000001-0000-0000-0000-000000000000.
            BitConverter.GetBytes(hashCode).CopyTo(guidBytes, 0);
            
            return new Guid(guidBytes);
        }

        /// <summary>
        /// Determines if the project has been modified since the cache was created
        /// </summary>
        private static bool HasProjectChanged(ProjectBase project, DateTime cacheTimestamp)
        {
            // Use LastModified from ProjectBase which is available for both 
            // Siemens.Engineering.Project and Siemens.Engineering.Multiuser.MultiuserProject
            return project.LastModified > cacheTimestamp;
        }

        /// <summary>
        /// Cached version of EnumeratePlcSoftware to avoid repeated expensive enumerations
        /// Thread-safe and automatically invalidates cache when project changes
        /// </summary>
        private static List<PlcSoftware> GetCachedPlcSoftware(ProjectBase project)
        {
            // GetCachedPlcSoftware returns the project's complete PLC software list, reusing the
            // cached one unless the project changed after it was stored.
            if (project == null)
                throw new ArgumentNullException(nameof(project));

            // The key is computed before the lock is taken. A project without a reachable TIA
            // Portal throws here and leaves the cache untouched.
            var key = GetCacheKey(project);
            
            // One lock covers the lookup, the enumeration and the store. Concurrent callers for
            // the same project therefore enumerate only once, but enumerations of different
            // projects also wait for each other.
            lock (_plcSoftwareCacheLock)
            {
                // Check if we have a valid cache entry for this TIA Portal + Project combination
                if (_plcSoftwareCache.TryGetValue(key, out var cacheEntry))
                {
                    // Check if the project has been modified since we cached the data
                    if (!HasProjectChanged(project, cacheEntry.Timestamp))
                    {
                        // Every caller receives the same list instance. FindInstances only reads
                        // it.
                        return cacheEntry.Value;
                    }
                    // Project has changed, remove stale cache entry
                    _plcSoftwareCache.Remove(key);
                }

                // Cache miss or stale cache, enumerate and cache the results
                var plcSoftwareList = new List<PlcSoftware>();
                // The lazy iterator is run to completion inside the lock, and the entry is stamped
                // with local DateTime.Now. Example: a list stored at 10:00 is still reused while
                // LastModified is 09:58, and is rebuilt once LastModified reads 10:05.
                foreach (var plcSoftware in EnumeratePlcSoftware(project))
                {
                    plcSoftwareList.Add(plcSoftware);
                }

                // Store in cache with current timestamp
                _plcSoftwareCache[key] = new CacheEntry<List<PlcSoftware>>(plcSoftwareList, DateTime.Now);
                return plcSoftwareList;
            }
        }
        #endregion
    }
}
