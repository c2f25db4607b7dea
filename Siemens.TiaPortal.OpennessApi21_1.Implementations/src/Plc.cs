/*
 * Wraps one CPU DeviceItem and offers the operations callers need on it: online state and
 * connection, download to a target or a memory card, and offline/online compare. It also lists
 * program objects, imports into folder paths, compiles, upgrades hardware, updates module
 * descriptions, prints the safety summary and exchanges CFC charts. Most software members first
 * get the PlcSoftware through CheckPlcSoftware. Each listing splits a folder path with
 * BasicHelper.GetFolderStructure, resolves it level by level, then walks the groups depth first
 * with a stack. When the CPU lacks an online or download service, the online and download members
 * fall back to the Device's R/H providers. State is shared: Download reads the per-instance
 * DownloadConfig, and DownloadToMemoryCard stores a flag that the download callback reads.
 */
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
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;
using Siemens.Engineering.SW.WatchAndForceTables;
using Siemens.Engineering.Safety;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Each instance holds one CPU item together with its own DownloadConfig. Download settings
    /// made through one Plc object therefore do not carry over to another wrapper of the same CPU.
    /// </summary>
    public sealed class Plc : BaseScripting, IPlc
    {
        private log4net.ILog _log = LogManager.GetLogger(typeof(Plc));
        /// <summary>
        /// Carries the simulator choice from DownloadToMemoryCard into
        /// DownloadConfigurationDelegate. It keeps the last value passed and is false until that
        /// method first runs.
        /// </summary>
        private bool _isPlcSimAdvanced;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly DeviceItem _plcHardware;
        /// <summary>
        /// Created once per wrapper and never replaced, so the object handed out by
        /// GetDownloadConfiguration is always the one Download reads its options and delegates
        /// from.
        /// </summary>
        private readonly DownloadConfig _downloadConfig;

        /// <summary>
        /// Only CPU items are accepted; the null check runs first, so a null argument reports
        /// ArgumentNullException rather than a null reference on Classification.
        /// </summary>
        internal Plc(DeviceItem plcHardware) : base(plcHardware, LogManager.GetLogger(typeof(Plc)))
        {
            _plcHardware = plcHardware ?? throw new ArgumentNullException("plcHardware");
            _downloadConfig = new DownloadConfig();
            if (plcHardware.Classification != DeviceItemClassifications.CPU)
            {
                throw new ArgumentOutOfRangeException("plcHardware");
            }
        }

        /// <summary>
        /// Returning null gives this remoting object an unlimited lifetime, so the proxy is not
        /// collected while a client still holds it.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Deleting a PLC through this wrapper is not supported.
        /// </summary>
        protected override void InnerDelete()
        {
            throw new NotSupportedException();
        }

        public string GetName()
        {
            string result;
            try
            {
                _log.Info("Retrieving PLC name...");
                // Engineering failures while reading the name are rewrapped as
                // OpennessAccessException without a log entry. Download, CreateSoftwareUnit and
                // the import and export methods further down log before rethrowing.
                result = _plcHardware.Name;
                _log.Debug("Retrieved PLC name: " + result);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return result;
        }

        public void OpenDeviceEditor()
        {
            try
            {
                _log.Info("Opening PLC device editor...");
                IEngineeringObject parent = _plcHardware;
                // Climbs from the CPU item to its owning Device; this assumes a Device ancestor
                // exists, otherwise Parent becomes null and the loop throws.
                while (!(parent is Siemens.Engineering.HW.Device))
                {
                    parent = parent.Parent;
                }
                (parent as Siemens.Engineering.HW.Device).ShowInEditor();
                _log.Debug("PLC device editor opened successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public string GetOnlineState()
        {
            string result = null;
            try
            {
                _log.Info("Retrieving PLC online state...");
                // GetService returns null when the CPU item lacks the service, and that null is
                // what selects the R/H fallback below.
                OnlineProvider onlineProvider = _plcHardware.GetService<OnlineProvider>();

                // Redundant (R/H) systems expose their online service on the Device rather than
                // the CPU, so the state is read from the primary there; null is returned if
                // neither exists.
                if (onlineProvider == null)
                {
                    _log.Info("Online provider not available, trying to get R\\H Online Provider");
                    IEngineeringObject parent = _plcHardware;
                    while (!(parent is Siemens.Engineering.HW.Device))
                    {
                        parent = parent.Parent;
                    }
                    RHOnlineProvider rhOnlineProvider = (parent as Siemens.Engineering.HW.Device).GetService<RHOnlineProvider>();
                    if (rhOnlineProvider != null)
                    {
                        // Only the primary CPU's state is reported. The backup's state is not
                        // read.
                        result = rhOnlineProvider.PrimaryState.ToString();
                    }
                }
                else
                {
                    // The state is returned as the name of the enum member, for example "Online",
                    // not as a number.
                    result = onlineProvider.State.ToString();
                }
                _log.Debug("PLC online state: " + result);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return result;
        }

        public void GoOffline()
        {
            try
            {
                _log.Info("Switching PLC offline...");
                OnlineProvider onlineProvider = _plcHardware.GetService<OnlineProvider>();
                // When neither provider exists nothing happens and success is still logged.
                if (onlineProvider != null)
                {
                    // A standard CPU goes offline through its own provider, and the Device-level
                    // R/H provider is then never looked up.
                    onlineProvider.GoOffline();
                }
                else
                {
                    _log.Info("Online provider not available, trying to get RHOnlineProvider");
                    IEngineeringObject parent = _plcHardware;
                    while (!(parent is Siemens.Engineering.HW.Device))
                    {
                        parent = parent.Parent;
                    }
                    var rhOnlineProvider = (parent as Siemens.Engineering.HW.Device).GetService<RHOnlineProvider>();
                    if (rhOnlineProvider != null)
                    {
                        rhOnlineProvider.GoOffline();
                    }
                }
                _log.Debug("PLC switched offline successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public string GoOnline(string pcInterfaceType = null, string pcInterfaceName = null, string targetInterface = null)
        {
            string result;
            try
            {
                _log.Info("Switching PLC online...");
                OnlineProvider onlineProvider = _plcHardware.GetService<OnlineProvider>();
                // The CPU must have an OnlineProvider; on an R/H system it is null and going online
                // here is reported as an OpennessAccessException.
                if (onlineProvider == null)
                {
                    string errMsg = "Online provider not available";
                    _log.Error(errMsg);
                    throw new OpennessAccessException(errMsg);
                }
                // The connection configuration is read once and used by all three branches below.
                // Only the named-interface branch changes it, through ApplyConfiguration.
                ConnectionConfiguration connectionConfiguration = onlineProvider.Configuration;

                // Case 1: No parameters provided - use default connection
                if (string.IsNullOrEmpty(pcInterfaceType) && string.IsNullOrEmpty(pcInterfaceName) && string.IsNullOrEmpty(targetInterface))
                {
                    // The stored connection is used only when IsConfigured is true. An
                    // unconfigured project throws instead of picking an interface.
                    if (connectionConfiguration.IsConfigured == true)
                    {
                        result = onlineProvider.GoOnline().ToString();
                    }
                    else
                    {
                        string errMsg = "Connection is not configured. Please provide connection parameters.";
                        _log.Error(errMsg);
                        throw new OpennessAccessException(errMsg);
                    }
                }
                else
                {
                    // Find configuration mode
                    ConfigurationMode configMode = connectionConfiguration.Modes.Find(pcInterfaceType);
                    // This branch runs if any one of the three parameters is non-empty. The mode
                    // name must then be one the connection configuration knows, and an unknown or
                    // missing mode throws with its name in the message.
                    if (configMode == null)
                    {
                        string errMsg = "Configuration mode '" + pcInterfaceType + "' not found.";
                        _log.Error(errMsg);
                        throw new OpennessAccessException(errMsg);
                    }

                    // Find PC interface
                    ConfigurationPcInterface pcInterface = configMode.PcInterfaces.Find(pcInterfaceName, 1);
                    if (pcInterface == null)
                    {
                        string errMsg = "PC interface '" + pcInterfaceName + "' not found in mode '" + pcInterfaceType + "'.";
                        _log.Error(errMsg);
                        throw new OpennessAccessException(errMsg);
                    }

                    // Check if targetInterface is an IP address or interface name
                    if (BasicHelper.IsIpAddress(targetInterface))
                    {
                        // Settings 1: Direct IP address
                        var address = pcInterface.Addresses.Create(targetInterface);
                        // The value this overload returns is not used. The result is read from the
                        // provider's State after the call.
                        onlineProvider.GoOnline(address);
                        result = onlineProvider.State.ToString();
                    }
                    else
                    {
                        // Settings 2: Named target interface
                        ConfigurationTargetInterface configTargetInterface = pcInterface.TargetInterfaces.Find(targetInterface);
                        if (configTargetInterface == null)
                        {
                            string errMsg = "Target interface '" + targetInterface + "' not found in PC interface '" + pcInterfaceName + "'.";
                            _log.Error(errMsg);
                            throw new OpennessAccessException(errMsg);
                        }

                        // Apply configuration and go online
                        connectionConfiguration.ApplyConfiguration(configTargetInterface);
                        result = onlineProvider.GoOnline().ToString();
                    }
                }

                _log.Debug("PLC switched online successfully. State: " + result);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return result;
        }

        public IExecutionResult Download(string pcInterfaceType, string pcInterfaceName, string targetInterface)
        {
            IExecutionResult result = new ExecutionResult();
            try
            {
                _log.Info("Starting download to PLC...");
                DownloadResult downloadResult;
                ConnectionConfiguration connectionConfiguration = null;
                DownloadProvider downloadProvider = _plcHardware.GetService<DownloadProvider>();
                // At most one of the two providers is used: rhDownloadProvider stays null whenever
                // the CPU's own DownloadProvider exists.
                RHDownloadProvider rhDownloadProvider = null;
                // A standard CPU downloads through its own provider; an R/H system uses the
                // Device's provider and downloads to the primary only.
                if (downloadProvider != null)
                {
                    connectionConfiguration = downloadProvider.Configuration;
                }
                else
                {
                    _log.Info("Online provider not available, trying to get RHOnlineProvider");
                    IEngineeringObject parent = _plcHardware;
                    while (!(parent is Siemens.Engineering.HW.Device))
                    {
                        parent = parent.Parent;
                    }
                    rhDownloadProvider = (parent as Siemens.Engineering.HW.Device).GetService<RHDownloadProvider>();
                    // The null-conditional operator keeps a missing R/H provider from throwing
                    // here. The null configuration then leads to the exception below.
                    connectionConfiguration = rhDownloadProvider?.Configuration;
                }

                // Missing providers throw, while a missing mode, PC interface or target interface
                // below only logs and returns an empty result.
                if (connectionConfiguration == null)
                {
                    string errMsg = "Download provider not available";
                    _log.Error(errMsg);
                    throw new OpennessAccessException(errMsg);
                }

                // Find configuration mode
                ConfigurationMode configMode = connectionConfiguration.Modes.Find(pcInterfaceType);
                if (configMode == null)
                {
                    string errMsg = "Configuration mode '" + pcInterfaceType + "' not found.";
                    _log.Error(errMsg);
                    return result;
                }

                // Find PC interface
                ConfigurationPcInterface pcInterface = configMode.PcInterfaces.Find(pcInterfaceName, 1);
                if (pcInterface == null)
                {
                    string errMsg = "PC interface '" + pcInterfaceName + "' not found in mode '" + pcInterfaceType + "'.";
                    _log.Error(errMsg);
                    return result;
                }

                // Find target interface
                ConfigurationTargetInterface configTargetInterface = pcInterface.TargetInterfaces.Find(targetInterface);
                // Unlike GoOnline, Download has no IP address branch, so targetInterface must be
                // the name of a target interface configured on the PC interface.
                if (configTargetInterface == null)
                {
                    string errMsg = "Target interface '" + targetInterface + "' not found in PC interface '" + pcInterfaceName + "'.";
                    _log.Error(errMsg);
                    return result;
                }

                // The options and pre/post delegates come from the shared download configuration
                // that callers may change through GetDownloadConfiguration.
                DownloadOptions downloadOptions = _downloadConfig.GetEngineeringDownloadOptions();
                _log.Info($"Starting download to PLC... with {downloadOptions}");
                // With downloadProvider null at this point, the configuration came from the R/H
                // provider, so rhDownloadProvider is not null in the else branch.
                if (downloadProvider != null)
                {
                    downloadResult = downloadProvider.Download(
                         configTargetInterface,
                         _downloadConfig.PreDownloadConfigurationDelegate,
                         _downloadConfig.PostDownloadConfigurationDelegate,
                         downloadOptions);
                }
                else
                {
                    downloadResult = rhDownloadProvider.DownloadToPrimary(
                         configTargetInterface,
                         _downloadConfig.PreDownloadConfigurationDelegate,
                         _downloadConfig.PostDownloadConfigurationDelegate,
                         downloadOptions);
                }

                if (downloadResult != null)
                {
                    // The download result replaces the empty result, so the caller receives its
                    // messages and their states through ExecutionResult.
                    result = new ExecutionResult(downloadResult);
                    // Each message is logged at the level that matches its state so the log
                    // reflects the download outcome.
                    Dictionary<string, ExecutionResultMessageState> allMsgWithState = result.GetAllMessagesWithState();

                    foreach (KeyValuePair<string, ExecutionResultMessageState> kvp in allMsgWithState)
                    {
                        switch (kvp.Value)
                        {
                            case ExecutionResultMessageState.Error:
                                _log.Error(kvp.Key ?? "");
                                break;
                            case ExecutionResultMessageState.Warning:
                                _log.Warn(kvp.Key ?? "");
                                break;
                            default:
                                _log.Info(kvp.Key ?? "");
                                break;
                        }
                    }

                    _log.Info($"Loading completed with result: {downloadResult.State}, errors: {downloadResult.ErrorCount}, warnings: {downloadResult.WarningCount}");
                }
                else
                {
                    // A null download result logs a warning and returns the empty result, the same
                    // outcome as a failed lookup above.
                    _log.Warn("Download result is not available");
                    return result;
                }

                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only engineering failures are logged and rewrapped. Any other exception leaves
                // the method as it is.
                _log.Error(ex.Message?.Trim() ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public string DownloadToMemoryCard(string downloadDirectoryPath, bool isPlcsimAdvanced)
        {
            string result;
            try
            {
                _log.Info($"Starting download to memory card from '{downloadDirectoryPath}'...");
                // Stored in a field because the download delegate takes only the configuration
                // object and reads the simulator choice from here.
                _isPlcSimAdvanced = isPlcsimAdvanced;

                DirectoryInfo directory = new DirectoryInfo(downloadDirectoryPath);
                // The memory-card path uses only the CPU's own DownloadProvider. Unlike Download,
                // there is no R/H fallback, and the result is the download result converted to
                // text.
                DownloadProvider downloadProvider = _plcHardware.GetService<DownloadProvider>();
                // The directory is not checked here; a missing DownloadProvider gives a
                // NullReferenceException, which the filter below lets through unwrapped.
                result = downloadProvider.Download(directory, DownloadConfigurationDelegate).ToString();

                _log.Debug($"Download to memory card finished with result: {result}");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message?.Trim() ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return result;
        }

        public bool CompareToOnline()
        {
            try
            {
                _log.Info("Comparing PLC offline/online content...");
                OnlineProvider onlineProvider = _plcHardware.GetService<OnlineProvider>();

                // Comparison runs only when already online; offline, without an online provider, or
                // without PLC software, the method reports false, meaning "no difference".
                if (onlineProvider != null && onlineProvider.State == OnlineState.Online)
                {
                    // The comparison runs on the PLC software, so it compares the program, not the
                    // hardware configuration.
                    PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
                    if (plcSoftware != null)
                    {
                        CompareResult compareResult = plcSoftware.CompareToOnline();
                        CompareHelper compareHelper = new CompareHelper();
                        IEnumerable<string> messages = compareHelper.GetCompareMessages(compareResult);
                        foreach (string message in messages)
                        {
                            _log.Info(message ?? "");
                        }

                        // IsContentDifferent takes no argument, so it answers from what
                        // GetCompareMessages collected on this same helper. It must therefore
                        // follow that call, on the same instance.
                        bool content = compareHelper.IsContentDifferent();
                        _log.Debug($"PLC compare completed. Content different: {content}");
                        return content;
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug("PLC compare completed. Content different: false");
            return false;
        }

        internal static PlcSoftware CheckPlcSoftware(DeviceItem plcItem)
        {
            SoftwareContainer softwareContainer = plcItem.GetService<SoftwareContainer>();
            // Returns null for devices whose software is not PLC software, so callers must handle
            // a missing program.
            if ((softwareContainer != null) && (softwareContainer.Software != null) && (softwareContainer.Software is PlcSoftware))
            {
                return (softwareContainer.Software as PlcSoftware);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Omitting folderPath passes null under the Optional attribute, and that lists the whole
        /// tag table tree.
        /// </summary>
        public IReadOnlyList<IPlcTagTable> GetPlcTagTables([System.Runtime.InteropServices.Optional] string folderPath)
        {
            _log.Info("Retrieving PLC tag tables...");
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            List<PlcTagTable> plcTagTables = new List<PlcTagTable>();

            if (plcSoftware != null)
            {
                // 16 is only the starting capacity of the list and the stack. Both grow as groups
                // are found.
                var compositionList = new List<PlcTagTableComposition>(16);
                var groupsStack = new Stack<PlcTagTableUserGroup>(16);

                // The path is split into its folder names in order. A null path gives an empty
                // list, which selects the whole-tree branch.
                var groups = BasicHelper.GetFolderStructure(folderPath);
                if (groups.Count <= 0)
                {
                    // With no folder path, the root tables are collected first, then every user
                    // group below the root.
                    compositionList.Add(plcSoftware.TagTableGroup.TagTables);

                    foreach (var group in plcSoftware.TagTableGroup.Groups)
                    {
                        groupsStack.Push(group);
                    }
                }
                else
                {
                    // Example: for a path with the levels Plant and Motors, Plant is found among
                    // the root groups, then Motors among Plant's groups. groupIndex then equals
                    // the count, and the loop ends with folder on Motors.
                    var groupIndex = 0;
                    // Walks the slash-style folder path one level at a time and stops at the first
                    // missing level, leaving folder null.
                    var folder = plcSoftware.TagTableGroup.Groups.Find(groups[groupIndex++]);

                    // The condition stops as soon as a level is missing, so later names in the
                    // path are never looked up.
                    while (folder != null && groupIndex < groups.Count)
                    {
                        folder = folder.Groups.Find(groups[groupIndex++]);
                    }

                    // If any level of the path was not found, nothing is pushed and an empty list
                    // is returned.
                    if (folder != null)
                    {
                        // Only the target folder is pushed, so with a folder path the root's own
                        // tables are left out. The result holds that folder and everything below
                        // it.
                        groupsStack.Push(folder);
                    }
                }

                // Depth-first walk over all nested groups with an explicit stack, so deep folder
                // trees need no recursion; stack order means siblings come out last-pushed first.
                while (groupsStack.Count > 0)
                {
                    var group = groupsStack.Pop();
                    compositionList.Add(group.TagTables);

                    foreach (var groupGroup in group.Groups)
                    {
                        groupsStack.Push(groupGroup);
                    }
                }

                // Each engineering table is wrapped in this assembly's PlcTagTable, so the
                // returned list holds wrappers, not the engineering objects themselves.
                foreach (PlcTagTableComposition plcTagTableComposition in compositionList)
                {
                    foreach (Siemens.Engineering.SW.Tags.PlcTagTable plcTagTable in plcTagTableComposition)
                    {
                        plcTagTables.Add(new PlcTagTable(plcTagTable));
                    }
                }
            }
            _log.Debug($"Retrieved {plcTagTables.Count} PLC tag table(s)");
            // A new list is built on each call, so the set of tables is fixed when the call
            // returns. Tables added to the project later need another call.
            return plcTagTables;
        }

        /// <summary>
        /// Collects blocks the same way GetPlcTagTables collects tables: the whole tree when
        /// folderPath is omitted, otherwise only the named folder and its subfolders.
        /// </summary>
        public IReadOnlyList<IProgramBlock> GetProgramBlocks([System.Runtime.InteropServices.Optional] string folderPath)
        {
            _log.Info("Retrieving PLC program blocks...");
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            List<ProgramBlock> programBlocks = new List<ProgramBlock>();

            if (plcSoftware != null)
            {
                var compositionList = new List<PlcBlockComposition>(16);
                var groupsStack = new Stack<PlcBlockUserGroup>(16);

                var groups = BasicHelper.GetFolderStructure(folderPath);
                if (groups.Count <= 0)
                {
                    compositionList.Add(plcSoftware.BlockGroup.Blocks);

                    // Only user block groups are walked here. System blocks are listed separately
                    // by GetSystemBlocks.
                    foreach (var group in plcSoftware.BlockGroup.Groups)
                    {
                        groupsStack.Push(group);
                    }
                }
                else
                {
                    var groupIndex = 0;
                    var folder = plcSoftware.BlockGroup.Groups.Find(groups[groupIndex++]);

                    while (folder != null && groupIndex < groups.Count)
                    {
                        folder = folder.Groups.Find(groups[groupIndex++]);
                    }

                    if (folder != null)
                    {
                        // If a folder level is not found, folder stays null and nothing is pushed,
                        // so the method returns an empty list and does not throw.
                        groupsStack.Push(folder);
                    }
                }

                while (groupsStack.Count > 0)
                {
                    var group = groupsStack.Pop();
                    compositionList.Add(group.Blocks);

                    foreach (PlcBlockUserGroup groupGroup in group.Groups)
                    {
                        groupsStack.Push(groupGroup);
                    }
                }

                foreach (var blocksCompos in compositionList)
                {
                    foreach (PlcBlock plcTagTable in blocksCompos)
                    {
                        // Every block found, whatever its kind, is wrapped as ProgramBlock.
                        programBlocks.Add(new ProgramBlock(plcTagTable));
                    }
                }
            }

            _log.Debug($"Retrieved {programBlocks.Count} PLC program block(s)");
            return programBlocks;
        }

        public IReadOnlyList<ISystemBlock> GetSystemBlocks()
        {
            _log.Info("Retrieving PLC system blocks...");
            var plcSoftware = CheckPlcSoftware(_plcHardware);
            var systemBlocks = new List<SystemBlock>();

            if (plcSoftware != null)
            {
                var compositionList = new List<PlcBlockComposition>(16);
                var groupsStack = new Stack<PlcSystemBlockGroup>(16);

                // Only the first system block group is read; when there is none the result is
                // empty.
                if (plcSoftware.BlockGroup.SystemBlockGroups != null && plcSoftware.BlockGroup.SystemBlockGroups.Count > 0)
                {
                    // The path is always null here, so only the first branch runs and every user
                    // group under the first system block group is listed.
                    var groups = BasicHelper.GetFolderStructure(null);
                    if (groups.Count <= 0)
                    {
                        // Only the subgroups of the first system block group are pushed. The
                        // blocks gathered are those in its subgroups and their nested groups, and
                        // blocks placed directly in that first group are not added.
                        foreach (var group in plcSoftware.BlockGroup.SystemBlockGroups[0].Groups)
                        {
                            groupsStack.Push(group);
                        }
                    }
                    else
                    {
                        var groupIndex = 0;
                        var folder = plcSoftware.BlockGroup.SystemBlockGroups[0].Groups.Find(groups[groupIndex++]);

                        while (folder != null && groupIndex < groups.Count)
                        {
                            folder = folder.Groups.Find(groups[groupIndex++]);
                        }

                        groupsStack.Push(folder);
                    }
                }

                while (groupsStack.Count > 0)
                {
                    var group = groupsStack.Pop();
                    compositionList.Add(group.Blocks);

                    foreach (PlcSystemBlockGroup groupGroup in group.Groups)
                    {
                        groupsStack.Push(groupGroup);
                    }
                }

                foreach (var blocksCompos in compositionList)
                {
                    foreach (PlcBlock plcTagTable in blocksCompos)
                    {
                        // System blocks get their own SystemBlock wrapper instead of ProgramBlock.
                        systemBlocks.Add(new SystemBlock(plcTagTable));
                    }
                }
            }

            _log.Debug($"Retrieved {systemBlocks.Count} PLC system block(s)");
            return systemBlocks;
        }

        public IReadOnlyList<IUserDataType> GetUserDataTypes([System.Runtime.InteropServices.Optional] string folderPath)
        {
            _log.Info($"Retrieving PLC user data types (folderPath: '{folderPath}')...");
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            List<UserDataType> userDataTypes = new List<UserDataType>();

            if (plcSoftware != null)
            {
                var compositionList = new List<PlcTypeComposition>(16);
                var groupsStack = new Stack<PlcTypeUserGroup>(16);

                var groups = BasicHelper.GetFolderStructure(folderPath);
                if (groups.Count <= 0)
                {
                    // Root types come first in the result, then the types from the user groups in
                    // stack order. System types, when they are added, come last.
                    compositionList.Add(plcSoftware.TypeGroup.Types);

                    foreach (var group in plcSoftware.TypeGroup.Groups)
                    {
                        groupsStack.Push(group);
                    }
                }
                else
                {
                    var groupIndex = 0;
                    var folder = plcSoftware.TypeGroup.Groups.Find(groups[groupIndex++]);

                    while (folder != null && groupIndex < groups.Count)
                    {
                        folder = folder.Groups.Find(groups[groupIndex++]);
                    }

                    if (folder != null)
                    {
                        groupsStack.Push(folder);
                    }
                }

                while (groupsStack.Count > 0)
                {
                    var group = groupsStack.Pop();
                    compositionList.Add(group.Types);

                    foreach (var groupGroup in group.Groups)
                    {
                        groupsStack.Push(groupGroup);
                    }
                }

                // System types are only added for a whole-tree listing; a folder path returns user
                // types only.
                if (plcSoftware.TypeGroup.SystemTypeGroups != null && plcSoftware.TypeGroup.SystemTypeGroups.Count > 0)
                {
                    if (groups.Count <= 0)
                    {
                        // Only the Types composition of the first system type group is added. No
                        // other system type group is read.
                        compositionList.Add(plcSoftware.TypeGroup.SystemTypeGroups[0].Types);
                    }
                }

                foreach (PlcTypeComposition plcTagTableComposition in compositionList)
                {
                    foreach (PlcType plcTag in plcTagTableComposition)
                    {
                        // User types and system types alike are wrapped as UserDataType.
                        userDataTypes.Add(new UserDataType(plcTag));
                    }
                }
            }
            _log.Debug($"Retrieved {userDataTypes.Count} user data type(s)");
            return userDataTypes;
        }

        public IReadOnlyList<IWatchTable> GetPlcWatchTables([System.Runtime.InteropServices.Optional] string folderPath)
        {
            _log.Info($"Retrieving PLC watch tables (folderPath: '{folderPath}')...");
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            List<WatchTable> watchTables = new List<WatchTable>();

            if (plcSoftware != null)
            {
                var compositionList = new List<PlcWatchTableComposition>(16);
                var groupsStack = new Stack<PlcWatchAndForceTableGroup>(16);

                var groups = BasicHelper.GetFolderStructure(folderPath);
                if (groups.Count <= 0)
                {
                    // Watch tables and force tables share the WatchAndForceTableGroup folder tree.
                    // This method reads the WatchTables composition of each folder, and
                    // GetPlcForceTables reads the ForceTables of the same folders.
                    compositionList.Add(plcSoftware.WatchAndForceTableGroup.WatchTables);

                    foreach (var group in plcSoftware.WatchAndForceTableGroup.Groups)
                    {
                        groupsStack.Push(group);
                    }
                }
                else
                {
                    var groupIndex = 0;
                    var folder = plcSoftware.WatchAndForceTableGroup.Groups.Find(groups[groupIndex++]);

                    while (folder != null && groupIndex < groups.Count)
                    {
                        folder = folder.Groups.Find(groups[groupIndex++]);
                    }

                    if (folder != null)
                    {
                        groupsStack.Push(folder);
                    }
                }

                while (groupsStack.Count > 0)
                {
                    var group = groupsStack.Pop();
                    compositionList.Add(group.WatchTables);

                    foreach (var groupGroup in group.Groups)
                    {
                        groupsStack.Push(groupGroup);
                    }
                }

                foreach (var watchTablesCompos in compositionList)
                {
                    foreach (var plcWatchTable in watchTablesCompos)
                    {
                        watchTables.Add(new WatchTable(plcWatchTable));
                    }
                }
            }
            _log.Debug($"Retrieved {watchTables.Count} PLC watch table(s)");
            return watchTables;
        }

        public IReadOnlyList<IForceTable> GetPlcForceTables()
        {
            _log.Info("Retrieving PLC force tables...");
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            List<ForceTable> forceTables = new List<ForceTable>();

            if (plcSoftware != null)
            {
                var compositionList = new List<PlcForceTableComposition>(16);
                var groupsStack = new Stack<PlcWatchAndForceTableGroup>(16);

                // No folder path is accepted, so all force tables from the root and every user
                // group are returned.
                var groups = BasicHelper.GetFolderStructure(null);
                if (groups.Count <= 0)
                {
                    // The root force tables come first, then the force tables of each user group
                    // in stack order.
                    compositionList.Add(plcSoftware.WatchAndForceTableGroup.ForceTables);

                    foreach (var group in plcSoftware.WatchAndForceTableGroup.Groups)
                    {
                        groupsStack.Push(group);
                    }
                }
                else
                {
                    var groupIndex = 0;
                    var folder = plcSoftware.WatchAndForceTableGroup.Groups.Find(groups[groupIndex++]);

                    while (folder != null && groupIndex < groups.Count)
                    {
                        folder = folder.Groups.Find(groups[groupIndex++]);
                    }

                    groupsStack.Push(folder);
                }

                while (groupsStack.Count > 0)
                {
                    var group = groupsStack.Pop();
                    compositionList.Add(group.ForceTables);

                    foreach (var groupGroup in group.Groups)
                    {
                        groupsStack.Push(groupGroup);
                    }
                }

                foreach (var forceTablesCompos in compositionList)
                {
                    foreach (var plcForceTable in forceTablesCompos)
                    {
                        forceTables.Add(new ForceTable(plcForceTable));
                    }
                }
            }
            _log.Debug($"Retrieved {forceTables.Count} PLC force table(s)");
            return forceTables;
        }

        /// <summary>
        /// Lists external sources with the same folder walk as GetPlcTagTables. The temporary
        /// sources that ImportFileToTia creates are deleted after block generation succeeds, so
        /// they appear here only when generation failed.
        /// </summary>
        public IReadOnlyList<IExternalSource> GetExternalSources([System.Runtime.InteropServices.Optional] string folderPath)
        {
            _log.Info($"Retrieving PLC external sources (folderPath: '{folderPath}')...");
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            List<ExternalSource> externalSources = new List<ExternalSource>();

            if (plcSoftware != null)
            {
                var compositionList = new List<PlcExternalSourceComposition>(16);
                var groupsStack = new Stack<PlcExternalSourceGroup>(16);

                var groups = BasicHelper.GetFolderStructure(folderPath);
                if (groups.Count <= 0)
                {
                    compositionList.Add(plcSoftware.ExternalSourceGroup.ExternalSources);

                    foreach (var group in plcSoftware.ExternalSourceGroup.Groups)
                    {
                        groupsStack.Push(group);
                    }
                }
                else
                {
                    var groupIndex = 0;
                    var folder = plcSoftware.ExternalSourceGroup.Groups.Find(groups[groupIndex++]);

                    while (folder != null && groupIndex < groups.Count)
                    {
                        folder = folder.Groups.Find(groups[groupIndex++]);
                    }

                    if (folder != null)
                    {
                        groupsStack.Push(folder);
                    }
                }

                while (groupsStack.Count > 0)
                {
                    var group = groupsStack.Pop();
                    compositionList.Add(group.ExternalSources);

                    foreach (var groupGroup in group.Groups)
                    {
                        groupsStack.Push(groupGroup);
                    }
                }

                foreach (var blocksCompos in compositionList)
                {
                    foreach (var plcExternalSource in blocksCompos)
                    {
                        externalSources.Add(new ExternalSource(plcExternalSource));
                    }
                }
            }
            _log.Debug($"Retrieved {externalSources.Count} external source(s)");
            return externalSources;
        }

        public IReadOnlyList<ITechnologyObject> GetTechnologyObjects([System.Runtime.InteropServices.Optional] string folderPath)
        {
            _log.Info($"Retrieving PLC technology objects (folderPath: '{folderPath}')...");
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            List<TechnologyObject> technologyObjects = new List<TechnologyObject>();

            if (plcSoftware != null)
            {
                var compositionList = new List<TechnologicalInstanceDBComposition>(16);
                var groupsStack = new Stack<TechnologicalInstanceDBGroup>(16);

                var groups = BasicHelper.GetFolderStructure(folderPath);
                if (groups.Count <= 0)
                {
                    // Technology objects are read from TechnologicalObjectGroup with the same walk
                    // as the other groups, and each becomes a TechnologyObject wrapper.
                    compositionList.Add(plcSoftware.TechnologicalObjectGroup.TechnologicalObjects);

                    foreach (var group in plcSoftware.TechnologicalObjectGroup.Groups)
                    {
                        groupsStack.Push(group);
                    }
                }
                else
                {
                    var groupIndex = 0;
                    var folder = plcSoftware.TechnologicalObjectGroup.Groups.Find(groups[groupIndex++]);

                    while (folder != null && groupIndex < groups.Count)
                    {
                        folder = folder.Groups.Find(groups[groupIndex++]);
                    }

                    if (folder != null)
                    {
                        groupsStack.Push(folder);
                    }
                }

                while (groupsStack.Count > 0)
                {
                    var group = groupsStack.Pop();
                    compositionList.Add(group.TechnologicalObjects);

                    foreach (var groupGroup in group.Groups)
                    {
                        groupsStack.Push(groupGroup);
                    }
                }


                foreach (var blocksCompos in compositionList)
                {
                    foreach (var plcExternalSource in blocksCompos)
                    {
                        technologyObjects.Add(new TechnologyObject(plcExternalSource));
                    }
                }
            }
            _log.Debug($"Retrieved {technologyObjects.Count} technology object(s)");
            return technologyObjects;
        }

        public IReadOnlyList<ISoftwareUnit> GetSoftwareUnits()
        {
            _log.Info("Retrieving PLC software units...");
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            List<SoftwareUnit> softwareUnits = new List<SoftwareUnit>();

            if (plcSoftware != null)
            {
                PlcUnitProvider unitProvider = plcSoftware.GetService<PlcUnitProvider>();
                // Without a unit provider the list stays empty instead of failing.
                if (unitProvider != null)
                {
                    // Only the unit group's direct Units and SafetyUnits compositions are read,
                    // and no nested group walk is done.
                    var unitCompositions = new List<PlcUnitComposition>(16)
                    {
                        unitProvider.UnitGroup.Units
                    };

                    var safetyUnitCompositions = new List<PlcSafetyUnitComposition>(16);

                    safetyUnitCompositions.Add(unitProvider.UnitGroup.SafetyUnits);

                    // Safety units are added before standard units, so callers see them first in
                    // the list.
                    foreach (PlcSafetyUnitComposition comp in safetyUnitCompositions)
                    {
                        foreach (var unit in comp)
                        {
                            softwareUnits.Add(new SoftwareUnit(unit));
                        }
                    }

                    foreach (PlcUnitComposition comp in unitCompositions)
                    {
                        foreach (var unit in comp)
                        {
                            softwareUnits.Add(new SoftwareUnit(unit));
                        }
                    }

                }
            }

            _log.Debug($"Retrieved {softwareUnits.Count} software unit(s)");
            return softwareUnits;
        }

        /// <summary>
        /// Returns null when the CPU has no safety administration service.
        /// </summary>
        public ISafetyAdministration GetSafetyAdministration()
        {
            _log.Info("Retrieving safety administration...");
            var safetyAdministration = _plcHardware.GetService<Siemens.Engineering.Safety.SafetyAdministration>();
            if (safetyAdministration != null)
            {
                _log.Debug("Safety administration retrieved successfully");
                return new SafetyAdministration(safetyAdministration, _plcHardware);
            }

            _log.Debug("Safety administration not available");
            return null;
        }

        /// <summary>
        /// Returns the shared instance, so changes made by the caller apply to every later Download
        /// call.
        /// </summary>
        public IDownloadConfig GetDownloadConfiguration()
        {
            _log.Info("Retrieving download configuration...");
            return _downloadConfig;
        }

        /// <summary>
        /// Returns true only when an update was possible and reported success; a safety login
        /// failure is only logged and the update is still attempted.
        /// </summary>
        public bool UpdateModuleDescription()
        {
            _log.Info("Start updating ModuleDescription: " + _plcHardware.Name);
            try
            {
                BasicHelper.LoginToSafetyOfflineProgram(_log, _plcHardware);
            }
            catch (Exception ex)
            {
                _log.Error("ERROR: Login to safety failed: " + ex.ToString());
            }
            var modDescriptionUpdater = _plcHardware.GetService<ModuleDescriptionUpdater>();
            // CanUpdate is checked first, so UpdateModuleDescription is called only when the
            // service says an update is possible.
            if (modDescriptionUpdater != null && modDescriptionUpdater.CanUpdate)
            {
                try
                {
                    var updateState = modDescriptionUpdater.UpdateModuleDescription();
                    _log.Debug("Upgrade ModuleDescription successful: " + _plcHardware.Name);
                    return updateState;
                }
                catch (Exception exc)
                {
                    // Any exception during the update is logged with its full text and reported as
                    // false instead of being thrown.
                    _log.Error("ERROR: Upgrade Module Description failed: " + _plcHardware.Name);
                    _log.Error(exc.ToString() ?? "");
                    return false;
                }
            }
            else
            {
                _log.Debug("Upgrade ModuleDescription finished without update: " + _plcHardware.Name);
                return false;
            }
        }

        public IExecutionResult CompileHardware()
        {
            IExecutionResult result = new ExecutionResult();
            _log.Info("Compile the hardware. ");

            // Compiles the device configuration; without a compiler service an empty result is
            // returned and only a warning is logged.
            ICompilable hardwareCompiler = _plcHardware.GetService<ICompilable>();
            if (hardwareCompiler != null)
            {
                // BasicHelper.Compile receives this class's logger, and its result replaces the
                // empty one.
                result = BasicHelper.Compile(hardwareCompiler, _log);
                _log.Info("Hardware compilation complete");
                return result;
            }
            else
            {
                _log.Warn("Warning: Device " + _plcHardware.Name + " has not compiler service available");
            }
            return result;
        }

        public IExecutionResult CompileSoftware()
        {
            IExecutionResult result = new ExecutionResult();
            _log.Info("Compile the software of the " + _plcHardware.Name + ".");
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            if (plcSoftware != null)
            {
                // The compiler service comes from the PLC software, so this compiles the program
                // and not the device configuration that CompileHardware handles.
                ICompilable hardwareCompiler = plcSoftware.GetService<ICompilable>();
                try
                {
                    // Safety login comes before compiling because a safety program can only be
                    // compiled after login; a failure is logged and rethrown.
                    BasicHelper.LoginToSafetyOfflineProgram(_log, _plcHardware);
                }
                catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
                {
                    // Only engineering failures of the login are wrapped here. Other exceptions
                    // from it leave the method unchanged, and in both cases no compile runs.
                    OpennessAccessException exception = new OpennessAccessException(ex.Message?.Trim());
                    _log.Error("", exception);
                    throw exception;
                }
                if (hardwareCompiler != null)
                {
                    result = BasicHelper.Compile(hardwareCompiler, _log);
                    _log.Info("Software compilation complete");
                    return result;
                }
                else
                {
                    // If the software has no compiler service, the empty result is returned after
                    // this warning.
                    _log.Warn("Warning: Device " + _plcHardware.Name + " has not compiler service available");
                }
            }
            else
            {
                // An empty result is returned here, so callers cannot tell "no PLC software" from
                // an empty compile.
                _log.Error("PlcSoftware is not available");
            }
            return result;
        }

        public void UpgradeHardware(bool full)
        {
            _log.Info($"Upgrading PLC hardware (full: {full})...");
            // The upgrader is created before the login but used only after the login succeeds.
            var hwUpgrader = new HwUpgrader();
            try
            {
                // If safety login fails the upgrade is skipped and the error is reported to the
                // caller.
                BasicHelper.LoginToSafetyOfflineProgram(_log, _plcHardware);
            }
            catch (Exception ex)
            {
                // Any login exception, not only engineering ones, is logged with its full text and
                // turned into OpennessAccessException.
                _log.Error("ERROR: Upgrading the hardware was not possible" + ex.ToString());
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            // Full upgrades both firmware and device version; otherwise only firmware changes.
            if (full == true)
            {
                // The upgrade calls are outside any try, so their exceptions reach the caller
                // unwrapped.
                hwUpgrader.UpgradeHardwareFirmwareAndDeviceVersion(_plcHardware);
            }
            else
            {
                hwUpgrader.UpgradeHardwareFirmwareOnly(_plcHardware);
            }
            _log.Debug("PLC hardware upgrade completed");
        }

        /// <summary>
        /// Answers the prompts raised during a memory-card download so it runs without user input;
        /// prompt types not matched here are left at their default selection.
        /// </summary>
        private void DownloadConfigurationDelegate(DownloadConfiguration downloadConfiguration)
        {
            // The download passes one configuration object at a time, and the type tests below
            // find which prompt it is.
            if (downloadConfiguration is TargetForSoftware targetForSoftware)
            {
                // The target choice comes from the isPlcsimAdvanced flag stored by
                // DownloadToMemoryCard, so that field must be set before the download starts.
                targetForSoftware.CurrentSelection = _isPlcSimAdvanced ? TargetForSoftwareSelections.PLCSimAdvanced : TargetForSoftwareSelections.HardwareDevice;
            }
            else if (downloadConfiguration is OverwriteOnMemoryCard overWriteOnMemoryCard)
            {
                // This intents to be non-interactive, so we want to force the download even if BLOCKCHANGED is found on the target.
                overWriteOnMemoryCard.CurrentSelection = OverwriteOnMemoryCardSelections.Yes;
            }
            else if (downloadConfiguration is ConsistentBlocksDownload consistentBlocksDownload)
            {
                // This intents to be non-interactive, so we only wan't to download the changed blocks.
                consistentBlocksDownload.CurrentSelection = ConsistentBlocksDownloadSelections.OnlyDownloadChanges;
            }
            else if (downloadConfiguration is AlarmTextLibrariesDownload alarmTextLibrariesDownload)
            {
                alarmTextLibrariesDownload.CurrentSelection = AlarmTextLibrariesDownloadSelections.UseAllAlarmTextLibraries;
            }
        }

        /// <summary>
        /// See Siemens.Engineering.SW.PlcSoftware in TIA Openness API documentation
        /// </summary>
        public void ImportBlocks(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions)
        {
            // Throws a NullReferenceException when the device has no PLC software, because the
            // result is not checked.
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            // The resolver is built from the CPU item. It receives the target group only when
            // ParseAndImport is called.
            DependencyResolver dependencyResolver = new DependencyResolver(_plcHardware);
            PlcBlockGroup group = plcSoftware.BlockGroup;
            // If no folder is given we import it directly into the root.
            if (!string.IsNullOrEmpty(targetFolderPath))
            {
                // For a target path with the levels Plant and Motors, the list holds those two
                // names in order, and the helper resolves each level under the root block group.
                List<string> folders = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                // Missing folders in the target path are created; if that yields null, the import
                // falls back to the root group.
                PlcBlockUserGroup imageGroup = ImportHelper.CreateOrGetBlockGroupStructure(plcSoftware.BlockGroup, folders);
                if (imageGroup != null)
                {
                    group = imageGroup;
                }
            }
            _log.Info($"Start importing blocks from '{importRootDirectory}'");
            // Block files are imported through the dependency resolver, which controls the import
            // order; count is the number of imported files.
            int count = dependencyResolver.ParseAndImport(group, importRootDirectory, importOptions);
            _log.Debug($"Finished importing blocks ({count} files imported)");
        }

        public void ImportPlcTags(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions)
        {
            // As in ImportBlocks, the device must have PLC software, because its TagTableGroup is
            // read directly.
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            PlcTagTableGroup group = plcSoftware.TagTableGroup;
            // If no folder is given we import it directly into the root.
            if (!string.IsNullOrEmpty(targetFolderPath))
            {
                List<string> folders = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                // Missing levels of the target path are created under the root tag table group. A
                // null result keeps the root as the target.
                PlcTagTableUserGroup importGroup = ImportHelper.CreateOrGetTagGroupStructure(plcSoftware.TagTableGroup, folders);
                if (importGroup != null)
                {
                    group = importGroup;
                }
            }
            _log.Info($"Start importing PLC tags from '{importRootDirectory}'");
            // ImportHelper receives this class's logger and returns the number of files it
            // imported.
            int count = ImportHelper.CreateTagGroupAndImportFiles(group, importRootDirectory, importOptions, _log);
            _log.Debug($"Finished importing PLC tags from ({count} files imported)");
        }

        public void ImportDataTypes(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions)
        {
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            PlcTypeGroup group = plcSoftware.TypeGroup;
            // If no folder is given we import it directly into the root.
            if (!string.IsNullOrEmpty(targetFolderPath))
            {
                List<string> folders = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                // The folder levels are created or found under the root type group, and the root
                // is used when that yields null.
                PlcTypeUserGroup importGroup = ImportHelper.CreateOrGetTypeStructure(plcSoftware.TypeGroup, folders);
                if (importGroup != null)
                {
                    group = importGroup;
                }
            }
            _log.Info($"Start importing data types from '{importRootDirectory}'");
            // Data types also get the external source group, passed as a second target.
            int count = ImportHelper.CreateTypeGroupsAndImportFiles(group, plcSoftware.ExternalSourceGroup, importRootDirectory, importOptions, _log);
            _log.Debug($"Finished importing data types ({count} files imported)");
        }

        public void ImportWatchTables(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions)
        {
            PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
            PlcWatchAndForceTableGroup group = plcSoftware.WatchAndForceTableGroup;
            // If no folder is given we import it directly into the root.
            if (!string.IsNullOrEmpty(targetFolderPath))
            {
                List<string> folders = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                // Watch table folders live in the shared watch-and-force group, so the target path
                // is created there.
                PlcWatchAndForceTableUserGroup importGroup = ImportHelper.CreateOrGetWatchTableGroupStructure(plcSoftware.WatchAndForceTableGroup, folders);
                if (importGroup != null)
                {
                    group = importGroup;
                }
            }
            _log.Info($"Start importing watch tables from '{importRootDirectory}'");
            int count = ImportHelper.CreateWatchTableGroupsAndImportFiles(group, importRootDirectory, importOptions, _log);
            _log.Debug($"Finished importing watch tables ({count} files imported)");
        }

        public ISoftwareUnit CreateSoftwareUnit(string name)
        {
            ISoftwareUnit result;
            try
            {
                _log.Info($"Creating software unit '{name}'...");
                PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
                // The CPU must support software units. The PLC software and the unit provider are
                // used without null checks, and a NullReferenceException is not one the catch
                // filter wraps.
                PlcUnitProvider unitProvider = plcSoftware.GetService<PlcUnitProvider>();
                var plcUnitComposition = unitProvider.UnitGroup.Units;
                string unitName = name;
                // The name must not already exist in the unit composition; a duplicate throws
                // instead of returning the existing unit.
                if (plcUnitComposition.Find(unitName) == null)
                {
                    // The unit is created in the top-level unit composition, under the name
                    // exactly as passed.
                    PlcUnit unit = plcUnitComposition.Create(unitName);
                    _log.Debug($"Software unit '{unitName}' created successfully");
                    result = new SoftwareUnit(unit);
                }
                else
                {
                    OpennessAccessException exception = new OpennessAccessException("Software Unit with the name " + unitName + " already exists");
                    _log.Error("", exception);
                    throw exception;
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
            return result;
        }

        /// <summary>
        /// Printout the Configuration and Monitoring Program in case of an F-CPU
        /// </summary>
        /// <param name="fullOutputPath">Output example: 'C:\Temp\F-Printout.pdf'</param>
        /// <exception cref="OpennessAccessException"> Exception that is thrown </exception>
        public bool SafetyPrint([System.Runtime.InteropServices.Optional] string fullOutputPath)
        {
            try
            {
                bool successfulPrint = false;
                FileInfo fileInfo = null;
                _log.Info("Start safety printout...");
                // Only CPUs that offer SafetyPrintout can print. For any other CPU the method logs
                // a warning and returns false.
                SafetyPrintout safetyPrintout = _plcHardware.GetService<SafetyPrintout>();
                if (safetyPrintout != null)
                {
                    if (!string.IsNullOrEmpty(fullOutputPath))
                    {
                        fileInfo = new System.IO.FileInfo(fullOutputPath);
                        // The same printer, layout name and option are used for both the explicit
                        // and the default path.
                        successfulPrint = safetyPrintout.Print(SafetyPrintoutFilePrinter.DocuInfoDesigner, fileInfo, "DocuInfo_Simple_A4_Landscape", SafetyPrintoutOption.All);
                    }
                    else
                    {
                        Siemens.Engineering.Project project = BasicHelper.GetParentProject(_plcHardware);
                        if (project != null)
                        {
                            // With no path given, the PDF goes to the project's UserFiles folder,
                            // named after the device, e.g. "F-Printout_PLC_1.pdf"; with no parent
                            // project nothing is printed and false is returned.
                            fileInfo = new FileInfo(System.IO.Path.Combine(project.Path.Directory.FullName, "UserFiles", "F-Printout_" + _plcHardware.Name + ".pdf"));
                            successfulPrint = safetyPrintout.Print(SafetyPrintoutFilePrinter.DocuInfoDesigner, fileInfo, "DocuInfo_Simple_A4_Landscape", SafetyPrintoutOption.All);
                        }
                    }


                    if (successfulPrint)
                    {
                        _log.Debug($"Successfully generated safety summary: {fileInfo}");
                    }
                }
                else
                {
                    _log.Warn("Safety printout service is not available for the device " + _plcHardware.Name + ".");
                }

                // False means no service, no parent project, or Print itself reporting failure.
                // Only the missing service leaves a log entry.
                return successfulPrint;
            }
            catch (Exception ex)
            {
                // Every exception, not only engineering ones, is logged and rethrown as
                // OpennessAccessException with the trimmed message.
                OpennessAccessException exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }


        public void ImportTechnologyObjects(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions)
        {
            try
            {
                // Unlike the other import methods, all of this runs inside a try that wraps any
                // exception as OpennessAccessException, including one caused by missing PLC
                // software.
                PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
                _log.Info($"Start importing technology objects from '{importRootDirectory}'");
                int importedFilesCount = 0;
                TechnologicalInstanceDBGroup group = plcSoftware.TechnologicalObjectGroup;
                if (!string.IsNullOrEmpty(targetFolderPath))
                {
                    List<string> folders = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                    // The target path is resolved or created under the root technology object
                    // group, with the root used when that yields null.
                    TechnologicalInstanceDBUserGroup destTechObjGroup = ImportHelper.CreateOrGetTechnologyObjectsGroupStructure(plcSoftware.TechnologicalObjectGroup, folders);
                    if (destTechObjGroup != null)
                    {
                        group = destTechObjGroup;
                    }
                }
                importedFilesCount = ImportHelper.CreateTechnologyObjectsGroupAndImportFiles(group, importRootDirectory, importOptions, _log);
                _log.Debug($"Finished importing technology objects ({importedFilesCount} files imported)");
            }
            catch (Exception ex)
            {
                OpennessAccessException exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Exports the CFC charts of the PLC software into one file.
        /// </summary>
        public void ExportCFCCharts(string exportFilePath, string modelVersion, int filter = 0, bool unattended = true)
        {
            try
            {
                PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
                _log.Info($"Start exporting CFC charts to '{exportFilePath}'");
                // modelVersion, filter and unattended go to ExportCfcCharts unchanged; this
                // wrapper gives them no meaning of its own.
                plcSoftware.ExportCfcCharts(new FileInfo(exportFilePath), modelVersion, filter, unattended);
                _log.Debug("Finished exporting CFC charts");
            }
            catch (Exception ex)
            {
                OpennessAccessException exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Imports the CFC charts of a file into the PLC software.
        /// </summary>
        public void ImportCFCCharts(string importFilePath, string modelVersion, int filter = 0, bool unattended = true, bool deleteAtTarget = true)
        {
            try
            {
                PlcSoftware plcSoftware = CheckPlcSoftware(_plcHardware);
                _log.Info($"Start importing CFC charts from '{importFilePath}'");
                // The file and flags go straight to ImportCfcCharts. Callers that omit unattended
                // or deleteAtTarget get true for both.
                plcSoftware.ImportCfcCharts(new FileInfo(importFilePath), modelVersion, filter, unattended, deleteAtTarget);
                _log.Debug("Finished importing CFC charts");
            }
            catch (Exception ex)
            {
                OpennessAccessException exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }
    }
}
