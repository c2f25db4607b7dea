namespace Siemens.TiaPortal.OpennessApi21.Implementations;

using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compare;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Download;
using Siemens.Engineering.Download.Configurations;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Online;
using Siemens.Engineering.Safety;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;
using Siemens.Engineering.SW.WatchAndForceTables;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Wraps one CPU device item and exposes it to scripts. Every member reads through the device item
/// passed to the constructor, so one instance always belongs to exactly one controller.
/// </summary>
public sealed class Plc : BaseScripting, IPlc
{
    /// <summary>
    /// Set by DownloadToMemoryCard just before the download starts and read by
    /// DownloadConfigurationDelegate during it. It stays set for later calls until the next
    /// memory-card download overwrites it.
    /// </summary>
    private bool _isPlcSimAdvanced = false;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly DeviceItem _plcHardware;

    /// <summary>
    /// The same logger category is passed to the base class. This field is what members of this
    /// class write to.
    /// </summary>
    private ILog _log = LogManager.GetLogger(typeof(Plc));

    /// <summary>
    /// Throws for a null item and for any item that is not classified as a CPU. A constructed
    /// instance therefore always holds a CPU device item.
    /// </summary>
    internal Plc(DeviceItem plcHardware)
        : base(plcHardware, LogManager.GetLogger(typeof(Plc)))
    {
        this._plcHardware = plcHardware ?? throw new ArgumentNullException("plcHardware");
        // Only CPU items have the software container and the online and download services that the
        // rest of the class asks for. Other item types are rejected here rather than failing later
        // in the API.
        if (plcHardware.Classification != DeviceItemClassifications.CPU)
        {
            throw new ArgumentOutOfRangeException(nameof(plcHardware));
        }
    }

    /// <summary>
    /// API 2.1.1.1 <br/>
    /// Method to disable LifetimeService
    /// </summary>
    /// <remarks>
    /// This method overrides the class MarshalByRefObject. The TIA Portal process ends if multiple PLCs are supported and
    /// remoting is deactivated.
    /// </remarks>
    [SecurityCritical]
    public override object? InitializeLifetimeService()
    {
        // Returning null gives the remoting proxy an infinite lease. The object is then not
        // disconnected while a script still holds it across the process boundary.
        return null;
    }

    /// <summary>
    /// API 2.1.3.1 <br/>
    /// Gets a plc name
    /// </summary>
    /// <returns>string with name</returns>
    public string GetName()
    {
        // Every public accessor maps EngineeringException and NonRecoverableException to
        // OpennessAccessException. Callers only have to handle the contract exception type. All
        // other exception types pass through unchanged.
        try
        {
            return this._plcHardware.Name;
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            throw new OpennessAccessException(ex.Message?.Trim());
        }
    }

    /// <summary>
    /// API 2.1.3.2 <br/>
    /// Opens the plc device editor
    /// </summary>
    public void OpenDeviceEditor()
    {
        try
        {
            IEngineeringObject engineeringObject = this._plcHardware;
            // The editor can only be opened from the owning Device, not from the CPU item. The
            // loop climbs parents until it reaches the Device. The cast assumes every ancestor up
            // to the Device is an IEngineeringInstance.
            while (!(engineeringObject is Device))
            {
                engineeringObject = ((IEngineeringInstance)engineeringObject).Parent;
            }

            ((Device)engineeringObject).ShowInEditor(View.Device);
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            throw new OpennessAccessException(ex.Message?.Trim());
        }
    }

    /// <summary>
    /// API 2.1.3.3 <br/>
    /// Gets the online state of the plc
    /// </summary>
    /// <returns>Possible states: Online, Offline</returns>
    public string GetOnlineState()
    {
        try
        {
            OnlineProvider? onlineProvider = this._plcHardware.GetService<OnlineProvider>();
            // Some controllers do not offer an OnlineProvider on the CPU item, and the code then
            // asks the owning Device for an RHOnlineProvider. When that is found, the primary
            // state is reported.
            if (onlineProvider == null)
            {
                this._log.Info("Online provider not available try to get R\\H Online Provider");
                IEngineeringObject? device = this._plcHardware;
                while (!(device is Device))
                {
                    device = ((IEngineeringInstance)device).Parent;
                }

                var rhOnlineProvider = ((Device)device).GetService<RHOnlineProvider>();
                if (rhOnlineProvider != null)
                {
                    return rhOnlineProvider.PrimaryState.ToString();
                }
            }

            // When neither provider exists, this returns null rather than "Offline", despite the
            // string return type.
            return onlineProvider?.State.ToString();
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            throw new OpennessAccessException(ex.Message?.Trim());
        }
    }

    /// <summary>
    /// API 2.1.3.4 <br/>
    /// Puts the plc device offline
    /// </summary>
    public void GoOffline()
    {
        try
        {
            OnlineProvider? onlineProvider = this._plcHardware.GetService<OnlineProvider>();
            // A missing OnlineProvider makes this a silent no-op rather than an error.
            onlineProvider?.GoOffline();
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            throw new OpennessAccessException(ex.Message?.Trim());
        }
    }

    /// <summary>
    /// API 2.1.3.5
    /// Puts the plc device online
    /// </summary>
    /// <param name="pcInterfaceType">Optional: PC interface category; e.g. "ACCESSPT"</param>
    /// <param name="pcInterfaceName">Optional: PC interface name; e.g. "S7USB"</param>
    /// <param name="targetInterface">Optional: Target PLC IP address (e.g., "192.168.1.20")</param>
    /// <returns>Returns Online state after connect e.g. "Online"</returns>
    public string GoOnline(string? pcInterfaceType = null, string? pcInterfaceName = null, string? targetInterface = null)
    {
        try
        {
            OnlineProvider? onlineProvider = this._plcHardware.GetService<OnlineProvider>();
            // A CPU without an OnlineProvider is reported as an OpennessAccessException.
            if (onlineProvider == null)
            {
                string errMsg = "Online provider not available";
                this._log.Error(errMsg);
                throw new OpennessAccessException(errMsg);
            }
            ConnectionConfiguration? config = onlineProvider.Configuration;

            // If no parameters provided, fall back to existing configuration
            if (string.IsNullOrEmpty(pcInterfaceType) && string.IsNullOrEmpty(pcInterfaceName) && string.IsNullOrEmpty(targetInterface))
            {
                if (config.IsConfigured)
                {
                    // This path returns the result of GoOnline itself. The IP-address path below
                    // returns State read afterwards instead.
                    return onlineProvider.GoOnline().ToString();
                }
                string configErrorMessage = "Connection is not configured. Please provide connection parameters.";
                _log.Error(configErrorMessage);
                throw new OpennessAccessException(configErrorMessage);
            }

            // Search for the specified configuration mode
            ConfigurationMode? mode = config.Modes.Find(pcInterfaceType);
            if (mode == null)
            {
                string message = $"Configuration mode '{pcInterfaceType}' not found.";
                _log.Error(message);
                throw new OpennessAccessException(message);
            }

            // Find the PC interface in the mode
            ConfigurationPcInterface? pcInterface = mode.PcInterfaces.Find(pcInterfaceName, 1);
            if (pcInterface == null)
            {
                string message = $"PC interface '{pcInterfaceName}' not found in mode '{pcInterfaceType}'.";
                _log.Error(message);
                throw new OpennessAccessException(message);
            }

            // If targetInterface is an IP address, create an address and go online
            if (IsIpAddress(targetInterface))
            {
                // Creating the address adds it to the PC interface's address list as a side effect
                // of going online.
                ConfigurationAddress targetAddress = pcInterface.Addresses.Create(targetInterface);
                onlineProvider.GoOnline(targetAddress);
                return onlineProvider.State.ToString();
            }

            // Otherwise treat it as an explicit target interface name and try to find it
            ConfigurationTargetInterface? targetIfCfg = pcInterface.TargetInterfaces.Find(targetInterface);
            if (targetIfCfg == null)
            {
                string message = $"Target interface '{targetInterface}' not found in PC interface '{pcInterfaceName}'.";
                _log.Error(message);
                throw new OpennessAccessException(message);
            }

            // Apply the found target interface configuration and go online
            config.ApplyConfiguration(targetIfCfg);
            return onlineProvider.GoOnline().ToString();
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            throw new OpennessAccessException(ex.Message?.Trim());
        }
    }

    /// <summary>
    /// API 2.1.3.6 <br/>
    /// Downloads whole plc device to online
    /// </summary>
    /// <param name="pcInterfaceType">Optional: PC interface category; e.g. "ACCESSPT"</param>
    /// <param name="pcInterfaceName">Optional: PC interface name; e.g. "S7USB"</param>
    /// <param name="targetInterface">Optional: Target PLC IP address (e.g., "192.168.1.20")</param>
    /// <returns>Returns Download status e.g. "Succeeded", "SucceededWithErrors", "Failed", "Unknown"</returns>
    public string? Download(string pcInterfaceType,
                 string pcInterfaceName,
                 string targetInterface)
    {
        try
        {
            DownloadProvider? downloadProvider = this._plcHardware.GetService<DownloadProvider>();

            ConfigurationMode? mode = downloadProvider.Configuration.Modes.Find(pcInterfaceType);
            if (mode == null)
            {
                string message = $"Configuration mode '{pcInterfaceType}' not found.";
                _log.Error(message);
                return default;
            }

            ConfigurationPcInterface? pcInterface = mode.PcInterfaces.Find(pcInterfaceName, 1);
            if (pcInterface == null)
            {
                string message = $"PC interface '{pcInterfaceName}' not found in mode '{pcInterfaceType}'.";
                _log.Error(message);
                return default;
            }

            ConfigurationTargetInterface? targetIfCfg = pcInterface.TargetInterfaces.Find(targetInterface);
            if (targetIfCfg == null)
            {
                string message = $"Target interface '{targetInterface}' not found in PC interface '{pcInterfaceName}'.";
                _log.Error(message);
                return default;
            }

            // The pre and post callbacks leave every download configuration at its default.
            // Hardware and software are both selected, so this is a full download.
            return downloadProvider.Download(targetIfCfg, pre => { }, post => { }, DownloadOptions.Hardware | DownloadOptions.Software).ToString();
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            this._log.Error(ex.Message?.Trim() ?? "");
            throw new OpennessAccessException(ex.Message?.Trim());
        }
    }

    /// <summary>
    /// API 2.1.3.6 <br/>
    /// Downloads whole plc device to online
    /// </summary>
    /// <param name="downloadDirectoryPath">Directory path for storing the downloadable files on the storage medium.</param>
    /// <param name="isPlcsimAdvanced">Flag indicates if PLCSIM Advanced is used for downloading</param>
    /// <returns>Returns Download status e.g. "Succeeded", "SucceededWithErrors", "Failed", "Unknown"</returns>
    public string? DownloadToMemoryCard(string downloadDirectoryPath, bool isPlcsimAdvanced)
    {
        try
        {
            // Must be assigned before Download, because the configuration callback reads it while
            // the download runs.
            _isPlcSimAdvanced = isPlcsimAdvanced;
            // The directory does not need to exist as a DirectoryInfo object beforehand. Choices
            // asked for during the download are answered by DownloadConfigurationDelegate.
            return this._plcHardware.GetService<DownloadProvider>().Download(new DirectoryInfo(downloadDirectoryPath), this.DownloadConfigurationDelegate).ToString();
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            this._log.Error(ex.Message?.Trim() ?? "");
            throw new OpennessAccessException(ex.Message?.Trim());
        }
    }

    /// <summary>
    /// API 2.1.3.7 <br/>
    /// Compares the plc device to the online plc device
    /// </summary>
    /// <returns>Returns the comparing result; true for nonidentical plc devices and false for identical</returns>
    /// <remarks>
    /// Using this method to compare a sofware version offline with online may cause an excetion.
    /// </remarks>
    public bool CompareToOnline()
    {
        try
        {
            // A CPU without an OnlineProvider compares nothing.
            OnlineProvider? onlineService = this._plcHardware.GetService<OnlineProvider>();
            if (onlineService != null && onlineService.State == OnlineState.Online)
            {
                PlcSoftware? plcSoftware = this.CheckPlcSoftware(this._plcHardware);
                if (plcSoftware != null)
                {
                    CompareResult? compareResult = plcSoftware.CompareToOnline();
                    // The helper collects state while walking the compare result.
                    // IsContentDifferent must be asked on the same instance after
                    // GetCompareMessages.
                    var compareHelper = new CompareHelper();
                    List<string> messages = compareHelper.GetCompareMessages(compareResult);
                    foreach (string message in messages)
                    {
                        this._log.Info(message ?? "");
                    }

                    return compareHelper.IsContentDifferent();
                }
            }
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            throw new OpennessAccessException(ex.Message?.Trim());
        }

        return false;
    }

    /// <summary>
    /// Helper method to check wether the plcHardware DeviceItem has a PLCSoftware container service. <br/>
    /// <see href="https://support.industry.siemens.com/cs/de-en/view/109757704">OpennessHelp for PlcSoftware Interface</see>
    /// </summary>
    /// <param name="plcItem"></param>
    /// <returns></returns>
    private PlcSoftware? CheckPlcSoftware(DeviceItem plcItem)
    {
        SoftwareContainer? softwareContainer = plcItem.GetService<SoftwareContainer>();
        if (softwareContainer != null
            && softwareContainer.Software != null
            && softwareContainer.Software is PlcSoftware)
        {
            return softwareContainer.Software as PlcSoftware;
        }

        return null;
    }

    /// <summary>
    /// API 2.1.3.8 <br/>
    /// Gets the available tag tables from a plc device
    /// </summary>
    /// <param name="folderPath">Folder path as "Folder1\Subfolder1" to get the ProgramBlocks. </param>
    /// <returns></returns>
    /// <remarks>
    /// Repeated use in loop causes EngineeringServiceUnavailableException.
    /// </remarks>
    public IReadOnlyList<IPlcTagTable> GetPlcTagTables([Optional] string folderPath)
    {
        PlcSoftware? plcSoftware = this.CheckPlcSoftware(this._plcHardware);
        List<PlcTagTable>? plcTagTables = new List<PlcTagTable>();
        if (plcSoftware != null)
        {
            // The ParentCompositions not only acts as a container but also as a stack holder for depth-first search algorithm.
            List<PlcTagTableComposition>? parentCompositions = new List<PlcTagTableComposition>(16);
            var parentGroups = new Stack<PlcTagTableUserGroup>(16);
            System.Collections.ObjectModel.ReadOnlyCollection<string> searchFolder = BasicHelper.GetFolderStructure(folderPath);
            // Searching recursively in depth, starting by finding the parentFolder.
            // 1. Set all tagTables to the parent-parent folder
            // 2. Walk down and looking for the right folders.
            if (searchFolder.Count <= 0)
            {
                // The root's own tables are added only in the no-path case. A folder path starts
                // at that folder's group, so root tables are excluded.
                parentCompositions.Add(plcSoftware.TagTableGroup.TagTables);
                foreach (var group in plcSoftware.TagTableGroup.Groups)
                {
                    parentGroups.Push(group);
                }
            }
            else
            {
                int targetIndex = 0;
                // The folder path is resolved one level at a time. For example, "A\B" finds A
                // among the root groups and then B inside A. The walk stops with null at the first
                // missing level.
                PlcTagTableUserGroup? parentFolder = plcSoftware.TagTableGroup.Groups.Find(searchFolder[targetIndex++]);
                while (parentFolder != null && targetIndex < searchFolder.Count)
                {
                    parentFolder = parentFolder.Groups.Find(searchFolder[targetIndex++]);
                }

                if (parentFolder != null)
                {
                    parentGroups.Push(parentFolder);
                }
            }

            // When stack's count is 0 then all folders and their sub-folders are finished.
            while (parentGroups.Count > 0)
            {
                PlcTagTableUserGroup? group = parentGroups.Pop();
                parentCompositions.Add(group.TagTables);
                foreach (PlcTagTableUserGroup? childGroup in group.Groups)
                {
                    parentGroups.Push(childGroup);
                }
            }

            // Write all found activated PlcTagTables to plcTagTable list.
            foreach (PlcTagTableComposition composition in parentCompositions)
            {
                foreach (Siemens.Engineering.SW.Tags.PlcTagTable? plcTagTable in composition)
                {
                    plcTagTables.Add(new PlcTagTable(plcTagTable));
                }
            }
        }

        return plcTagTables;
    }

    /// <summary>
    /// API 2.1.3.9 <br/>
    /// Gets the available program blocks from a plc device
    /// </summary>
    /// <param name="folderPath">Folder path as "Folder1\Subfolder1" to get the ProgramBlocks.</param>
    /// <returns></returns>
    /// <remarks>
    /// Repeated use in loop causes EngineeringServiceUnavailableException.
    /// </remarks>
    public IReadOnlyList<IProgramBlock> GetProgramBlocks([Optional] string folderPath)
    {
        PlcSoftware? plcSoftware = this.CheckPlcSoftware(this._plcHardware);
        List<ProgramBlock>? programBlocks = new List<ProgramBlock>();
        if (plcSoftware != null)
        {
            // The ParentCompositions not only acts as a container but also as a stack holder for depth-first search algorithm.
            List<PlcBlockComposition> parentCompositions = new List<PlcBlockComposition>(16);
            var parentGroups = new Stack<PlcBlockUserGroup>(16);
            System.Collections.ObjectModel.ReadOnlyCollection<string>? searchFolder = BasicHelper.GetFolderStructure(folderPath);
            // Searching recursively in depth, starting by finding the parentFolder.
            // 1. Set all program blocks to the parent-parent folder
            // 2. Walk down and looking for the right folders.
            if (searchFolder.Count <= 0)
            {
                parentCompositions.Add(plcSoftware.BlockGroup.Blocks);
                foreach (PlcBlockUserGroup? group in plcSoftware.BlockGroup.Groups)
                {
                    parentGroups.Push(group);
                }
            }
            else
            {
                int targetIndex = 0;
                PlcBlockUserGroup? parentFolder = plcSoftware.BlockGroup.Groups.Find(searchFolder[targetIndex++]);
                while (parentFolder != null && targetIndex < searchFolder.Count)
                {
                    parentFolder = parentFolder.Groups.Find(searchFolder[targetIndex++]);
                }

                if (parentFolder != null)
                {
                    parentGroups.Push(parentFolder);
                }
            }

            // When stack's count is 0 then all folders and their sub-folders are finished.
            while (parentGroups.Count > 0)
            {
                PlcBlockUserGroup? group = parentGroups.Pop();
                parentCompositions.Add(group.Blocks);
                foreach (PlcBlockUserGroup? childGroup in group.Groups)
                {
                    parentGroups.Push(childGroup);
                }
            }

            foreach (PlcBlockComposition? composition in parentCompositions)
            {
                foreach (PlcBlock? programBlock in composition)
                {
                    programBlocks.Add(new ProgramBlock(programBlock));
                }
            }
        }

        return programBlocks;
    }


    /// <summary>
    /// API 2.1.3.10 <br/>
    /// Gets the available systemBlocks from a plc device
    /// </summary>
    /// <returns>list with system blocks</returns>
    /// <remarks>
    /// Repeated use in loop causes EngineeringServiceUnavailableException.
    /// </remarks>
    public IReadOnlyList<ISystemBlock> GetSystemBlocks()
    {
        PlcSoftware? plcSoftware = this.CheckPlcSoftware(this._plcHardware);
        List<SystemBlock>? systemBlocks = new List<SystemBlock>();
        if (plcSoftware != null)
        {
            // The parentCompositions not only acts as a container but also as a stack holder for depth-first search algorithm.
            List<PlcBlockComposition> parentCompositions = new List<PlcBlockComposition>(16);
            var parentGroups = new Stack<PlcSystemBlockGroup>(16);
            if (plcSoftware.BlockGroup.SystemBlockGroups != null && plcSoftware.BlockGroup.SystemBlockGroups.Count > 0)
            {
                // Searching recursively in depth, starting by finding the parentFolder.
                // 1. Set all program blocks to the parent-parent folder
                // 2. Walk down and looking for the right folders.
                System.Collections.ObjectModel.ReadOnlyCollection<string> searchFolder = BasicHelper.GetFolderStructure();
                if (searchFolder.Count <= 0)
                {
                    // Blocks held directly in the first system group are not added, only those in
                    // its subgroups and below.
                    foreach (PlcSystemBlockGroup? group in plcSoftware.BlockGroup.SystemBlockGroups[0].Groups)
                    {
                        parentGroups.Push(group);
                    }
                }
                else
                {
                    int targetIndex = 0;
                    PlcSystemBlockGroup? parentFolder = plcSoftware.BlockGroup.SystemBlockGroups[0].Groups.Find(searchFolder[targetIndex++]);
                    while (parentFolder != null && targetIndex < searchFolder.Count)
                    {
                        parentFolder = parentFolder.Groups.Find(searchFolder[targetIndex++]);
                    }

                    // Unlike the other getters, this pushes without a null check. A folder that
                    // did not resolve would be popped as null and dereferenced.
                    parentGroups.Push(parentFolder);
                }

                // When stack's count is 0 then all folders and their sub-folders are finished.
                while (parentGroups.Count > 0)
                {
                    PlcSystemBlockGroup? group = parentGroups.Pop();
                    parentCompositions.Add(group.Blocks);
                    foreach (PlcSystemBlockGroup? childGroup in group.Groups)
                    {
                        parentGroups.Push(childGroup);
                    }
                }

                foreach (PlcBlockComposition? composition in parentCompositions)
                {
                    foreach (PlcBlock? systemBlock in composition)
                    {
                        systemBlocks.Add(new SystemBlock(systemBlock));
                    }
                }
            }
        }

        return systemBlocks;
    }

    /// <summary>
    /// API 2.1.3.11 <br/>
    /// Gets the available user data types from a plc device
    /// </summary>
    /// <param name="folderPath">Folder path as "Folder1\Subfolder1" to get the ProgramBlocks.</param>
    /// <returns>list with user data types</returns>
    /// <remarks>
    /// Repeated use in loop causes EngineeringServiceUnavailableException.
    /// </remarks>
    public IReadOnlyList<IUserDataType> GetUserDataTypes([Optional] string folderPath)
    {
        PlcSoftware? plcSoftware = this.CheckPlcSoftware(this._plcHardware);
        List<UserDataType>? userDataTypes = new List<UserDataType>();
        if (plcSoftware != null)
        {
            // The ParentCompositions not only acts as a container but also as a stack holder for depth-first search algorithm.
            List<PlcTypeComposition>? parentCompositions = new List<PlcTypeComposition>(16);
            var parentGroups = new Stack<PlcTypeUserGroup>(16);
            System.Collections.ObjectModel.ReadOnlyCollection<string>? searchFolder = BasicHelper.GetFolderStructure(folderPath);
            // Searching recursively in depth, starting by finding the parentFolder.
            // 1. Set all tagTables to the parent-parent folder
            // 2. Walk down and looking for the right folders.
            if (searchFolder.Count <= 0)
            {
                parentCompositions.Add(plcSoftware.TypeGroup.Types);
                foreach (PlcTypeUserGroup? group in plcSoftware.TypeGroup.Groups)
                {
                    parentGroups.Push(group);
                }
            }
            else
            {
                int targetIndex = 0;
                PlcTypeUserGroup? parentFolder = plcSoftware.TypeGroup.Groups.Find(searchFolder[targetIndex++]);
                while (parentFolder != null && targetIndex < searchFolder.Count)
                {
                    parentFolder = parentFolder.Groups.Find(searchFolder[targetIndex++]);
                }

                if (parentFolder != null)
                {
                    parentGroups.Push(parentFolder);
                }
            }

            // When stack's count is 0 then all folders and their sub-folders are finished.
            while (parentGroups.Count > 0)
            {
                PlcTypeUserGroup? group = parentGroups.Pop();
                parentCompositions.Add(group.Types);
                foreach (PlcTypeUserGroup? childGroup in group.Groups)
                {
                    parentGroups.Push(childGroup);
                }
            }

            // System types are appended after all user types. The first system type group
            // contributes only its direct types, not subgroups.
            if (plcSoftware.TypeGroup.SystemTypeGroups != null
                && plcSoftware.TypeGroup.SystemTypeGroups.Count > 0
                && searchFolder.Count <= 0)
            {
                parentCompositions.Add(plcSoftware.TypeGroup.SystemTypeGroups[0].Types);
            }

            // Write all found activated plcTypes to userDataTypes list.
            foreach (PlcTypeComposition composition in parentCompositions)
            {
                foreach (PlcType? plcType in composition)
                {
                    userDataTypes.Add(new UserDataType(plcType));
                }
            }
        }

        return userDataTypes;
    }

    /// <summary>
    /// API 2.1.3.12 <br/>
    /// Gets the available watch tables from a plc device
    /// </summary>
    /// <param name="folderPath">Folder path as "Folder1\Subfolder1" to get the ProgramBlocks.</param>
    /// <returns></returns>
    /// <remarks>
    /// Repeated use in loop causes EngineeringServiceUnavailableException.
    /// </remarks>
    public IReadOnlyList<IWatchTable> GetPlcWatchTables([Optional] string folderPath)
    {
        PlcSoftware? plcSoftware = this.CheckPlcSoftware(this._plcHardware);
        List<WatchTable>? watchTables = new List<WatchTable>();
        if (plcSoftware != null)
        {
            // The ParentCompositions not only acts as a container but also as a stack holder for depth-first search algorithm.
            List<PlcWatchTableComposition> parentCompositions = new List<PlcWatchTableComposition>(16);
            var parentGroups = new Stack<PlcWatchAndForceTableGroup>(16);
            System.Collections.ObjectModel.ReadOnlyCollection<string>? searchFolder = BasicHelper.GetFolderStructure(folderPath);
            // Searching recursively in depth, starting by finding the parentFolder.
            // 1. Set all tagTables to the parent-parent folder
            // 2. Walk down and looking for the right folders.
            if (searchFolder.Count <= 0)
            {
                parentCompositions.Add(plcSoftware.WatchAndForceTableGroup.WatchTables);
                foreach (PlcWatchAndForceTableUserGroup? group in plcSoftware.WatchAndForceTableGroup.Groups)
                {
                    parentGroups.Push(group);
                }
            }
            else
            {
                int targetIndex = 0;
                PlcWatchAndForceTableUserGroup? parentFolder = plcSoftware.WatchAndForceTableGroup.Groups.Find(searchFolder[targetIndex++]);
                while (parentFolder != null && targetIndex < searchFolder.Count)
                {
                    parentFolder = parentFolder.Groups.Find(searchFolder[targetIndex++]);
                }

                if (parentFolder != null)
                {
                    parentGroups.Push(parentFolder);
                }
            }

            // When stack's count is 0 then all folders and their sub-folders are finished.
            while (parentGroups.Count > 0)
            {
                PlcWatchAndForceTableGroup group = parentGroups.Pop();
                parentCompositions.Add(group.WatchTables);
                foreach (PlcWatchAndForceTableUserGroup childGroup in group.Groups)
                {
                    parentGroups.Push(childGroup);
                }
            }

            foreach (PlcWatchTableComposition composition in parentCompositions)
            {
                foreach (PlcWatchTable? watchTable in composition)
                {
                    watchTables.Add(new WatchTable(watchTable));
                }
            }
        }

        return watchTables;
    }

    /// <summary>
    /// API 2.1.3.13 <br/>
    /// Gets the available force tables from a plc device
    /// </summary>
    /// <returns>list with force tables</returns>
    /// <remarks>
    /// Repeated use in loop causes EngineeringServiceUnavailableException.
    /// </remarks>
    public IReadOnlyList<IForceTable> GetPlcForceTables()
    {
        PlcSoftware? plcSoftware = this.CheckPlcSoftware(this._plcHardware);
        List<ForceTable>? forceTables = new List<ForceTable>();
        if (plcSoftware != null)
        {
            // The ParentCompositions not only acts as a container but also as a stack holder for depth-first search algorithm.
            List<PlcForceTableComposition> parentCompositions = new List<PlcForceTableComposition>(16);
            var parentGroups = new Stack<PlcWatchAndForceTableGroup>(16);
            // Called without a path, so only the no-path branch runs. The else branch below has no
            // null check before Push.
            System.Collections.ObjectModel.ReadOnlyCollection<string>? searchFolder = BasicHelper.GetFolderStructure();
            // Searching recursively in depth, starting by finding the parentFolder.
            // 1. Set all tagTables to the parent-parent folder
            // 2. Walk down and looking for the right folders.
            if (searchFolder.Count <= 0)
            {
                parentCompositions.Add(plcSoftware.WatchAndForceTableGroup.ForceTables);
                foreach (PlcWatchAndForceTableUserGroup? group in plcSoftware.WatchAndForceTableGroup.Groups)
                {
                    parentGroups.Push(group);
                }
            }
            else
            {
                int targetIndex = 0;
                PlcWatchAndForceTableUserGroup? parentFolder = plcSoftware.WatchAndForceTableGroup.Groups.Find(searchFolder[targetIndex++]);
                while (parentFolder != null && targetIndex < searchFolder.Count)
                {
                    parentFolder = parentFolder.Groups.Find(searchFolder[targetIndex++]);
                }

                parentGroups.Push(parentFolder);
            }

            // When stack's count is 0 then all folders and their sub-folders are finished.
            while (parentGroups.Count > 0)
            {
                PlcWatchAndForceTableGroup group = parentGroups.Pop();
                parentCompositions.Add(group.ForceTables);
                foreach (PlcWatchAndForceTableUserGroup childGroup in group.Groups)
                {
                    parentGroups.Push(childGroup);
                }
            }

            foreach (PlcForceTableComposition composition in parentCompositions)
            {
                forceTables.AddRange(composition.Select(forceTable => new ForceTable(forceTable)));
            }
        }

        return forceTables;
    }

    /// <summary>
    /// API 2.1.3.14 <br/>
    /// Gets the available external sources from a plc device
    /// </summary>
    /// <param name="folderPath">Folder path as "Folder1\Subfolder1" to retrieve the external source.</param>
    /// <returns>list with external sources</returns>
    /// <remarks>
    /// Repeated use in loop causes EngineeringServiceUnavailableException.
    /// </remarks>
    public IReadOnlyList<IExternalSource> GetExternalSources([Optional] string folderPath)
    {
        PlcSoftware? plcSoftware = CheckPlcSoftware(_plcHardware);
        List<ExternalSource>? extSourcesCollection = new List<ExternalSource>();
        if (plcSoftware != null)
        {
            // The ParentCompositions not only acts as a container but also as a stack holder for depth-first search algorithm.
            List<PlcExternalSourceComposition> parentCompositions = new List<PlcExternalSourceComposition>(16);
            var parentGroups = new Stack<PlcExternalSourceGroup>(16);
            System.Collections.ObjectModel.ReadOnlyCollection<string> searchFolder = BasicHelper.GetFolderStructure(folderPath);
            // Searching recursively in depth, starting by finding the parentFolder.
            // 1. Set all external source blocks to the parent-parent folder
            // 2. Walk down and looking for the right folders.
            if (searchFolder.Count <= 0)
            {
                parentCompositions.Add(plcSoftware.ExternalSourceGroup.ExternalSources);
                foreach (PlcExternalSourceUserGroup? group in plcSoftware.ExternalSourceGroup.Groups)
                {
                    parentGroups.Push(group);
                }
            }
            else
            {
                int targetIndex = 0;
                PlcExternalSourceUserGroup? parentFolder = plcSoftware.ExternalSourceGroup.Groups.Find(searchFolder[targetIndex++]);
                while (parentFolder != null && targetIndex < searchFolder.Count)
                {
                    parentFolder = parentFolder.Groups.Find(searchFolder[targetIndex++]);
                }

                if (parentFolder != null)
                {
                    parentGroups.Push(parentFolder);
                }
            }

            // When stack's count is 0 then all folders and their sub-folders are finished.
            while (parentGroups.Count > 0)
            {
                PlcExternalSourceGroup group = parentGroups.Pop();
                parentCompositions.Add(group.ExternalSources);
                foreach (PlcExternalSourceUserGroup childGroup in group.Groups)
                {
                    parentGroups.Push(childGroup);
                }
            }

            foreach (PlcExternalSourceComposition composition in parentCompositions)
            {
                foreach (PlcExternalSource? plcSource in composition)
                {
                    extSourcesCollection.Add(new ExternalSource(plcSource));
                }
            }
        }

        return extSourcesCollection;
    }

    /// <summary>
    /// API 2.1.3.15 <br/>
    /// Gets the available technology objects from a plc device
    /// </summary>
    /// <param name="folderPath">Folder path as "Folder1\Subfolder1" to get TechnologyObjects.</param>
    /// <returns>list with technology objects</returns>
    /// <remarks>
    /// Repeated use in loop causes EngineeringServiceUnavailableException.
    /// </remarks>
    public IReadOnlyList<ITechnologyObject> GetTechnologyObjects([Optional] string folderPath)
    {
        PlcSoftware? plcSoftware = CheckPlcSoftware(_plcHardware);
        List<TechnologyObject>? technologyObjects = new List<TechnologyObject>();
        if (plcSoftware != null)
        {
            // The ParentCompositions not only acts as a container but also as a stack holder for depth-first search algorithm.
            List<TechnologicalInstanceDBComposition> parentCompositions = new List<TechnologicalInstanceDBComposition>(16);
            var parentGroups = new Stack<TechnologicalInstanceDBGroup>(16);
            System.Collections.ObjectModel.ReadOnlyCollection<string> searchFolder = BasicHelper.GetFolderStructure(folderPath);
            // Searching recursively in depth, starting by finding the parentFolder.
            // 1. Set all technology objects to the parent-parent folder
            // 2. Walk down and looking for the right folders.
            if (searchFolder.Count <= 0)
            {
                parentCompositions.Add(plcSoftware.TechnologicalObjectGroup.TechnologicalObjects);
                foreach (TechnologicalInstanceDBUserGroup? group in plcSoftware.TechnologicalObjectGroup.Groups)
                {
                    parentGroups.Push(group);
                }
            }
            else
            {
                int targetIndex = 0;
                TechnologicalInstanceDBUserGroup? parentFolder = plcSoftware.TechnologicalObjectGroup.Groups.Find(searchFolder[targetIndex++]);
                while (parentFolder != null && targetIndex < searchFolder.Count)
                {
                    parentFolder = parentFolder.Groups.Find(searchFolder[targetIndex++]);
                }

                if (parentFolder != null)
                {
                    parentGroups.Push(parentFolder);
                }
            }

            // When stack's count is 0 then all folders and their sub-folders are finished.
            while (parentGroups.Count > 0)
            {
                TechnologicalInstanceDBGroup group = parentGroups.Pop();
                parentCompositions.Add(group.TechnologicalObjects);
                foreach (TechnologicalInstanceDBUserGroup childGroup in group.Groups)
                {
                    parentGroups.Push(childGroup);
                }
            }

            foreach (TechnologicalInstanceDBComposition composition in parentCompositions)
            {
                foreach (TechnologicalInstanceDB? technologicalObject in composition)
                {
                    technologyObjects.Add(new TechnologyObject(technologicalObject));
                }
            }
        }

        return technologyObjects;
    }

    /// <summary>
    /// API 2.1.3.16 <br/>
    /// Gets the available software units from a plc device
    /// </summary>
    /// <returns>list with software units</returns>
    public IReadOnlyList<ISoftwareUnit> GetSoftwareUnits()
    {
        PlcSoftware? plcSoftware = this.CheckPlcSoftware(this._plcHardware);
        List<SoftwareUnit>? softwareUnitCollection = new List<SoftwareUnit>();
        if (plcSoftware != null)
        {
            PlcUnitProvider? unitProvider = plcSoftware.GetService<PlcUnitProvider>();
            if (unitProvider != null)
            {
                // The ParentCompositions not only acts as a container but also as a stack holder for depth-first search algorithm.
                List<PlcUnitComposition> unitsParentCompositions = new List<PlcUnitComposition>(16)
                {
                    unitProvider.UnitGroup.Units
                };
                List<PlcSafetyUnitComposition> safetyUnitsParentCompositions = new List<PlcSafetyUnitComposition>(16);
                // Safety units are added before standard units, so the result lists all safety
                // units first.
                safetyUnitsParentCompositions.Add(unitProvider.UnitGroup.SafetyUnits);

                foreach (PlcSafetyUnitComposition composition in safetyUnitsParentCompositions)
                {
                    foreach (PlcSafetyUnit safetyUnit in composition)
                    {
                        softwareUnitCollection.Add(new SoftwareUnit(safetyUnit));
                    }
                }

                foreach (PlcUnitComposition composition in unitsParentCompositions)
                {
                    foreach (PlcUnit? unit in composition)
                    {
                        softwareUnitCollection.Add(new SoftwareUnit(unit));
                    }
                }
            }
        }

        return softwareUnitCollection;
    }

    /// <summary>
    /// API 2.1.3.17 <br/>
    /// Gets the safety administration of a plc device
    /// </summary>
    /// <returns>Returns type ISafetyAdministration or null if safety is not support'd</returns>
    public ISafetyAdministration GetSafetyAdministration()
    {
        Siemens.Engineering.Safety.SafetyAdministration? safetyAdmin = this._plcHardware.GetService<Siemens.Engineering.Safety.SafetyAdministration>();
        if (safetyAdmin != null)
        {
            return new SafetyAdministration(safetyAdmin, this._plcHardware);
        }

        return null;
    }

    /// <summary>
    /// API 2.1.3.18 <br/>
    /// Updates the module description
    /// </summary>
    public bool UpdateModuleDescription()
    {
        this._log.Info("Start updating ModuleDescription: " + this._plcHardware.Name);
        try
        {
            // The safety offline program is logged into first, which lets a safety-enabled CPU be
            // changed. On CPUs without safety this may throw, and that is tolerated.
            BasicHelper.LoginToSafetyOfflineProgram(this._log, this._plcHardware);
        }
        catch (Exception ex)
        {
            this._log.Error("ERROR: Login to safety failed: " + ex.ToString());
        }

        ModuleDescriptionUpdater? moduleDescriptionUpdater = this._plcHardware.GetService<ModuleDescriptionUpdater>();
        if (moduleDescriptionUpdater != null && moduleDescriptionUpdater.CanUpdate)
        {
            try
            {
                bool result = moduleDescriptionUpdater.UpdateModuleDescription();
                this._log.Info("Upgrade ModuleDescription successful: " + this._plcHardware.Name);
                return result;
            }
            catch (Exception ex)
            {
                this._log.Error("ERROR: Upgrade Module Description failed: " + this._plcHardware.Name);
                this._log.Error(ex.ToString() ?? "");
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// API 2.1.3.19 <br/>
    /// Compiles the hardware
    /// </summary>
    /// <returns>Returns true if compiling failed and false if compiling is successful</returns>
    /// <remarks>
    /// Known error: It is possible that this method may be ineffective if you drag a PLC familiy module N0-N7 from catalog into the device view.
    /// </remarks>
    public bool CompileHardware()
    {
        this._log.Info("Compile the hardware. Result: ");
        CompilerResult? result = null;
        // When the service is missing, only a warning is logged. The result is then whatever a
        // fresh helper reports as failed.
        ICompilable? compilerService = this._plcHardware.GetService<ICompilable>();

        List<string> messages = new List<string>();

        CompilerHelper cplHelper = new CompilerHelper();
        try
        {
            if (compilerService != null)
            {
                result = compilerService.Compile();
            }
            else
            {
                this._log.Warn("Warning: Device " + this._plcHardware.Name + " has not compiler service available");
            }
        }
        catch (Exception ex)
        {
            this._log.Error("ERROR: Compile failed with the following message: " + ex.ToString());
            return true;
        }

        if (result != null)
        {
            if (result.Messages != null && result.Messages.Count > 0)
            {
                // The helper must see every severity it will judge, because IsCompileFailed reads
                // state gathered by these calls on the same instance.
                List<string> warnCompileMsgs = cplHelper.GetCompilerMessages(result, "Warning");
                List<string> errorCompileMsgs = cplHelper.GetCompilerMessages(result, "Error");
                List<string> s7hCompileMsgs = cplHelper.GetCompilerMessages(result, "Success");

                messages.AddRange(warnCompileMsgs);
                messages.AddRange(errorCompileMsgs);
                messages.AddRange(s7hCompileMsgs);

                // The same message may match more than one severity query. Distinct logs each text
                // once while keeping first-seen order, which puts warnings first.
                messages = messages.Distinct().ToList();
            }

            foreach (string message in messages)
            {
                this._log.Info(message ?? "");
            }
        }

        return cplHelper.IsCompileFailed();
    }

    /// <summary>
    /// API 2.1.3.20 <br/>
    /// Compiles the Software
    /// </summary>
    /// <returns>Returns true if compiling failed and false if compiling is successful</returns>
    public bool CompileSoftware()
    {
        PlcSoftware? plcWare = this.CheckPlcSoftware(this._plcHardware);
        if (plcWare != null)
        {
            this._log.Info("Compile the software of the " + this._plcHardware.Name + ". Result:");
            List<string> messages = new List<string>();

            CompilerHelper cplHelper = new CompilerHelper();
            CompilerResult? result = null;
            ICompilable? compileService = plcWare.GetService<ICompilable>();
            try
            {
                // The safety login sits inside the try block, so a login failure aborts the
                // compile and returns true. This differs from UpdateModuleDescription.
                BasicHelper.LoginToSafetyOfflineProgram(this._log, this._plcHardware);
                if (compileService != null)
                {
                    result = compileService.Compile();
                }
                else
                {
                    this._log.Warn("Warning: Device " + this._plcHardware.Name + " has not compiler service available");
                }
            }
            catch (Exception ex)
            {
                this._log.Error("ERROR: Compile PlcSoftware failed with the following message:" + ex.ToString());
                return true;
            }

            if (result != null)
            {
                if (result.Messages != null && result.Messages.Count > 0)
                {
                    List<string> warnCompileMsgs = cplHelper.GetCompilerMessages(result, "Warning");
                    List<string> errorCompileMsgs = cplHelper.GetCompilerMessages(result, "Error");
                    List<string> s7hCompileMsgs = cplHelper.GetCompilerMessages(result, "Success");

                    messages.AddRange(warnCompileMsgs);
                    messages.AddRange(errorCompileMsgs);
                    messages.AddRange(s7hCompileMsgs);

                    messages = messages.Distinct().ToList();
                }

                foreach (string message in messages)
                {
                    this._log.Info(message ?? "");
                }
            }

            return cplHelper.IsCompileFailed();
        }

        return false;
    }

    /// <summary>
    /// API 2.1.3.21 <br/>
    /// Performs a hardware upgrade on a plc device
    /// </summary>
    /// <param name="full">Differs between upgrade the firmware only or firmware and device upgrade</param>
    public void UpgradeHardware(bool full)
    {
        var upgrader = new HwUpgrader();
        try
        {
            BasicHelper.LoginToSafetyOfflineProgram(this._log, this._plcHardware);
        }
        catch (Exception ex)
        {
            this._log.Error("ERROR: Upgrading the hardware was not possible" + ex.ToString());
            throw new OpennessAccessException(ex.Message?.Trim());
        }

        if (full)
        {
            upgrader.UpgradeHardwareFirmwareAndDeviceVersion(this._plcHardware);
        }
        else
        {
            upgrader.UpgradeHardwareFirmwareOnly(this._plcHardware);
        }
    }

    /// <summary>
    /// Answers each download question with a fixed choice. The order of type checks does not
    /// matter, because each configuration object matches at most one branch.
    /// </summary>
    private void DownloadConfigurationDelegate(DownloadConfiguration downloadConfiguration)
    {
        if (downloadConfiguration is TargetForSoftware softwareDownload)
        {
            // PLCSIM Advanced asks for software to be loaded into the simulator. A physical card
            // target declines the software target.
            softwareDownload.CurrentSelection = _isPlcSimAdvanced ?
                TargetForSoftwareSelections.Plcsim :
                TargetForSoftwareSelections.No;
            return;
        }

        if (downloadConfiguration is OverwriteOnMemoryCard overwriteOnMemoryCard)
        {
            // Overwrites existing content on the card without confirmation.
            overwriteOnMemoryCard.CurrentSelection = OverwriteOnMemoryCardSelections.Yes;
            return;
        }

        if (downloadConfiguration is ConsistentBlocksDownload blocksDownload)
        {
            // Always downloads consistent blocks, because partial block sets could leave the
            // program inconsistent on the target.
            blocksDownload.CurrentSelection = ConsistentBlocksDownloadSelections.Consistent;
            return;
        }

        if (downloadConfiguration is AlarmTextLibrariesDownload alarmTextLibrariesDownload)
        {
            alarmTextLibrariesDownload.CurrentSelection = AlarmTextLibrariesDownloadSelections.No;
        }
    }

    /// <summary>
    /// API 2.1.3.22 <br/>
    /// Import blocks into the projecttree of the given device
    /// </summary>
    /// <param name="importRootDirectory">Path to the directory where the import is to do.</param>
    /// <param name="targetFolderPath">Path where the import files are to store in projecttree.</param>
    public void ImportBlocks(string importRootDirectory, string targetFolderPath)
    {
        // There is no null check. A CPU without PLC software throws a NullReferenceException on
        // the next property access, and the same applies to the other import methods.
        PlcSoftware? plcSoftware = CheckPlcSoftware(_plcHardware);
        var resolveDependent = new DependencyResolver(_plcHardware);
        PlcBlockGroup? targetGroup = plcSoftware.BlockGroup;

        if (!string.IsNullOrEmpty(targetFolderPath))
        {
            List<string> targetFolder = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
            PlcBlockUserGroup? blockGroup = ImportHelper.CreateOrGetBlockGroupStructure(plcSoftware.BlockGroup, targetFolder);
            if (blockGroup is not null)
            {
                targetGroup = blockGroup;
            }
        }

        // The dependency resolver orders the files so that referenced objects are imported before
        // the blocks that use them.
        resolveDependent.ParseAndImport(targetGroup, importRootDirectory);
    }

    /// <summary>
    /// API 2.1.3.23 <br/>
    /// Import tags into the projecttree of the given device
    /// </summary>
    /// <param name="importRootDirectory">Path to the directory where the import is to do.</param>
    /// <param name="targetFolderPath">Path where the import files are to store in projecttree.</param>
    public void ImportPlcTags(string importRootDirectory, string targetFolderPath)
    {
        PlcSoftware? plcSoftware = this.CheckPlcSoftware(this._plcHardware);
        PlcTagTableGroup? targetGroup = plcSoftware.TagTableGroup;
        if (!string.IsNullOrEmpty(targetFolderPath))
        {
            List<string> targetFolder = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
            PlcTagTableUserGroup? targetGrp = ImportHelper.CreateOrGetTagGroupStructure(plcSoftware.TagTableGroup, targetFolder);
            if (targetGrp != null)
            {
                targetGroup = targetGrp;
            }
        }

        ImportHelper.CreateTagGroupAndImportFiles(targetGroup, importRootDirectory, _log);
    }

    /// <summary>
    /// API 2.1.3.24 <br/>
    /// Import types into the projecttree of the given device
    /// </summary>
    /// <param name="importRootDirectory">Path to the directory where the import is to do.</param>
    /// <param name="targetFolderPath">Path where the import files are to store in projecttree.</param>
    public void ImportDataTypes(string importRootDirectory, string targetFolderPath)
    {
        PlcSoftware? plcSoftware = this.CheckPlcSoftware(this._plcHardware);
        PlcTypeGroup? targetGroup = plcSoftware.TypeGroup;

        if (!string.IsNullOrEmpty(targetFolderPath))
        {
            List<string> targetFolder = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
            PlcTypeUserGroup? targetGrp = ImportHelper.CreateOrGetTypeStructure(plcSoftware.TypeGroup, targetFolder);
            if (targetGrp != null)
            {
                targetGroup = targetGrp;
            }
        }

        // Types are imported together with the external source group, so the import can go through
        // external sources.
        ImportHelper.CreateTypeGroupsAndImportFiles(targetGroup, plcSoftware.ExternalSourceGroup, importRootDirectory, _log);
    }

    /// <summary>
    /// API 2.1.3.25 <br/>
    /// Import watchTables into the projecttree of the given device
    /// </summary>
    /// <param name="importRootDirectory">Path to the directory where the import is to do.</param>
    /// <param name="targetFolderPath">Path where the import files are to store in projecttree.</param>
    public void ImportWatchTables(string importRootDirectory, string targetFolderPath)
    {
        PlcSoftware? plcSoftware = this.CheckPlcSoftware(this._plcHardware);
        PlcWatchAndForceTableGroup? targetGroup = plcSoftware.WatchAndForceTableGroup;

        if (!string.IsNullOrEmpty(targetFolderPath))
        {
            List<string> targetFolder = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
            PlcWatchAndForceTableUserGroup? targetGrp = ImportHelper.CreateOrGetWatchTableGroupStructure(plcSoftware.WatchAndForceTableGroup, targetFolder);
            if (targetGrp != null)
            {
                targetGroup = targetGrp;
            }
        }

        ImportHelper.CreateWatchTableGroupsAndImportFiles(targetGroup, importRootDirectory, _log);
    }

    /// <summary>
    /// API 2.1.3.26 Creates a software unit
    /// </summary>
    public ISoftwareUnit CreateSoftwareUnit(string name)
    {
        try
        {
            // This chain has no null checks, so a CPU without software or a unit provider fails
            // with NullReferenceException. That exception is not converted by the filter below.
            PlcUnitComposition? softwareUnits = CheckPlcSoftware(_plcHardware).GetService<PlcUnitProvider>().UnitGroup.Units;
            string unitName = name;
            if (softwareUnits.Find(unitName) is null)
            {
                return new SoftwareUnit(softwareUnits.Create(unitName));
            }
            var ex = new OpennessAccessException($"Software Unit with the name {unitName} already exists");
            _log.Error("", ex);
            throw ex;
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            var openEx = new OpennessAccessException(ex.Message?.Trim());
            _log.Error("", openEx);
            throw openEx;
        }
    }

    /// <summary>
    /// API 2.1.3.27 <br/>
    /// Create safety print out. Only one printout can be handled to the PC file system
    /// </summary>
    /// <returns>
    /// Boolean - Default: true if destination path is not writeable false will be returned.<br/>
    /// FileInfo - Default: Path will be close to the Projectname/UserFiles/F-Printout_{device name}.pdf
    /// </returns>
    public bool SafetyPrint([Optional] string? fullOutputPath)
    {
        bool result = false;
        FileInfo fileinfo = null;
        try
        {
            SafetyPrintout safetyPrintout = this._plcHardware.GetService<SafetyPrintout>();
            if (safetyPrintout != null)
            {
                _log.Info($"Start safety printout...");

                if (!string.IsNullOrEmpty(fullOutputPath))
                {
                    fileinfo = new FileInfo(fullOutputPath);
                    result = safetyPrintout.Print(
                        SafetyPrintoutFilePrinter.Pdf,
                        fileinfo,
                        "DocuInfo_Simple_A4_Landscape",
                        SafetyPrintoutOption.IncludingF_DevicesAndVariables);
                }
                else
                {
                    Project project = BasicHelper.GetParentProject(this._plcHardware);
                    if (project != null)
                    {
                        // The default path lives under the project directory. For a CPU named
                        // "PLC_1" this gives UserFiles\F-Printout_PLC_1.pdf, and a name holding
                        // characters invalid in file names makes FileInfo throw.
                        fileinfo = new FileInfo(Path.Combine(project.Path.Directory.FullName, "UserFiles", $"F-Printout_{this._plcHardware.Name}.pdf"));
                        result = safetyPrintout.Print(
                            SafetyPrintoutFilePrinter.Pdf,
                            fileinfo,
                            "DocuInfo_Simple_A4_Landscape",
                            SafetyPrintoutOption.IncludingF_DevicesAndVariables);
                    }
                }

                if (result)
                {
                    _log.Info($"Successfully generated safety summary: {fileinfo}");
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            var openEx = new OpennessAccessException(ex.Message?.Trim());
            _log.Error("", openEx);
            throw openEx;
        }
    }

    /// <summary>
    /// API 2.1.3.28 <br/>
    /// Import technologyObjects into the projecttree of the given device
    /// </summary>
    /// <param name="importRootDirectory">Path to the directory where the import is to do.</param>
    /// <param name="targetFolderPath">Path where the import files are to store in projecttree.</param>
    public void ImportTechnologyObjects(string importRootDirectory, string targetFolderPath)
    {
        PlcSoftware? plcSoftware = this.CheckPlcSoftware(this._plcHardware);
        TechnologicalInstanceDBGroup? targetGroup = plcSoftware.TechnologicalObjectGroup;

        if (!string.IsNullOrEmpty(targetFolderPath))
        {
            List<string> targetFolder = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
            TechnologicalInstanceDBUserGroup? targetGrp = ImportHelper.CreateOrGetTechnologyObjectsGroupStructure(plcSoftware.TechnologicalObjectGroup, targetFolder);
            if (targetGrp != null)
            {
                targetGroup = targetGrp;
            }
        }

        ImportHelper.CreateTechnologyObjectsGroupAndImportFiles(targetGroup, importRootDirectory, _log);
    }

    /// <summary>
    /// This is a loose IPv4 check, used only to choose between address and name lookup.
    /// int.TryParse accepts leading zeros, signs and surrounding spaces, so " 010.+1.0.0" passes.
    /// </summary>
    private bool IsIpAddress(string input)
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
}
