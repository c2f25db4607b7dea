using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compare;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.Compiler.Messages;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Download;
using Siemens.Engineering.Download.Configurations;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Online;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;
using Siemens.Engineering.SW.WatchAndForceTables;
using Siemens.TiaPortal.OpennessContracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using OpennessTypes = Siemens.TiaPortal.OpennessContracts;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// A scripting container for a PLC hardware controller
    /// </summary>
    public sealed class Plc : BaseScripting, OpennessTypes.Interfaces.IPlc
    {
        /// <summary>
        /// Underlying HW device item (PLC).
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DeviceItem _plcHardware;
        /// <summary>
        /// This logger is separate from the one passed to the base constructor. Messages from this
        /// class's own methods go through it.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(Plc));
        private bool _isPlcSimAdvanced;

        /// <summary>
        /// c'tor for a PLC
        /// </summary>
        internal Plc(DeviceItem plcHardware) : base(plcHardware, LogManager.GetLogger(typeof(Plc)))
        {
            // The device item is required. Every later member reads from it, so a null is rejected
            // here rather than failing on first use.
            _plcHardware = plcHardware ?? throw new ArgumentNullException(nameof(plcHardware));

            // double check whether the underlying item is really a PLC
            if (plcHardware.Classification != DeviceItemClassifications.CPU)
            {
                // Only CPU items are accepted. Tag tables, blocks, compile and download all assume
                // a PLC, and other device items would give misleading results or service lookups
                // that return null.
                throw new ArgumentOutOfRangeException(nameof(plcHardware));
            }
        }
        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so it stays alive as long
        /// as a client holds a proxy to it instead of timing out between calls.
        /// </summary>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Returns the name of the PLC.
        /// </summary>
        /// <returns>
        /// The name of the PLC.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public string GetName()
        {
            // Engineering and non-recoverable failures are rewrapped as OpennessAccessException
            // with a trimmed message, so callers only have to catch the contract exception type.
            try
            {
                return _plcHardware.Name;
            }
            catch (EngineeringException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            catch (NonRecoverableException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Opens the editor for the underlying device.
        /// </summary>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public void OpenDeviceEditor()
        {
            try
            {
                // The CPU item sits somewhere below its Device in the hardware tree. Walking up
                // the parents reaches the Device that owns the editor. The loop assumes a Device
                // ancestor always exists; at the top of the tree the cast of a non-instance parent
                // would fail.
                IEngineeringObject device = _plcHardware;
                while (!(device is Siemens.Engineering.HW.Device))
                {
                    device = ((IEngineeringInstance)device).Parent;
                }
                ((Siemens.Engineering.HW.Device)device).ShowInEditor(View.Topology);
            }
            catch (EngineeringException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            catch (NonRecoverableException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Gets the online state of the PLC.
        /// </summary>
        /// <returns>
        /// Returns the online state of the PLC, or null when no online provider is available.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public string GetOnlineState()
        {
            string ret = null;
            try
            {
                // A CPU that is part of a redundant (R/H) system may offer no OnlineProvider of
                // its own. In that case the state is read from the R/H provider on the owning
                // Device instead.
                OnlineProvider onlineProvider = _plcHardware.GetService<OnlineProvider>();
                if (onlineProvider == null)
                {
                    _log.Info("Online provider not available try to get R\\H Online Provider");

                    // This uses the same upward walk to the Device as OpenDeviceEditor, because
                    // the R/H provider is registered on the Device, not on the CPU item.
                    IEngineeringObject device = _plcHardware;
                    while (!(device is Siemens.Engineering.HW.Device))
                    {
                        device = ((IEngineeringInstance)device).Parent;
                    }
                    var rHOnlineProvider = ((Siemens.Engineering.HW.Device)device).GetService<RHOnlineProvider>();
                    if (rHOnlineProvider != null)
                    {
                        // Only the primary CPU's state is reported for an R/H system. If neither
                        // provider exists, ret stays null, and callers must treat null as "no
                        // online provider" rather than as a state.
                        ret = rHOnlineProvider.PrimaryState.ToString();
                    }
                }
                else
                {
                    ret = onlineProvider.State.ToString();
                }
            }
            catch (EngineeringException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            catch (NonRecoverableException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return ret;
        }

        /// <summary>
        /// Disconnects the PLC from the PG/PC.
        /// </summary>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public void GoOffline()
        {
            try
            {
                // The null-conditional makes this a silent no-op when the CPU has no
                // OnlineProvider, such as the R/H case above, so going offline never throws for
                // that reason.
                _plcHardware.GetService<OnlineProvider>()?.GoOffline();
            }
            catch (EngineeringException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            catch (NonRecoverableException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Connects the PLC to the PG/PC.
        /// </summary>
        /// <returns>
        /// Returns the online state of the PLC after connecting.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public string GoOnline(
            string pcInterfaceType = null,
            string pcInterfaceName = null,
            string targetInterface = null)
        {
            string ret;

            try
            {
                // Unlike GetOnlineState, there is no R/H fallback here. A missing provider is
                // reported as an OpennessAccessException.
                OnlineProvider onlineProvider = _plcHardware.GetService<OnlineProvider>();
                if (onlineProvider == null)
                {
                    string errMsg = "Online provider not available";
                    _log.Error(errMsg);
                    throw new OpennessAccessException(errMsg);
                }
                ConnectionConfiguration connectionConfiguration = onlineProvider.Configuration;

                // 1) No parameters → use existing configuration
                if (string.IsNullOrEmpty(pcInterfaceType) &&
                    string.IsNullOrEmpty(pcInterfaceName) &&
                    string.IsNullOrEmpty(targetInterface))
                {
                    // An unconfigured connection is reported as an access error instead of letting
                    // GoOnline fail inside the engineering API with a less specific message.
                    if (connectionConfiguration.IsConfigured)
                    {
                        ret = onlineProvider.GoOnline().ToString();
                    }
                    else
                    {
                        var error = "Connection is not configured. Please provide connection parameters.";
                        _log.Error(error);
                        throw new OpennessAccessException(error);
                    }
                }
                else
                {
                    // 2) Find mode by PcInterfaceType
                    ConfigurationMode mode = connectionConfiguration.Modes.Find(pcInterfaceType);
                    if (mode == null)
                    {
                        var error = "Configuration mode '" + pcInterfaceType + "' not found.";
                        _log.Error(error);
                        throw new OpennessAccessException(error);
                    }

                    // 3) Find PC interface by name in that mode
                    ConfigurationPcInterface pcInterface =
                        mode.PcInterfaces.Find(pcInterfaceName, 1);
                    if (pcInterface == null)
                    {
                        var error = "PC interface '" + pcInterfaceName +
                                          "' not found in mode '" + pcInterfaceType + "'.";
                        _log.Error(error);
                        throw new OpennessAccessException(error);
                    }

                    // 4) Check if targetInterface is an IP address
                    if (IsIpAddress(targetInterface))
                    {
                        var error = "IP address '" + targetInterface + "' is only supported in API V21.";
                        _log.Error(error);
                        throw new OpennessAccessException(error);
                    }

                    // 5) Find target interface by name (MAC address / node name)
                    ConfigurationTargetInterface targetIf =
                        pcInterface.TargetInterfaces.Find(targetInterface);
                    if (targetIf == null)
                    {
                        var error = "Target interface '" + targetInterface +
                                          "' not found in PC interface '" + pcInterfaceName + "'.";
                        _log.Error(error);
                        throw new OpennessAccessException(error);
                    }

                    // 6) Apply configuration and go online
                    connectionConfiguration.ApplyConfiguration(targetIf);

                    ret = onlineProvider.GoOnline().ToString();
                }
            }
            catch (EngineeringException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            catch (NonRecoverableException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return ret;
        }

        /// <summary>
        /// Downloads the plc module to target
        /// </summary>
        /// <returns>
        /// Returns the download result, or null when the connection parameters were not found.
        /// </returns>
        public string Download(
        string pcInterfaceType,
        string pcInterfaceName,
        string targetInterface)
        {
            string ret;
            try
            {
                // The download uses its own provider and configuration, separate from the online
                // connection, so a target applied in GoOnline does not carry over here. The
                // provider is assumed to exist.
                DownloadProvider downloadProvider = _plcHardware.GetService<DownloadProvider>();
                ConfigurationMode mode = downloadProvider.Configuration.Modes.Find(pcInterfaceType);
                if (mode == null)
                {
                    var error = "Configuration mode '" + pcInterfaceType + "' not found.";
                    _log.Error(error);
                    return null;
                }

                // This is the same mode, PC interface and target lookup chain as in GoOnline, but
                // there is no IP address pre-check, so an address string simply fails the target
                // lookup and returns null.
                ConfigurationPcInterface pcInterface = mode.PcInterfaces.Find(pcInterfaceName, 1);
                if (pcInterface == null)
                {
                    var error = "PC interface '" + pcInterfaceName +
                                      "' not found in mode '" + pcInterfaceType + "'.";
                    _log.Error(error);
                    return null;
                }

                ConfigurationTargetInterface targetIf = pcInterface.TargetInterfaces.Find(targetInterface);
                if (targetIf == null)
                {
                    var error = "Target interface '" + targetInterface +
                                      "' not found in PC interface '" + pcInterfaceName + "'.";
                    _log.Error(error);
                    return null;
                }

                // The pre- and post-download callbacks are empty, so none of the confirmation
                // settings the download may raise are changed. Hardware and software are
                // downloaded together in one call, and the result object's text is what gets
                // returned.
                ret = downloadProvider.Download(
                    targetIf,
                    (DownloadConfiguration preConfiguration) => { },
                    (DownloadConfiguration postConfiguration) => { },
                    DownloadOptions.Hardware | DownloadOptions.Software).ToString();
            }
            catch (EngineeringException ex)
            {
                // The failure is logged here before rethrowing, so it appears in the log even if
                // the caller swallows the exception.
                _log.Error(ex.Message?.Trim() ?? "");
                // Re-throw so the caller knows the download failed
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            catch (NonRecoverableException ex)
            {
                _log.Error(ex.Message?.Trim() ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return ret;
        }

        /// <summary>
        /// Downloads from TIA Portal to a memory card
        /// </summary>
        /// <param name="isPlcsimAdvanced">
        /// default value false for communication to the PLC, alsoe possible to communication to a PLCSIM Advanced
        /// </param>
        public string DownloadToMemoryCard(
            string downloadDirectoryPath,
            bool isPlcsimAdvanced)
        {
            throw new System.NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Compares the PLC hardware controller
        /// </summary>
        /// <returns>
        /// Returns true, when the controller is out of sync with the online PLC otherwise false.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public bool CompareToOnline()
        {
            try
            {
                OnlineProvider onlineProvider = _plcHardware.GetService<OnlineProvider>();
                // The comparison only runs while the CPU is online. Offline, without an online
                // provider, or without PLC software, the method falls through to false, which
                // callers cannot tell apart from "in sync".
                if (onlineProvider != null && onlineProvider.State == OnlineState.Online)
                {
                    // Any software container that holds something other than PlcSoftware yields
                    // null, so the comparison is skipped.
                    PlcSoftware software = CheckPlcSoftware(_plcHardware);
                    if (software != null)
                    {
                        CompareResult result = software.CompareToOnline();
                        CompareHelper comparingHelper = new CompareHelper();
                        // Every compare message is logged before the verdict is read from the same
                        // helper. The helper is fresh for each call, so state from an earlier
                        // comparison cannot leak in.
                        foreach (var msg in comparingHelper.GetCompareMessages(result))
                        {
                            _log.Info(msg ?? "");
                        }
                        return comparingHelper.IsContentDifferent();
                    }
                }
            }
            catch (EngineeringException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            catch (NonRecoverableException ex)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return false;
        }

        /// <summary>
        /// This returns the PLC software of the item, or null when the item has no software
        /// container, has no software, or holds software of another kind. Every list method returns
        /// an empty list on null, while the import methods use the result without checking.
        /// </summary>
        private PlcSoftware CheckPlcSoftware(DeviceItem plcItem)
        {
            var softwareContainer = plcItem.GetService<SoftwareContainer>();
            if (softwareContainer != null && softwareContainer.Software != null && softwareContainer.Software is PlcSoftware)
            {
                return softwareContainer.Software as PlcSoftware;
            }

            return null;
        }

        /// <summary>
        /// Gets the plc tag tables
        /// </summary>
        /// <param name="folderPath">Path of the module group, e.g. MyGroup1/MyGroup2 </param>
        /// <returns>
        /// Returns a list of PLC tag tables.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public IReadOnlyList<OpennessTypes.Interfaces.IPlcTagTable> GetPlcTagTables(
            [Optional] string folderPath)
        {
            // The result is always a list and never null. When there is no PLC software, or the
            // requested folder does not exist, the list is empty.
            var software = CheckPlcSoftware(_plcHardware);
            var ret = new List<Implementations.PlcTagTable>();
            if (software != null)
            {
                List<PlcTagTableComposition> compositions =
                new List<PlcTagTableComposition>(16);
                var folders = new Stack<PlcTagTableUserGroup>(16);
                var folderNames = BasicHelper.GetFolderStructure(folderPath);
                // With no folder path, the root's own tables are added directly and every
                // top-level group is queued, so the whole tree is returned. With a path, only the
                // matching group and its subgroups are returned; the root's own tables are never
                // part of a folder result.
                if (folderNames.Count <= 0)
                {
                    // No folder name → ist alle Gruppen
                    compositions.Add(software.TagTableGroup.TagTables);
                    foreach (PlcTagTableUserGroup subGroup in software.TagTableGroup.Groups)
                    {
                        folders.Push(subGroup);
                    }
                }
                else
                {
                    // Each path segment is resolved one level deeper. For "MyGroup1/MyGroup2",
                    // MyGroup1 is looked up under the root and MyGroup2 under MyGroup1. A missing
                    // segment leaves currentFolder null, the loop stops, and nothing is queued.
                    int folderNameIndex = 0;
                    // Root is never null because software.BlockGroup always exists. If the user folder name do not exist Root = null
                    PlcTagTableUserGroup currentFolder = software.TagTableGroup.Groups.Find(folderNames[folderNameIndex++]);
                    while ((currentFolder != null) && (folderNameIndex < folderNames.Count))
                    {
                        currentFolder = currentFolder.Groups.Find(folderNames[folderNameIndex++]);
                    }
                    if (currentFolder != null)
                    {
                        folders.Push(currentFolder);
                    }
                }

                // collect everything fom the topology folders and all their subfolders
                while (folders.Count > 0)
                {
                    PlcTagTableUserGroup folder = folders.Pop();
                    compositions.Add(folder.TagTables);

                    foreach (PlcTagTableUserGroup subGroup in folder.Groups)
                    {
                        folders.Push(subGroup);
                    }
                }

                // Compositions are flattened in the order they were collected: root first when no
                // path was given, then groups in stack order.
                foreach (PlcTagTableComposition tableComposition in compositions)
                {
                    foreach (Siemens.Engineering.SW.Tags.PlcTagTable tagTable in tableComposition)
                    {
                        ret.Add(new Implementations.PlcTagTable(tagTable));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the plc program blocks
        /// </summary>
        /// <param name="folderPath">Path of the module group, e.g. MyGroup1/MyGroup2 </param>
        /// <returns>
        /// Returns a list of PLC program blocks.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public IReadOnlyList<OpennessTypes.Interfaces.IProgramBlock> GetProgramBlocks(
            [Optional] string folderPath)
        {
            var software = CheckPlcSoftware(_plcHardware);
            var ret = new List<Implementations.ProgramBlock>();
            if (software != null)
            {
                // This is the same folder resolution and depth-first walk as for tag tables,
                // applied to program blocks. System blocks are not part of BlockGroup.Groups and
                // are listed by GetSystemBlocks.
                List<PlcBlockComposition> compositions =
                new List<PlcBlockComposition>(16);
                var folders = new Stack<PlcBlockUserGroup>(16);
                var folderNames = BasicHelper.GetFolderStructure(folderPath);
                if (folderNames.Count <= 0)
                {
                    // No folder name → ist alle Gruppen
                    compositions.Add(software.BlockGroup.Blocks);
                    foreach (PlcBlockUserGroup subGroup in software.BlockGroup.Groups)
                    {
                        folders.Push(subGroup);
                    }
                }
                else
                {
                    int folderNameIndex = 0;
                    // Root is never null because software.BlockGroup always exists. If the user folder name do not exist Root = null
                    PlcBlockUserGroup currentFolder = software.BlockGroup.Groups.Find(folderNames[folderNameIndex++]);
                    while ((currentFolder != null) && (folderNameIndex < folderNames.Count))
                    {
                        currentFolder = currentFolder.Groups.Find(folderNames[folderNameIndex++]);
                    }
                    if (currentFolder != null)
                    {
                        folders.Push(currentFolder);
                    }
                }

                // collect everything fom the topology folders and all their subfolders
                while (folders.Count > 0)
                {
                    PlcBlockUserGroup folder = folders.Pop();
                    compositions.Add(folder.Blocks);

                    foreach (PlcBlockUserGroup subGroup in folder.Groups)
                    {
                        folders.Push(subGroup);
                    }
                }
                foreach (PlcBlockComposition blockComposition in compositions)
                {
                    foreach (PlcBlock block in blockComposition)
                    {
                        ret.Add(new Implementations.ProgramBlock(block));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the plc system blocks e.g. address assignment blocks
        /// </summary>
        /// <returns>
        /// Returns a list of PLC system blocks.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public IReadOnlyList<OpennessTypes.Interfaces.ISystemBlock> GetSystemBlocks()
        {
            var software = CheckPlcSoftware(_plcHardware);
            var ret = new List<Implementations.SystemBlock>();
            if (software != null)
            {
                List<PlcBlockComposition> compositions =
                new List<PlcBlockComposition>(16);
                var folders = new Stack<PlcSystemBlockGroup>(16);
                // Only the first system block group is searched. When the software has none, the
                // result is an empty list.
                if (software.BlockGroup.SystemBlockGroups != null && software.BlockGroup.SystemBlockGroups.Count > 0)
                {
                    // No folder path is accepted here, so the selection is whatever
                    // GetFolderStructure returns for null.
                    var folderNames = BasicHelper.GetFolderStructure(null);
                    if (folderNames.Count <= 0)
                    {
                        // No folder name → ist alle Gruppen
                        foreach (PlcSystemBlockGroup subGroup in software.BlockGroup.SystemBlockGroups[0].Groups)
                        {
                            folders.Push(subGroup);
                        }
                    }
                    else
                    {
                        int folderNameIndex = 0;
                        // Root is never null because software.BlockGroup always exists. If the user folder name do not exist Root = null
                        PlcSystemBlockGroup currentFolder = software.BlockGroup.SystemBlockGroups[0].Groups.Find(folderNames[folderNameIndex++]);
                        while ((currentFolder != null) && (folderNameIndex < folderNames.Count))
                        {
                            currentFolder = currentFolder.Groups.Find(folderNames[folderNameIndex++]);
                        }
                        // Unlike the other list methods, the resolved folder is pushed without a
                        // null check. A missing segment would put null on the stack, and reading
                        // its Blocks would then throw.
                        folders.Push(currentFolder);
                    }

                    // collect everything fom the topology folders and all their subfolders
                    while (folders.Count > 0)
                    {
                        PlcSystemBlockGroup folder = folders.Pop();
                        compositions.Add(folder.Blocks);

                        foreach (PlcSystemBlockGroup subGroup in folder.Groups)
                        {
                            folders.Push(subGroup);
                        }
                    }
                }
                foreach (PlcBlockComposition blockComposition in compositions)
                {
                    foreach (PlcBlock block in blockComposition)
                    {
                        ret.Add(new Implementations.SystemBlock(block));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the plc user defined types
        /// </summary>
        /// <param name="folderPath">Path of the module group, e.g. MyGroup1/MyGroup2 </param>
        /// <returns>
        /// Returns a list of PLC user defined types.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public IReadOnlyList<OpennessTypes.Interfaces.IUserDataType> GetUserDataTypes(
            [Optional] string folderPath)
        {
            var software = CheckPlcSoftware(_plcHardware);
            var ret = new List<Implementations.UserDataType>();
            if (software != null)
            {
                // This is the same folder resolution and traversal as for tag tables, applied to
                // user data types.
                List<PlcTypeComposition> compositions =
               new List<PlcTypeComposition>(16);
                var folders = new Stack<PlcTypeUserGroup>(16);
                var folderNames = BasicHelper.GetFolderStructure(folderPath);
                if (folderNames.Count <= 0)
                {
                    // No folder name → ist alle Gruppen
                    compositions.Add(software.TypeGroup.Types);
                    foreach (PlcTypeUserGroup subGroup in software.TypeGroup.Groups)
                    {
                        folders.Push(subGroup);
                    }
                }
                else
                {
                    int folderNameIndex = 0;
                    // Root is never null because software.BlockGroup always exists. If the user folder name do not exist Root = null
                    PlcTypeUserGroup currentFolder = software.TypeGroup.Groups.Find(folderNames[folderNameIndex++]);
                    while ((currentFolder != null) && (folderNameIndex < folderNames.Count))
                    {
                        currentFolder = currentFolder.Groups.Find(folderNames[folderNameIndex++]);
                    }
                    if (currentFolder != null)
                    {
                        folders.Push(currentFolder);
                    }
                }

                // collect everything fom the topology folders and all their subfolders
                while (folders.Count > 0)
                {
                    PlcTypeUserGroup folder = folders.Pop();
                    compositions.Add(folder.Types);

                    foreach (PlcTypeUserGroup subGroup in folder.Groups)
                    {
                        folders.Push(subGroup);
                    }
                }
                // System types from the first system type group are appended only when no folder
                // path was given. A folder query returns user types only, even though every entry
                // is wrapped as a UserDataType.
                if (software.TypeGroup.SystemTypeGroups != null && software.TypeGroup.SystemTypeGroups.Count > 0 && folderNames.Count <= 0)
                {
                    compositions.Add(software.TypeGroup.SystemTypeGroups[0].Types);
                }
                foreach (PlcTypeComposition blockComposition in compositions)
                {
                    foreach (PlcType type in blockComposition)
                    {
                        ret.Add(new Implementations.UserDataType(type));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the plc watch tables
        /// </summary>
        /// <param name="folderPath">Path of the module group, e.g. MyGroup1/MyGroup2 </param>
        /// <returns>
        /// Returns a list of PLC watch tables.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public IReadOnlyList<OpennessTypes.Interfaces.IWatchTable> GetPlcWatchTables(
            [Optional] string folderPath)
        {
            var software = CheckPlcSoftware(_plcHardware);
            var ret = new List<Implementations.WatchTable>();
            if (software != null)
            {
                // Watch tables and force tables share one group tree. This method reads only
                // WatchTables from each group, and GetPlcForceTables reads ForceTables from the
                // same groups.
                List<PlcWatchTableComposition> compositions =
                new List<PlcWatchTableComposition>(16);
                var folders = new Stack<PlcWatchAndForceTableGroup>(16);
                var folderNames = BasicHelper.GetFolderStructure(folderPath);
                if (folderNames.Count <= 0)
                {
                    // No folder name → ist alle Gruppen
                    compositions.Add(software.WatchAndForceTableGroup.WatchTables);
                    foreach (PlcWatchAndForceTableUserGroup subGroup in software.WatchAndForceTableGroup.Groups)
                    {
                        // User groups are pushed as the base group type so that root and user
                        // groups share one stack. The walk only needs WatchTables and Groups,
                        // which the base type provides.
                        folders.Push((PlcWatchAndForceTableGroup)subGroup);
                    }
                }
                else
                {
                    int folderNameIndex = 0;
                    // Root is never null because software.BlockGroup always exists. If the user folder name do not exist Root = null
                    PlcWatchAndForceTableUserGroup currentFolder = software.WatchAndForceTableGroup.Groups.Find(folderNames[folderNameIndex++]);
                    while ((currentFolder != null) && (folderNameIndex < folderNames.Count))
                    {
                        currentFolder = currentFolder.Groups.Find(folderNames[folderNameIndex++]);
                    }
                    if (currentFolder != null)
                    {
                        folders.Push((PlcWatchAndForceTableGroup)currentFolder);
                    }
                }

                // collect everything fom the topology folders and all their subfolders
                while (folders.Count > 0)
                {
                    PlcWatchAndForceTableGroup folder = folders.Pop();
                    compositions.Add(folder.WatchTables);

                    foreach (PlcWatchAndForceTableUserGroup subGroup in folder.Groups)
                    {
                        folders.Push((PlcWatchAndForceTableGroup)subGroup);
                    }
                }
                foreach (PlcWatchTableComposition tableComposition in compositions)
                {
                    foreach (PlcWatchTable tagTable in tableComposition)
                    {
                        ret.Add(new Implementations.WatchTable(tagTable));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the plc force tables
        /// </summary>
        /// <returns>
        /// Returns a list of PLC force tables.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public IReadOnlyList<OpennessTypes.Interfaces.IForceTable> GetPlcForceTables()
        {
            var software = CheckPlcSoftware(_plcHardware);
            var ret = new List<Implementations.ForceTable>();
            if (software != null)
            {
                List<PlcForceTableComposition> compositions =
                new List<PlcForceTableComposition>(16);
                var folders = new Stack<PlcWatchAndForceTableGroup>(16);
                // Force tables take no folder path, so the selection is whatever
                // GetFolderStructure returns for null. The else branch pushes its result without a
                // null check.
                var folderNames = BasicHelper.GetFolderStructure(null);
                if (folderNames.Count <= 0)
                {
                    // No folder name → ist alle Gruppen
                    compositions.Add(software.WatchAndForceTableGroup.ForceTables);
                    foreach (PlcWatchAndForceTableUserGroup subGroup in software.WatchAndForceTableGroup.Groups)
                    {
                        folders.Push((PlcWatchAndForceTableGroup)subGroup);
                    }
                }
                else
                {
                    int folderNameIndex = 0;
                    // Root is never null because software.BlockGroup always exists. If the user folder name do not exist Root = null
                    PlcWatchAndForceTableUserGroup currentFolder = software.WatchAndForceTableGroup.Groups.Find(folderNames[folderNameIndex++]);
                    while ((currentFolder != null) && (folderNameIndex < folderNames.Count))
                    {
                        currentFolder = currentFolder.Groups.Find(folderNames[folderNameIndex++]);
                    }
                    folders.Push((PlcWatchAndForceTableGroup)currentFolder);
                }

                // collect everything fom the topology folders and all their subfolders
                while (folders.Count > 0)
                {
                    PlcWatchAndForceTableGroup folder = folders.Pop();
                    compositions.Add(folder.ForceTables);

                    foreach (PlcWatchAndForceTableUserGroup subGroup in folder.Groups)
                    {
                        folders.Push((PlcWatchAndForceTableGroup)subGroup);
                    }
                }
                foreach (PlcForceTableComposition tableComposition in compositions)
                {
                    foreach (PlcForceTable tagTable in tableComposition)
                    {
                        ret.Add(new Implementations.ForceTable(tagTable));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the external sources of the PLC software.
        /// </summary>
        /// <returns>
        /// Returns a list of external sources.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public IReadOnlyList<OpennessTypes.Interfaces.IExternalSource> GetExternalSources(
            [Optional] string folderPath)
        {
            var software = CheckPlcSoftware(_plcHardware);
            var ret = new List<Implementations.ExternalSource>();
            if (software != null)
            {
                List<PlcExternalSourceComposition> compositions =
               new List<PlcExternalSourceComposition>(16);
                // This is the same folder resolution and traversal as the other list methods,
                // applied to external source files. User groups are cast to the base group type
                // for the shared stack.
                var folders = new Stack<PlcExternalSourceGroup>(16);
                var folderNames = BasicHelper.GetFolderStructure(folderPath);
                if (folderNames.Count <= 0)
                {
                    // No folder name → ist alle Gruppen
                    compositions.Add(software.ExternalSourceGroup.ExternalSources);
                    foreach (PlcExternalSourceUserGroup subGroup in software.ExternalSourceGroup.Groups)
                    {
                        folders.Push((PlcExternalSourceGroup)subGroup);
                    }
                }
                else
                {
                    int folderNameIndex = 0;
                    // Root is never null because software.BlockGroup always exists. If the user folder name do not exist Root = null
                    PlcExternalSourceUserGroup currentFolder = software.ExternalSourceGroup.Groups.Find(folderNames[folderNameIndex++]);
                    while ((currentFolder != null) && (folderNameIndex < folderNames.Count))
                    {
                        currentFolder = currentFolder.Groups.Find(folderNames[folderNameIndex++]);
                    }
                    if (currentFolder != null)
                    {
                        folders.Push((PlcExternalSourceGroup)currentFolder);
                    }
                }

                // collect everything fom the topology folders and all their subfolders
                while (folders.Count > 0)
                {
                    PlcExternalSourceGroup folder = folders.Pop();
                    compositions.Add(folder.ExternalSources);

                    foreach (PlcExternalSourceUserGroup subGroup in folder.Groups)
                    {
                        folders.Push((PlcExternalSourceGroup)subGroup);
                    }
                }
                foreach (PlcExternalSourceComposition tableComposition in compositions)
                {
                    foreach (PlcExternalSource externSource in tableComposition)
                    {
                        ret.Add(new Implementations.ExternalSource(externSource));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the plc technology objects.
        /// </summary>
        /// <returns>
        /// Returns a list of plc technology objects.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public IReadOnlyList<OpennessTypes.Interfaces.ITechnologyObject> GetTechnologyObjects(
            [Optional] string folderPath)
        {
            var software = CheckPlcSoftware(_plcHardware);
            var ret = new List<Implementations.TechnologyObject>();
            if (software != null)
            {
                // Technology objects are read from the root collection only. Subgroups are not
                // walked, and folderPath is not used.
                List<TechnologicalInstanceDBComposition> compositions =
                new List<TechnologicalInstanceDBComposition>(16);
                compositions.Add(software.TechnologicalObjectGroup.TechnologicalObjects);
                foreach (TechnologicalInstanceDBComposition tableComposition in compositions)
                {
                    foreach (TechnologicalInstanceDB technologyObj in tableComposition)
                    {
                        ret.Add(new Implementations.TechnologyObject(technologyObj));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the plc software units
        /// </summary>
        /// <returns>
        /// Returns a list of PLC software units.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public IReadOnlyList<OpennessTypes.Interfaces.ISoftwareUnit> GetSoftwareUnits()
        {
            var software = CheckPlcSoftware(_plcHardware);
            var ret = new List<Implementations.SoftwareUnit>();
            // Software units exist only where the PLC software offers a PlcUnitProvider. Without
            // one, the result is an empty list rather than an error.
            if (software != null && software.GetService<PlcUnitProvider>() is PlcUnitProvider unitProvider)
            {
                List<PlcUnitComposition> compositions =
                new List<PlcUnitComposition>(16);
                compositions.Add(unitProvider.UnitGroup.Units);
                foreach (PlcUnitComposition tableComposition in compositions)
                {
                    foreach (PlcUnit unit in tableComposition)
                    {
                        ret.Add(new Implementations.SoftwareUnit(unit));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the plc safety administration
        /// </summary>
        /// <returns>
        /// Returns a the safety administration object.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public OpennessTypes.Interfaces.ISafetyAdministration GetSafetyAdministration()
        {
            throw new System.NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Updates the module description
        /// </summary>
        /// <returns>
        /// Returns true when the update was successful.
        /// </returns>
        /// <exception cref="Siemens.TiaPortal.OpennessContracts.OpennessAccessException">
        /// Thrown when a critical exception is occured.
        /// </exception>
        public bool UpdateModuleDescription()
        {
            // Failures are logged and turned into false instead of being thrown, so a batch run
            // over many devices can continue.
            _log.Info("Start updating ModuleDescription: " + _plcHardware.Name);

            try
            {
                // A failed safety login is logged and ignored, and the update is still attempted.
                // The update itself can then fail or be refused, which the next check turns into
                // false.
                BasicHelper.LoginToSafetyOfflineProgram(_log, _plcHardware);
            }
            catch (System.Exception ex)
            {

                _log.Error("ERROR: Login to safety failed: " + ex.ToString());
            }

            ModuleDescriptionUpdater updateModuleDesc;
            updateModuleDesc = this._plcHardware.GetService<ModuleDescriptionUpdater>();
            // A missing updater service and CanUpdate being false both return false without a log
            // entry, so the log does not show why nothing happened.
            if (updateModuleDesc != null && updateModuleDesc.CanUpdate)
            {
                try
                {
                    var result = updateModuleDesc.UpdateModuleDescription();
                    _log.Info("Upgrade ModuleDescription successful: " + _plcHardware.Name);
                    return result;
                }
                catch (System.Exception ex)
                {
                    _log.Error("ERROR: Upgrade Module Description failed: " + _plcHardware.Name);
                    _log.Error(ex.ToString() ?? "");
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Compiles the hardware.
        /// </summary>
        /// <returns>
        /// True, when no error and no warnings
        /// </returns>
        public bool CompileHardware()
        {
            _log.Info("Compile the hardware. Result: ");
            // The result stays null when no compiler service exists. Then no messages are logged,
            // and the return value comes from a helper that has seen no result.
            var result = (CompilerResult)null;
            var hwCompileService = this._plcHardware.GetService<ICompilable>();
            var listMessages = new List<string>();
            CompilerHelper helper = new CompilerHelper();
            try
            {
                if (hwCompileService != null)
                    result = hwCompileService.Compile();
                else _log.Warn("Warning: Device " + this._plcHardware.Name + " has not compiler service available");
            }
            catch (System.Exception ex)
            {
                _log.Error("ERROR: Compile failed with the following message: " + ex.ToString());
                return false;
            }
            if (result != null)
            {
                if (result.Messages != null && result.Messages.Count > 0)
                {
                    // Warnings, then errors, then success messages are joined. Distinct drops
                    // repeated lines and keeps the first copy, so a line that appears in more than
                    // one category is logged once, in the position of its earliest category.
                    var listWarnings = helper.GetCompilerMessages(result, "Warning");
                    var listErrors = helper.GetCompilerMessages(result, "Error");
                    var listSuccess = helper.GetCompilerMessages(result, "Success");

                    listMessages.AddRange(listWarnings);
                    listMessages.AddRange(listErrors);
                    listMessages.AddRange(listSuccess);
                    listMessages = listMessages.Distinct().ToList();
                }
                foreach (var item in listMessages)
                {
                    _log.Info(item ?? "");
                }
            }

            // The return value comes from the helper's state after the message extraction above.
            // An exception during compile returns false before the helper is consulted.
            return !helper.IsCompileFailed();
        }

        /// <summary>
        /// Compiles the software categories "Program Blocks", "Technology Objects" and "External Sources".
        /// </summary>
        /// <returns>
        /// True, when no error and no warnings
        /// </returns>
        public bool CompileSoftware()
        {
            // Without PLC software there is nothing to compile, and false is returned.
            var software = CheckPlcSoftware(_plcHardware);
            if (software != null)
            {
                _log.Info("Compile the software of the " + this._plcHardware.Name + ". Result:");
                // The compiler service is taken from the PLC software, not the device item, so
                // this compiles the software part only; CompileHardware covers the device item.
                var plcSoftwareCompiler = software.GetService<ICompilable>();
                var listMessages = new List<string>();
                CompilerHelper helper = new CompilerHelper();
                var result = (CompilerResult)null;
                try
                {
                    if (plcSoftwareCompiler != null)
                        result = plcSoftwareCompiler.Compile();
                    else _log.Warn("Warning: Device " + this._plcHardware.Name + " has not compiler service available");
                }
                catch (System.Exception ex)
                {
                    _log.Error("ERROR: Compile PlcSoftware failed with the following message:" + ex.ToString());
                    return false;
                }
                if (result != null)
                {
                    if (result.Messages != null && result.Messages.Count > 0)
                    {
                        // This is the same message merge and de-duplication as in CompileHardware:
                        // warnings, errors, then success, each line logged once.
                        var listWarnings = helper.GetCompilerMessages(result, "Warning");
                        var listErrors = helper.GetCompilerMessages(result, "Error");
                        var listSuccess = helper.GetCompilerMessages(result, "Success");

                        listMessages.AddRange(listWarnings);
                        listMessages.AddRange(listErrors);
                        listMessages.AddRange(listSuccess);
                        listMessages = listMessages.Distinct().ToList();
                    }
                    foreach (var item in listMessages)
                    {
                        _log.Info(item ?? "");
                    }
                }
                return !helper.IsCompileFailed();
            }

            return false;
        }

        /// <summary>
        /// Upgrades the hardware
        /// </summary>
        /// <param name="full">
        /// default value is 'true', with parameter 'false' only the dependency is checked without replacement.
        /// </param>
        public void UpgradeHardware(bool full)
        {
            throw new System.NotSupportedException("The method is not supported in this API version.");
        }


        /// <summary>
        /// Imports all TIA native xml files within the 'importRootDirectory' into the 'PLC Program blocks' within the ProgramBlockGroup directory.
        /// </summary>
        /// <param name="importRootDirectory">Full path to 'Program blocks' directory that should be imported.</param>
        /// <param name="targetFolderPath">Path of the module group, e.g. MyGroup1/MyGroup2 </param>
        public void ImportBlocks(string importRootDirectory, string targetFolderPath)
        {
            // The import methods use the software without a null check, so they require a CPU that
            // carries PLC software.
            var software = CheckPlcSoftware(_plcHardware);
            DependencyResolver blockHelper = new DependencyResolver(_plcHardware);
            PlcBlockGroup root = software.BlockGroup;

            // A target path creates any missing groups along the way. If the helper still yields
            // no group, the import falls back to the root block group instead of failing.
            if (!string.IsNullOrEmpty(targetFolderPath))
            {
                var folderNames = BasicHelper.GetFolderStructure(targetFolderPath).ToList();

                PlcBlockUserGroup group = ImportHelper.CreateOrGetBlockGroupStructure(software.BlockGroup, folderNames);
                if (group != null)
                {
                    root = group;
                }
            }

            // The helper parses the directory and imports into the resolved group. How block
            // dependencies are ordered is handled entirely inside DependencyResolver.
            blockHelper.ParseAndImport(root, importRootDirectory);
        }

        /// <summary>
        /// Imports all atribute supported XLM tag files within the 'importRootDirectory' into the 'PLC tags' group within the ProgramBlockGroup directory.
        /// </summary>
        /// <param name="importRootDirectory">Full path to 'PLC tags' directory that should be imported.</param>
        /// <param name="targetFolderPath">Path of the module group, e.g. MyGroup1/MyGroup2 </param>
        public void ImportPlcTags(string importRootDirectory, string targetFolderPath)
        {
            var software = CheckPlcSoftware(_plcHardware);
            PlcTagTableGroup root = software.TagTableGroup;

            if (!string.IsNullOrEmpty(targetFolderPath))
            {
                var folderNames = BasicHelper.GetFolderStructure(targetFolderPath).ToList();

                // The group creation and the fallback to the root tag table group follow the same
                // rules as ImportBlocks.
                PlcTagTableUserGroup group = ImportHelper.CreateOrGetTagGroupStructure(software.TagTableGroup, folderNames);
                if (group != null)
                {
                    root = group;
                }
            }

            ImportHelper.CreateTagGroupAndImportFiles(root, importRootDirectory, _log);
        }

        /// <summary>
        /// Imports all atribute supported XLM type files within the 'importRootDirectory' into the 'PLC types' group within the ProgramBlockGroup directory.
        /// </summary>
        /// <param name="importRootDirectory">Full path to 'PLC types' directory that should be imported.</param>
        /// <param name="targetFolderPath">Path of the module group, e.g. MyGroup1/MyGroup2 </param>
        public void ImportDataTypes(string importRootDirectory, string targetFolderPath)
        {
            var software = CheckPlcSoftware(_plcHardware);
            PlcTypeGroup root = software.TypeGroup;

            if (!string.IsNullOrEmpty(targetFolderPath))
            {
                var folderNames = BasicHelper.GetFolderStructure(targetFolderPath).ToList();

                PlcTypeUserGroup group = ImportHelper.CreateOrGetTypeStructure(software.TypeGroup, folderNames);
                if (group != null)
                {
                    root = group;
                }
            }

            // The external source group is passed along with the type group, so the helper can
            // also place source files for types.
            ImportHelper.CreateTypeGroupsAndImportFiles(root, software.ExternalSourceGroup, importRootDirectory, _log);
        }

        /// <summary>
        /// Imports all atribute supported XLM tag files within the 'importRootDirectory' into the 'PLC watch tables' group within the ProgramBlockGroup directory.
        /// </summary>
        /// <param name="importRootDirectory">Full path to 'PLC watch tables' directory that should be imported.</param>
        /// <param name="targetFolderPath">Path of the module group, e.g. MyGroup1/MyGroup2 </param>
        public void ImportWatchTables(string importRootDirectory, string targetFolderPath)
        {
            var software = CheckPlcSoftware(_plcHardware);
            PlcWatchAndForceTableGroup root = software.WatchAndForceTableGroup;

            if (!string.IsNullOrEmpty(targetFolderPath))
            {
                var folderNames = BasicHelper.GetFolderStructure(targetFolderPath).ToList();

                // Watch and force tables share this group tree, so the created groups become
                // visible to both GetPlcWatchTables and GetPlcForceTables.
                PlcWatchAndForceTableUserGroup group = ImportHelper.CreateOrGetWatchTableGroupStructure(software.WatchAndForceTableGroup, folderNames);
                if (group != null)
                {
                    root = group;
                }
            }

            ImportHelper.CreateWatchTableGroupsAndImportFiles(root, importRootDirectory, _log);
        }

        /// <summary>
        /// Creates a software unit
        /// </summary>
        /// <param name="name">Name of the new software unit.</param>
        /// <returns>
        /// Returns the new software unit.
        /// </returns>
        public OpennessTypes.Interfaces.ISoftwareUnit CreateSoftwareUnit(string name)
        {
            throw new System.NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Prints the safety PLC.
        /// </summary>
        /// <param name="fullOutputPath">Full directory path, e.g. @"Your\Output\Path\fileName.txt"</param> 
        /// <returns>
        /// Returns true when the export of the printed result was successful otherwise false.
        /// Returns false is the finction is not supported of the used TIA portal version.
        /// When the parameter fullOutputPath is empty the result is written to the log file.
        /// </returns>
        public bool SafetyPrint([Optional] string fullOutputPath)
        {
            throw new System.NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Imports all atribute supported XLM technology object files within the 'importRootDirectory' into the 'PLC technology objects' group within the ProgramBlockGroup directory.
        /// </summary>
        /// <param name="importRootDirectory">Full path to 'PLC technology objects' directory that should be imported.</param>
        /// <param name="targetFolderPath">Path of the module group, e.g. MyGroup1/MyGroup2 </param>
        public void ImportTechnologyObjects(string importRootDirectory, string targetFolderPath)
        {
            var software = CheckPlcSoftware(_plcHardware);
            try
            {
                // Only files directly in the directory are imported, without subfolders and with
                // no filter on extension. Override replaces an existing object with the same name.
                foreach (var filePath in System.IO.Directory.GetFiles(importRootDirectory))
                {
                    software.TechnologicalObjectGroup.TechnologicalObjects.Import(new System.IO.FileInfo(filePath), ImportOptions.Override);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, including a missing directory or the first file that fails, stops
                // the loop. Files imported before it stay in the project, and the error is logged
                // and rethrown as OpennessAccessException.
                var error = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", error);
                throw error;
            }
        }

        private bool IsIpAddress(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return false;

            // split the string into four parts
            string[] parts = input.Split('.');

            if (parts.Length != 4)
                return false;

            // check each octet: not empty, contains only digits, value in 0..255
            foreach (string part in parts)
            {
                // int.TryParse also accepts a leading sign and surrounding spaces, so "+10. 0.0.1"
                // counts as an address. Each part is not checked to hold digits only.
                if (!int.TryParse(part, out int value))
                    return false;

                // A negative value can only come from a signed part such as "-1", and it is
                // rejected here together with values above 255.
                if (value < 0 || value > 255)
                    return false;
            }

            return true;
        }
    }
}
