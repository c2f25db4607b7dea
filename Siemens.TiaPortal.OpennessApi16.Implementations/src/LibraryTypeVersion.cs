/*
 * Wraps one library type version from the TIA Portal Openness engineering model behind the
 * ILibraryTypeVersion contract. It exposes read-only metadata, searches for instances and
 * instantiates blocks, PLC data types, screens and VBScripts into a device's software. Engineering
 * and non-recoverable exceptions are turned into OpennessAccessException with a trimmed message,
 * and other exceptions pass through unchanged. Instance search climbs the Parent chain to the
 * Project. It then walks devices, nested device groups and nested device items recursively to
 * collect every PlcSoftware it reaches, and asks the wrapped version for its instances in each
 * one. Several contract operations are not supported here and throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Library.Classes;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Project = Siemens.Engineering.Project;
using LibraryType = Siemens.TiaPortal.OpennessApi16.Implementations.LibraryType;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// Each wrapper object holds exactly one engineering LibraryTypeVersion, and the constructor
    /// fixes it for the object's lifetime.
    /// </summary>
    public class LibraryTypeVersion : BaseScripting, ILibraryTypeVersion
    {
        /// <summary>
        /// The wrapped engineering object, which every method reads. It is hidden from debugger
        /// views.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.Types.LibraryTypeVersion _libraryTypeVersion;

        /// <summary>
        /// Logger for this wrapper, named after the LibraryTypeFolder engineering type. The same
        /// logger name is passed to the base class.
        /// </summary>
        private log4net.ILog _log =
            log4net.LogManager.GetLogger(typeof(Siemens.Engineering.Library.Types.LibraryTypeFolder));

        /// <summary>
        /// Rejects null at once, so the other methods can use _libraryTypeVersion without null
        /// checks.
        /// </summary>
        internal LibraryTypeVersion(Siemens.Engineering.Library.Types.LibraryTypeVersion libraryTypeVersion) : base(
            libraryTypeVersion,
            log4net.LogManager.GetLogger(typeof(Siemens.Engineering.Library.Types.LibraryTypeFolder)))
        {
            _libraryTypeVersion = libraryTypeVersion ?? throw new ArgumentNullException(nameof(libraryTypeVersion));
        }

        /// <summary>
        /// Returning null gives the object an infinite .NET Remoting lease, so a remote proxy to it
        /// is not collected after the default lease time.
        /// </summary>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Deletion through the base class is not available for library type versions, so any call
        /// fails.
        /// </summary>
        protected override void InnerDelete()
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// The simple getters below all read one engineering property and translate engineering
        /// failures into OpennessAccessException.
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

        /// <summary>
        /// The cast maps by underlying integer value, so the contract enum must keep the same
        /// numbering as the engineering enum.
        /// </summary>
        public Siemens.TiaPortal.OpennessContracts.Enums.LibraryTypeVersionState GetState()
        {
            try
            {
                return (Siemens.TiaPortal.OpennessContracts.Enums.LibraryTypeVersionState)_libraryTypeVersion.State;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Each call builds a new LibraryType wrapper around the version's parent type, so callers
        /// get a fresh object every time.
        /// </summary>
        public ILibraryType GetTypeObject()
        {
            try
            {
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
        /// Returns wrapped PLC blocks or PLC data types that use this version. With a null or empty
        /// deviceName it searches all PLC software in the project. Otherwise it searches only the
        /// software under top-level device items whose name matches, ignoring case. If no Project
        /// is found above this version, the result is an empty list.
        /// </summary>
        public IReadOnlyList<IPlcDataBase> FindInstances(string deviceName)
        {
            try
            {
                IEnumerable<IInstanceSearchScope> instanceSearchScopes = null;
                var parentProject = GetParentProject(_libraryTypeVersion);
                // An empty name selects every PLC in the project. The by-name branch is
                // materialised with ToList, so all scopes are enumerated before the search starts.
                if (string.IsNullOrEmpty(deviceName))
                {
                    instanceSearchScopes = EnumeratePlcSoftware(parentProject as Project);
                }
                else
                {
                    instanceSearchScopes = EnumeratePlcSoftwareByName(parentProject as Project, deviceName).ToList();
                }

                var result = new List<IPlcDataBase>();
                foreach (var scope in instanceSearchScopes)
                {
                    // Every search scope is one PlcSoftware, and the engineering API returns pairs
                    // of a matched instance and the library type version it belongs to.
                    var instanceInfos = _libraryTypeVersion.FindInstances(scope);
                    foreach (var instancePair in instanceInfos)
                    {
                        var libtype = instancePair.LibraryTypeVersion.TypeObject;
                        // Types are compared by runtime type name. When the matched version
                        // belongs to a PlcDocumentLibraryType, the pair is logged as a warning and
                        // skipped instead of being wrapped.
                        if (libtype.GetType().ToString() ==
                            "Siemens.Engineering.SW.Types.PlcDocumentLibraryType")
                        {
                            _log.Warn(
                                "Found named value type, find instance of this is not available with openness for the Engineering version V20");
                            continue;
                        }

                        // Instances that are neither blocks nor PLC types come back as null and
                        // are left out of the result.
                        var item = CastEngineeringObjectToScriptingObject(instancePair.LibraryTypeInstance);
                        if (item != null)
                        {
                            _log.Info("Found instance of type: " + libtype.Name);
                            result.Add(item);
                        }
                    }
                }

                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // The translated exception is logged before it is rethrown, so the failure shows
                // up in the log even if the caller swallows it.
                var ex2 = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", ex2);
                throw ex2;
            }
        }

        /// <summary>
        /// Creates a copy of this library version in the software of the device named deviceName.
        /// folderPath is split into nested group names, and the groups are created or reused below
        /// the software's root folder. If no software container is found for the device, or the
        /// version kind does not fit the software, the call returns without doing anything.
        /// </summary>
        public void Instantiate(string deviceName, string softwareUnitName, string folderPath)
        {
            try
            {
                _log.Info("Instantiate object on device: " + deviceName);
                // Uses BasicHelper's lookup of the parent project, not the private
                // GetParentProject below.
                var project = BasicHelper.GetParentProject(_libraryTypeVersion);
                var container = BasicHelper.GetSoftwareContainerByDeviceName(deviceName, project);
                var folderStructure = BasicHelper.GetFolderStructure(folderPath);
                // The four checks below are independent. The pattern matches on software type and
                // version type make at most one of them apply to a given version.
                if (container != null)
                {
                    // Code blocks go to PlcSoftware only when softwareUnitName is null or empty.
                    // With a unit name, this branch and the PLC type branch are both skipped.
                    if (container.Software is PlcSoftware plcSoftware &&
                        _libraryTypeVersion is CodeBlockLibraryTypeVersion plcBlock &&
                        string.IsNullOrEmpty(softwareUnitName))
                    {
                        // A non-empty folder structure, for example two group names for a path
                        // like "A/B", is created or reused under the root block group. The block
                        // is then created in the innermost group.
                        if (folderStructure.Count > 0)
                        {
                            var blockUserGroup =
                                ImportHelper.CreateOrGetBlockGroupStructure(
                                    plcSoftware.BlockGroup, folderStructure.ToList());
                            blockUserGroup.Blocks.CreateFrom(plcBlock);
                            _log.Info("Successfully instantiate plc block: " + _libraryTypeVersion.TypeObject.Name +
                                      " in group: " +
                                      blockUserGroup.Name + " on device: " + deviceName);
                        }
                        else
                        {
                            _log.Info("Successfully instantiate plc block: " + _libraryTypeVersion.TypeObject.Name +
                                      " on device: " + deviceName);
                            plcSoftware.BlockGroup.Blocks.CreateFrom(plcBlock);
                        }
                    }

                    // PLC data types follow the same rule as blocks but go into the type group
                    // tree. Again nothing happens when a software unit name is given.
                    if (container.Software is PlcSoftware plcSoftware1 &&
                        _libraryTypeVersion is PlcTypeLibraryTypeVersion userDataType &&
                        string.IsNullOrEmpty(softwareUnitName))
                    {
                        if (folderStructure.Count > 0)
                        {
                            var typeUserGroup =
                                ImportHelper.CreateOrGetTypeStructure(plcSoftware1.TypeGroup, folderStructure.ToList());
                            typeUserGroup.Types.CreateFrom(userDataType);
                            _log.Info("Successfully instantiate type: " + _libraryTypeVersion.TypeObject.Name +
                                      " in group: " +
                                      typeUserGroup.Name + " on device: " + deviceName);
                        }
                        else
                        {
                            plcSoftware1.TypeGroup.Types.CreateFrom(userDataType);
                            _log.Info("Successfully instantiate type: " + _libraryTypeVersion.TypeObject.Name +
                                      " on device: " + deviceName);
                        }
                    }

                    // Screens ignore softwareUnitName and only need the container's software to be
                    // an HmiTarget.
                    if (container.Software is HmiTarget target && _libraryTypeVersion is ScreenLibraryTypeVersion screen)
                    {
                        if (folderStructure.Count > 0)
                        {
                            var screenFolder = ImportHelper.CreateOrGetScreenStructure(
                                target.ScreenFolder,
                                folderStructure.ToList());
                            screenFolder.Screens.CreateFrom(screen);
                            _log.Info("Successfully instantiate screen: " + _libraryTypeVersion.TypeObject.Name +
                                      " in group: " +
                                      screenFolder.Name + " on device: " + deviceName);
                        }
                        else
                        {
                            target.ScreenFolder.Screens.CreateFrom(screen);
                            _log.Info("Successfully instantiate screen: " + _libraryTypeVersion.TypeObject.Name +
                                      " on device: " + deviceName);
                        }
                    }

                    // VBScripts are placed in the HMI target's VBScript folder tree, which is
                    // built from folderPath the same way as the screen folders.
                    if (container.Software is HmiTarget hmiTarget1 &&
                        _libraryTypeVersion is VBScriptLibraryTypeVersion vbscript)
                    {
                        if (folderStructure.Count > 0)
                        {
                            var screenFolder =
                                ImportHelper.CreateOrGetScriptStructure(hmiTarget1.VBScriptFolder,
                                    folderStructure.ToList());
                            screenFolder.VBScripts.CreateFrom(vbscript);
                            _log.Info("Successfully instantiate vbscript: " + _libraryTypeVersion.TypeObject.Name +
                                      " in group: " +
                                      screenFolder.Name + " on device: " + deviceName);
                        }
                        else
                        {
                            hmiTarget1.VBScriptFolder.VBScripts.CreateFrom(vbscript);
                            _log.Info("Successfully instantiate vbscript: " + _libraryTypeVersion.TypeObject.Name +
                                      " on device: " + deviceName);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var ex2 = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", ex2);
                throw ex2;
            }
        }

        /// <summary>
        /// Export, editing, release, discard and default selection are all unavailable in this
        /// implementation and throw NotSupportedException.
        /// </summary>
        public IReadOnlyList<string> GetSupportedExportFormat()
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        public void Export(string targetDirectoryPath, string format, LibraryExportOptions libraryExportOptions,
            bool keepFolderStructure = default)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        public ILibraryTypeVersion Edit(string deviceName)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        public void Release(DependenciesMode mode, string version, string author, string comment)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        public void Discard()
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        public void SetAsDefault()
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Returns the comment text in the project's current editing language, or null when no
        /// comment item has that culture.
        /// </summary>
        public string GetComment()
        {
            try
            {
                var project = BasicHelper.GetParentProject(_libraryTypeVersion);
                // Cultures are compared with Equals, so a comment in a related culture that
                // differs from the editing culture does not match.
                var editLanguage = project.LanguageSettings.EditingLanguage.Culture;
                var item = _libraryTypeVersion.Comment.Items.FirstOrDefault(x => x.Language.Culture.Equals(editLanguage));
                if (item != null) return item.Text;
                return null;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var ex2 = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", ex2);
                throw ex2;
            }
        }

        private string ParseSupportedFormat(string format)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Picks the wrapper by the namespace prefix of the object's runtime type name. Types in
        /// the SW.Blocks namespace become ProgramBlock, types in SW.Types become UserDataType, and
        /// anything else gives null.
        /// </summary>
        private IPlcDataBase CastEngineeringObjectToScriptingObject(IEngineeringObject engineeringObject)
        {
            var classname = engineeringObject.GetType().ToString();
            if (classname != null && classname.StartsWith("Siemens.Engineering.SW.Blocks."))
            {
                return new ProgramBlock(engineeringObject as PlcBlock);
            }

            if (classname != null && classname.StartsWith("Siemens.Engineering.SW.Types."))
            {
                return new UserDataType(engineeringObject as PlcType);
            }

            return null;
        }

        /// <summary>
        /// Walks up the Parent chain from the version until it reaches a Project. Returns null when
        /// the chain ends without one, for example for an object in a global library.
        /// </summary>
        private IEngineeringObject GetParentProject(IEngineeringObject libraryTypeVersion)
        {
            var parent = libraryTypeVersion.Parent;
            while (parent != null && !(parent is Project))
            {
                parent = parent.Parent;
            }

            return parent;
        }

        /// <summary>
        /// Yields PLC software from the project's ungrouped devices first, then from all device
        /// groups. A null project yields nothing.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftware(Project project)
        {
            if (project == null)
            {
                yield break;
            }

            foreach (var item in EnumeratePlcSoftwareInDevices(project.Devices, null))
            {
                yield return item;
            }

            foreach (var item in EnumeratePlcSoftwareInGroups(project.DeviceGroups, null))
            {
                yield return item;
            }
        }

        /// <summary>
        /// Same traversal as EnumeratePlcSoftware, but passes deviceName down so only matching
        /// device items are searched.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareByName(Project project, string deviceName)
        {
            if (project == null)
            {
                yield break;
            }

            foreach (var item in EnumeratePlcSoftwareInDevices(project.Devices, deviceName))
            {
                yield return item;
            }

            foreach (var item in EnumeratePlcSoftwareInGroups(project.DeviceGroups, deviceName))
            {
                yield return item;
            }
        }

        /// <summary>
        /// Depth-first over device groups: the devices of each group come first, then its
        /// subgroups, to any nesting depth.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInGroups(DeviceUserGroupComposition groups,
            string deviceName)
        {
            foreach (var group in groups)
            {
                foreach (var item in EnumeratePlcSoftwareInDevices(group.Devices, deviceName))
                {
                    yield return item;
                }

                foreach (var item in EnumeratePlcSoftwareInGroups(group.Groups, deviceName))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// The name filter only looks at device items directly under each device. Deeper items are
        /// reached only through a matched or unfiltered parent item.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInDevices(DeviceComposition devices,
            string deviceName)
        {
            foreach (var device in devices)
            {
                foreach (var item in device.DeviceItems)
                {
                    if (string.IsNullOrEmpty(deviceName))
                    {
                        foreach (var plcSoftware in EnumeratePlcSoftwareInDeviceItems(item))
                        {
                            yield return plcSoftware;
                        }
                    }
                    else
                    {
                        // Matching ignores case through ToLower, so "PLC_1" matches an item named
                        // "plc_1". A null item name would throw here.
                        if (item.Name.ToLower() == deviceName.ToLower())
                        {
                            foreach (var plcSoftware in EnumeratePlcSoftwareInDeviceItems(item))
                            {
                                yield return plcSoftware;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recursive search of one device item and all its sub-items. It yields the PlcSoftware of
        /// every item whose software container holds PLC software.
        /// </summary>
        private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInDeviceItems(DeviceItem deviceItem)
        {
            // Items without the SoftwareContainer service return null here and are only searched
            // for their children.
            var container = deviceItem.GetService<SoftwareContainer>();
            if (container != null)
            {
                if (container.Software is PlcSoftware plcSoftware)
                {
                    yield return plcSoftware;
                }
            }

            foreach (var item in deviceItem.DeviceItems)
            {
                foreach (var deviceItem1 in EnumeratePlcSoftwareInDeviceItems(item))
                {
                    yield return deviceItem1;
                }
            }
        }
    }
}
