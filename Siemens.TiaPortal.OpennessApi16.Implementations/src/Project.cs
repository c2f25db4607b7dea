/*
 * Wraps a TIA Portal Openness project behind the IProject contract. It covers saving, closing,
 * archiving, save-as, CAx import and export, hardware editor display, bulk generation and upgrade
 * jobs over devices, PLC and HMI discovery, and one exclusive-access transaction at a time. Most
 * public members let the engineering call run and turn any EngineeringException or
 * NonRecoverableException into an OpennessAccessException with the trimmed message; other
 * exception types pass through unchanged. Device-wide operations start from GetAllDevices, which
 * flattens top-level, grouped and ungrouped devices, and then inspect each device item's
 * classification or software container. StartTransaction, UpdateTransaction and EndTransaction
 * share the _exclusiveAccess and _transaction fields and treat the transaction as open only when
 * both are set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Security.Permissions;
using Siemens.Engineering;
using Siemens.Engineering.Cax;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SiVArc;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.SystemAndTechnologicalFunctions;
using Siemens.Engineering.SW.TestSuites;
using Siemens.TiaPortal.OpennessApi16.Implementations.Base;
using Siemens.TiaPortal.OpennessApi16.ReadOnlyTypes;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Device = Siemens.Engineering.HW.Device;
using DeviceGroup = Siemens.Engineering.HW.DeviceGroup;
using DeviceItem = Siemens.Engineering.HW.DeviceItem;
using DeviceItemClassifications = Siemens.Engineering.HW.DeviceItemClassifications;
using DeviceUserGroup = Siemens.Engineering.HW.DeviceUserGroup;
using IHmi = Siemens.TiaPortal.OpennessContracts.Interfaces.IHmi;
using ISystemTest = Siemens.TiaPortal.OpennessContracts.Interfaces.ISystemTest;
using ProjectLibrary = Siemens.TiaPortal.OpennessApi16.Implementations.ProjectLibrary;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// Sealed, so the protected Dispose(bool) cannot be overridden. BaseScripting receives the same
    /// engineering project and a logger of its own, separate from _log.
    /// </summary>
    public sealed class Project : BaseScripting, IProject
    {
        /// <summary>
        /// Set true the first time Dispose(bool) runs and never reset.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Limits for SaveAs, checked before TIA Portal is called. A 94-character project name
        /// passes and a 95-character name throws ArgumentOutOfRangeException. The path limit
        /// applies to the full directory joined with the name.
        /// </summary>
        private const int MaxTiaPortalProjectNameLength = 94;
        private const int MaxTiaPortalProjectPathLength = 143;

        /// <summary>
        /// Limits for Archive. The path limit is compared against the directory joined with the
        /// bare archive name, before the ".z" extension is appended, so the final file path can be
        /// a few characters longer than 251.
        /// </summary>
        private const int MaxTiaPortalArchiveNameLength = 88;
        private const int MaxTiaPortalArchivePathLength = 251;

        /// <summary>
        /// Held from a successful StartTransaction until EndTransaction. It is paired with
        /// _transaction; the transaction methods treat the project as in a transaction only when
        /// both are non-null.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private ExclusiveAccess _exclusiveAccess;

        /// <summary>
        /// The undo unit opened inside _exclusiveAccess. Whether it is committed or rolled back is
        /// decided only when EndTransaction disposes it.
        /// </summary>
        private Transaction _transaction;
        /// <summary>
        /// Read once at construction. The two editor-opening methods silently do nothing unless
        /// this is WithUserInterface, so a later change of the process mode is not seen by this
        /// instance.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TiaPortalMode _tiaPortalMode;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Project _tiaProject;

        /// <summary>
        /// Instance logger for this class's own messages, separate from the one passed to the base
        /// constructor.
        /// </summary>
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Project));

        /// <summary>
        /// The portal mode is copied from the global process description before the argument is
        /// checked. A null tiaProject throws ArgumentNullException after the base constructor has
        /// already been given it.
        /// </summary>
        internal Project(Siemens.Engineering.Project tiaProject) : base(tiaProject, log4net.LogManager.GetLogger(typeof(Project)))
        {
            _tiaPortalMode = GlobalDataService.Instance.TiaProcess.Mode;
            _tiaProject = tiaProject ?? throw new ArgumentNullException(nameof(tiaProject));
        }

        /// <summary>
        /// Returning null from a MarshalByRefObject lease gives the remoting proxy an infinite
        /// lifetime. A remote client can therefore keep this wrapper alive without the lease
        /// expiring.
        /// </summary>
        [System.Security.SecurityCritical]
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Builds a new Portal wrapper around the project's parent portal on every call; no
        /// instance is cached.
        /// </summary>
        public IPortal GetPortal()
        {
            try
            {
                _log.Info("Get TIA Portal process...");
                return new Portal(BasicHelper.GetParentPortal(_tiaProject));
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Persists the project in place. Engineering failures surface as OpennessAccessException.
        /// </summary>
        public void Save()
        {
            try
            {
                _tiaProject.Save();
                _log.Info("Project saved!");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Closes the engineering project but leaves this wrapper and its transaction fields as
        /// they are. Callers should end any open transaction first.
        /// </summary>
        public void Close()
        {
            try
            {
                _tiaProject.Close();
                _log.Info("Project closed!");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Compares with the current value before writing. A repeated call with the same value
        /// makes no change and writes no log entry.
        /// </summary>
        public void SetSimulationSupport(bool value)
        {
            try
            {
                if (_tiaProject.IsSimulationDuringBlockCompilationEnabled != value)
                {
                    _tiaProject.IsSimulationDuringBlockCompilationEnabled = value;
                    _log.Info($"Set Simulation Support to: {value}");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Validates in a fixed order: blank directory, name length, combined path length,
        /// directory existence, name clash with a folder, then an existing archive file. Only after
        /// all of these does it call TIA Portal. It returns the full path of the written archive
        /// file.
        /// </summary>
        public string Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive)
        {
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException("targetDirectoryPath");
            }

            // A null archiveName is not checked separately and fails here on Length rather than
            // with ArgumentNullException.
            if (archiveName.Length > MaxTiaPortalArchiveNameLength)
            {
                throw new ArgumentOutOfRangeException("archiveName", "The archive name is too long");
            }

            var directoryInfo = new DirectoryInfo(targetDirectoryPath);
            // Example: directory C:\Arc (6 chars) and a 10-character name combine to 17
            // characters, far below 251. DirectoryInfo.FullName resolves a relative
            // targetDirectoryPath against the current directory before measuring.
            if (Path.Combine(directoryInfo.FullName, archiveName).Length > MaxTiaPortalArchivePathLength)
            {
                throw new ArgumentOutOfRangeException("targetDirectoryPath", "The archive path is too long.");
            }

            if (!directoryInfo.Exists)
            {
                throw new DirectoryNotFoundException("The directory " + targetDirectoryPath + " does not exist.");
            }

            // A folder named exactly like the archive (without extension) in the target directory
            // blocks the archive, even though the file itself gets an extension.
            if (Directory.Exists(Path.Combine(directoryInfo.FullName, archiveName)))
            {
                throw new InvalidOperationException("The archive " + archiveName +
                                                    " cannot be stored next to a directory with the same name.");
            }

            // Builds the extension from ".z" plus the project file extension without its leading
            // dot. For example, archive name Line1 and project extension .ap16 give Line1.zap16.
            var archiveFileName = archiveName + ".z" + _tiaProject.Path.Extension.Substring(1);
            var archiveFilePath = Path.Combine(directoryInfo.FullName, archiveFileName);

            // An existing archive is deleted only when deleteExistingArchive is true. Otherwise
            // the method logs and throws before TIA Portal is touched, leaving the old file
            // intact.
            if (File.Exists(archiveFilePath))
            {
                if (deleteExistingArchive)
                {
                    _log.Info("Delete existing archive file: " + archiveFilePath);
                    File.Delete(archiveFilePath);
                }
                else
                {
                    _log.Error("The archive " + archiveFilePath + " already exists.");
                    throw new InvalidOperationException("The archive " + archiveFilePath + " already exists.");
                }
            }

            try
            {
                // Archives in compressed form, discarding restorable data. The file name passed
                // already includes the extension built above.
                _tiaProject.Archive(directoryInfo, archiveFileName, ProjectArchivationMode.DiscardRestorableDataAndCompressed);
                _log.Info("Successfully archived project " + archiveFileName);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message?.Trim() ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            // Returns the path computed here rather than a path reported by TIA Portal.
            return archiveFilePath;
        }

        /// <summary>
        /// Checks arguments in the same order as Archive, then saves into a new folder named
        /// projectName under the target directory. It returns the project's path read back after
        /// the save.
        /// </summary>
        public string SaveAs(string targetDirectoryPath, string projectName)
        {
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException("targetDirectoryPath");
            }

            // A null projectName fails here on Length rather than with ArgumentNullException.
            if (projectName.Length > MaxTiaPortalProjectNameLength)
            {
                throw new ArgumentOutOfRangeException("projectName", "The project name is too long.");
            }

            var directoryInfo = new DirectoryInfo(targetDirectoryPath);
            if (Path.Combine(directoryInfo.FullName, projectName).Length > MaxTiaPortalProjectPathLength)
            {
                throw new ArgumentOutOfRangeException("targetDirectoryPath", "The project path is too long.");
            }

            if (!directoryInfo.Exists)
            {
                throw new DirectoryNotFoundException("The directory " + targetDirectoryPath + " does not exist.");
            }

            // The new project lives in its own subfolder. That folder must not exist yet, or the
            // method throws InvalidOperationException before saving.
            var projectDirectoryPath = Path.Combine(directoryInfo.FullName, projectName);

            if (Directory.Exists(projectDirectoryPath))
            {
                throw new InvalidOperationException("The project " + projectName + " already exists.");
            }

            try
            {
                _tiaProject.SaveAs(new DirectoryInfo(projectDirectoryPath));

                // Reads Path from the same engineering object after SaveAs returns and reports
                // that value to the caller.
                return _tiaProject.Path.FullName;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
        }

        /// <summary>
        /// Writes the whole project as an AutomationML file plus a log file. Both paths are
        /// required and neither file may already exist. The extensions must be .aml and .log,
        /// compared case-insensitively, so "PLANT.AML" is accepted.
        /// </summary>
        public bool ExportCaxData(string exportFilePath, string logFilePath)
        {
            if (string.IsNullOrWhiteSpace(exportFilePath))
            {
                throw new ArgumentNullException("exportFilePath");
            }

            if (string.IsNullOrWhiteSpace(logFilePath))
            {
                throw new ArgumentNullException("logFilePath");
            }

            var exportFileInfo = new FileInfo(exportFilePath);
            // Existence is tested before the extension. An existing file with a wrong extension
            // therefore throws InvalidOperationException, not NotSupportedException.
            var caxFileExists = System.IO.File.Exists(exportFileInfo.FullName);
            if (caxFileExists)
            {
                throw new InvalidOperationException("The AML file " + exportFilePath + " already exists.");
            }
            if(!exportFileInfo.Extension.Equals(".aml", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }

            var logFileInfo = new FileInfo(logFilePath);
            var logFileExists = System.IO.File.Exists(logFileInfo.FullName);
            if (logFileExists)
            {
                throw new InvalidOperationException("The log file " + logFilePath + " already exists.");
            }
            if (!logFileInfo.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }
            try
            {
                // The bool result comes straight from the CAx provider's Export and is returned
                // unchanged.
                return _tiaProject.GetService<CaxProvider>().Export(_tiaProject, exportFileInfo, logFileInfo);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
        }

        /// <summary>
        /// Mirror of ExportCaxData. Here the .aml file must already exist while the .log file must
        /// not.
        /// </summary>
        public bool ImportCaxData(string importFilePath, string logFilePath)
        {
            if (string.IsNullOrWhiteSpace(importFilePath))
            {
                throw new ArgumentNullException("importFilePath");
            }

            if (string.IsNullOrWhiteSpace(logFilePath))
            {
                throw new ArgumentNullException("logFilePath");
            }

            var importFileInfo = new FileInfo(importFilePath);
            var caxFileExists = System.IO.File.Exists(importFileInfo.FullName);
            if (!caxFileExists)
            {
                // Passing a null message lets FileNotFoundException use its default text while
                // still carrying the file name.
                throw new FileNotFoundException((string)null, importFilePath);
            }
            if (!importFileInfo.Extension.Equals(".aml", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }

            var logFileInfo = new FileInfo(logFilePath);
            var logFileExists = System.IO.File.Exists(logFileInfo.FullName);
            if (logFileExists)
            {
                throw new InvalidOperationException("The log file " + logFilePath + " already exists.");
            }
            if (!logFileInfo.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }
            try
            {
                // RetainTiaDevice is the only import option used; the provider's bool result is
                // returned as is.
                return _tiaProject.GetService<CaxProvider>().Import(importFileInfo, logFileInfo, CaxImportOptions.RetainTiaDevice);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
        }

        /// <summary>
        /// In a mode other than WithUserInterface the method returns without showing anything and
        /// without an error.
        /// </summary>
        public void OpenTopologyEditor()
        {
            try
            {
                if (_tiaPortalMode == TiaPortalMode.WithUserInterface)
                {
                    _tiaProject.ShowHwEditor(Siemens.Engineering.HW.View.Topology);
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
        }

        /// <summary>
        /// Same mode guard as OpenTopologyEditor, but opens the network view.
        /// </summary>
        public void OpenNetworkEditor()
        {
            try
            {
                if (_tiaPortalMode == TiaPortalMode.WithUserInterface)
                {
                    _tiaProject.ShowHwEditor(Siemens.Engineering.HW.View.Network);
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
        }

        /// <summary>
        /// Regenerates web server data blocks for CPU items whose web server is active. It walks
        /// _tiaProject.Devices directly rather than the group walk in GetAllDevices, and looks only
        /// at each device's first-level items.
        /// </summary>
        public void WebBlockGenerate()
        {
            _log.Info("Web DB generation ......");

            foreach (var device in _tiaProject.Devices)
            {
                foreach (DeviceItem item in device.DeviceItems)
                {
                    if (item.Classification == DeviceItemClassifications.CPU)
                    {
                        try
                        {
                            var webserverUserDefinedPages = item.GetService<WebserverUserDefinedPages>();

                            // The four Webserver* attributes are read by name and converted. The
                            // HTML directory, default page and application name come from the
                            // CPU's own settings, not from parameters.
                            if (Convert.ToBoolean(item.GetAttribute("WebserverActivate")))
                            {
                                var path = new DirectoryInfo(Convert.ToString(
                                    item.GetAttribute("WebserverHTMLDirectory")));
                                var defaultPage = new FileInfo(
                                    Convert.ToString(item.GetAttribute("WebserverDefaultHTMLPage")));
                                var appName = Convert.ToString(
                                    item.GetAttribute("WebserverApplicationName"));
                                // Override makes the generation replace blocks already produced
                                // for these pages.
                                webserverUserDefinedPages.GenerateBlocks(path, defaultPage, appName,
                                    WebDBGenerateOptions.Override);
                                _log.Info("Web Server UserDefinedPages Blocks Generate :");
                            }
                            else
                            {
                                _log.Info("Warning: Web server is not Activate!");
                            }
                        }
                        catch (Exception e)
                        {
                             // Any exception on one CPU, of any type, is logged and ends the whole
                             // method. CPUs not yet visited are skipped, and the caller sees no
                             // exception.
                             _log.Error("Warning: Web server UserDefinedPages Service :" + e.Message);
                             return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks every first-level item of every device from GetAllDevices. It logs into the safety
        /// program of each item, then asks HwUpgrader for either a firmware-only upgrade or, when
        /// full is true, a firmware-and-device-version upgrade.
        /// </summary>
        public void UpgradeHardware(bool full)
        {
            _log.Info("Start upgrading the hardware");
            // A single upgrader instance is reused for every item in the run.
            var hwDwonloader = new HwUpgrader();

            foreach (var device in GetAllDevices())
            {
                foreach (DeviceItem deviceItem in device.DeviceItems)
                {
                    try
                    {
                        // A failed safety login aborts the entire upgrade run, leaving devices
                        // that were already upgraded changed and all later devices untouched; the
                        // error is logged and reported to the caller.
                        BasicHelper.LoginToSafetyOfflineProgram(_log,deviceItem);
                    }
                    catch (Exception e)
                    {
                        _log.Error("ERROR: Upgrading the hardware was not possible" + e);
                        throw new OpennessAccessException(e.Message?.Trim());
                    }

                    // Exceptions from the upgrade calls are not caught here and stop the loop.
                    // Items already upgraded stay upgraded.
                    if (full)
                    {
                        hwDwonloader.UpgradeHardwareFirmwareAndDeviceVersion(deviceItem);
                    }
                    else
                    {
                        hwDwonloader.UpgradeHardwareFirmwareOnly(deviceItem);
                    }
                    
                }
            }
        }

        /// <summary>
        /// For each first-level device item that offers a ModuleDescriptionUpdater and reports
        /// CanUpdate, runs the update. Items without the service are skipped silently. An item that
        /// has the service but cannot update gets only the start log line.
        /// </summary>
        public void UpdateModuleDescription()
        {
            foreach (var device in GetAllDevices())
            {
                foreach (var deviceItem in device.DeviceItems)
                {
                    var updater = deviceItem.GetService<ModuleDescriptionUpdater>();
                    if (updater != null)
                    {
                        _log.Info("Start updating ModuleDescription for device:   " + deviceItem.Name);
                        if (updater.CanUpdate)
                        {
                            try
                            {
                                updater.UpdateModuleDescription();
                                _log.Info("Upgrade ModuleDescription successful:   " + deviceItem.Name);
                            }
                            catch (Exception e)
                            {
                                _log.Error("ERROR: Upgrade Module Description failed :" + deviceItem.Name);
                                _log.Error(e.ToString() ??"");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects CPUs at two depths: first-level items of each device, and items one level below
        /// any non-CPU first-level item. CPUs nested deeper are not found. Each match is wrapped in
        /// a new Plc.
        /// </summary>
        public IReadOnlyList<IPlc> GetPlcs()
        {
            var plcs = new List<Plc>();
            try
            {
                foreach (var device in GetAllDevices())
                {
                    foreach (var item in device.DeviceItems.Where(e => e.Classification == DeviceItemClassifications.CPU))
                    {
                        _log.Info("Found plc " + item.Name + " with parent name " + (item.Parent as Device).Name);
                        plcs.Add(new Plc(item));
                    }
                    // CPU items at the first level were already taken above. Their children are
                    // not searched, so a CPU beneath another CPU item is not added.
                    foreach (var masterDeviceItem in device.DeviceItems.Where(e => e.Classification != DeviceItemClassifications.CPU))
                    {
                        foreach (var slaveDeviceItem in masterDeviceItem.DeviceItems.Where(e => e.Classification == DeviceItemClassifications.CPU))
                        {
                            plcs.Add(new Plc(slaveDeviceItem));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error while getting plcs :" + ex.Message);
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return plcs.AsReadOnly();
        }

        /// <summary>
        /// Like GetPlcs, but tests through IsHmi and searches the children of every first-level
        /// item, including items that were HMIs themselves. Each hit carries the Unified or Simatic
        /// type that IsHmi reports.
        /// </summary>
        public IReadOnlyList<IHmi> GetHmis()
        {
            var hmis = new List<Hmi>();
            try
            {
                foreach (var device in GetAllDevices())
                {
                    foreach (var item in device.DeviceItems)
                    {
                        if (IsHmi(item,out var hmiType))
                        {
                            _log.Info("Found hmi " + item.Name + " with parent name " + (item.Parent as Device).Name);
                            hmis.Add(new Hmi(item, hmiType));
                        }
                    }
                    // Second pass over the same first-level items, looking only at their direct
                    // children. Matches at the first level were added by the loop above.
                    foreach(DeviceItem deviceItem in device.DeviceItems)
                    {
                        foreach(DeviceItem subDeviceItem in deviceItem.DeviceItems)
                        {
                            if (IsHmi(subDeviceItem, out var hmiType))
                            {
                                hmis.Add(new Hmi(subDeviceItem, hmiType));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error while getting HMIs :" + ex.Message);
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return hmis.AsReadOnly();
        }

        /// <summary>
        /// Not available in this API version; callers get NotSupportedException immediately.
        /// </summary>
        public IReadOnlyList<IApplicationTest> GetApplicationTests()
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Always throws NotSupportedException in this API version.
        /// </summary>
        public IReadOnlyList<ISystemTest> GetSystemTests()
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Always throws NotSupportedException in this API version.
        /// </summary>
        public IReadOnlyList<IRuleSet> GetRuleSets()
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Wraps the project's library in a new ProjectLibrary object on each call.
        /// </summary>
        public IProjectLibrary GetProjectLibrary()
        {
            try
            {
                return new ProjectLibrary(_tiaProject.ProjectLibrary);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Runs SiVArc generation for all PLC and HMI code. PLC entries are software names, while
        /// HMI entries are device names. Only _tiaProject.Devices is scanned, and each device is
        /// judged by its first item that has a software container.
        /// </summary>
        public void SiVArcFunctionGenerate()
        {
            try
            {
                var project = _tiaProject;
                var plcs = new List<string>();
                var hmis = new List<string>();
                _log.Info("Start SiVArc generation");

                foreach (var device in project.Devices)
                {
                    // A device can add to both lists only if that first software container's
                    // software is both types; in practice each device lands in at most one list.
                    var plcSoftware = GetPlcSoftware(device);
                    if (plcSoftware != null)
                    {
                        plcs.Add(plcSoftware.Name);
                    }

                    if (GetHmiTarget(device) != null)
                    {
                        hmis.Add(device.Name);
                    }
                }
                // Generation needs at least one HMI and one PLC. Otherwise only a warning is
                // logged and the method returns normally.
                if (hmis.Count > 0 && plcs.Count > 0)
                {
                    var sivarc = project?.GetService<Sivarc>();
                    if (sivarc != null)
                    {
                        _log.Info("HMI's: "+string.Join(", ", hmis));
                        _log.Info("PLC's: "+string.Join(", ", plcs));
                        // Both generate-all flags are combined, so PLC and HMI artefacts are
                        // produced in the same call.
                        sivarc.Generate(hmis, plcs, GenerationOptions.PLC_GenerateAll | GenerationOptions.HMI_GenerateAll);
                    }
                    else
                    {
                        _log.Error("SiVArc is not available");
                    }
                }
                else
                {
                    _log.Warn("Warning: SiVArc generate failed, No HMI or PLC Devices are available");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error("Error SiVArc generation :" + ex.Message);
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// The NotSupportedException thrown here is neither filtered type, so it bypasses the catch
        /// and reaches the caller unchanged.
        /// </summary>
        public void SetVirtualPlcSupport(bool value)
        {
            try
            {
                throw new NotSupportedException("The method is not supported in this API version.");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Neither optional secret argument is read; the call always throws NotSupportedException.
        /// </summary>
        public ReturnCode ImportUmacUmcConfig(string importFilePath, string secret = null, string secretEnvValueName = null)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Always throws NotSupportedException in this API version.
        /// </summary>
        public void ExportUmacUmcConfig(string exportFilePath)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Always throws NotSupportedException in this API version.
        /// </summary>
        public void ExportPasswordPolicy(string exportFilePath)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Always throws NotSupportedException in this API version.
        /// </summary>
        public void ImportPasswordPolicy(string importFilePath)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Flattens devices in this order: top-level devices, then devices from every user group
        /// found by an explicit stack walk, then devices of the ungrouped group. No deduplication
        /// is done, so a device present in two sources appears twice.
        /// </summary>
        private List<Device> GetAllDevices()
        {
            List<Device> allDevices = new List<Device>();
            allDevices.AddRange(_tiaProject.Devices);

            Stack<DeviceUserGroup> groupStack = new Stack<DeviceUserGroup>();
            foreach (DeviceUserGroup group in _tiaProject.DeviceGroups)
            {
                groupStack.Push(group);
            }

            // The stack makes the walk depth-first without recursion. Subgroups are visited before
            // the remaining sibling groups, and the last group pushed is processed first.
            while (groupStack.Any())
            {
                DeviceUserGroup userGroup = groupStack.Pop();
                allDevices.AddRange(userGroup.Devices);
                foreach (DeviceUserGroup subUserGroup in userGroup.Groups)
                {
                    groupStack.Push(subUserGroup);
                }
            }

            // The ungrouped group is added after the user groups, so its devices come last in the
            // list.
            allDevices.AddRange(_tiaProject.UngroupedDevicesGroup.Devices);
            return allDevices;
        }

        /// <summary>
        /// Looks only at this item's own software container. HmiSoftware is classed as Unified and
        /// HmiTarget as Simatic.
        /// </summary>
        private bool IsHmi(DeviceItem deviceItem, out HmiType type)
        {
            var softwareContainer = deviceItem.GetService<SoftwareContainer>();
            if (softwareContainer != null)
            {
                var software = softwareContainer.Software;
                if (software is HmiSoftware)
                {
                    type = HmiType.Unified;
                    return true;
                }

                if (software is HmiTarget)
                {
                    type = HmiType.Simatic;
                    return true;
                }
            }

            // The out parameter must be assigned on every path, so a non-HMI item also reports
            // Simatic; callers must check the return value first.
            type = HmiType.Simatic;
            return false;
        }

        /// <summary>
        /// Stops at the first item that has a software container and casts that software. For
        /// example, if that first container holds PLC software, the result is null even if a later
        /// item holds an HmiTarget.
        /// </summary>
        private HmiTarget GetHmiTarget(Device device)
        {
            foreach (DeviceItem deviceItem in device.DeviceItems)
            {
                var softwareContainer = deviceItem.GetService<SoftwareContainer>();
                if (softwareContainer != null)
                {
                    return softwareContainer.Software as HmiTarget;
                }
            }

            return null;
        }

        /// <summary>
        /// Same first-container rule as GetHmiTarget. A device whose first container holds HMI
        /// software yields null here.
        /// </summary>
        private PlcSoftware GetPlcSoftware(Device device)
        {
            foreach (DeviceItem deviceItem in device.DeviceItems)
            {
                var softwareContainer = deviceItem.GetService<SoftwareContainer>();
                if (softwareContainer != null)
                {
                    return softwareContainer.Software as PlcSoftware;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the project directory, closes the project, deletes that directory recursively,
        /// then marks this wrapper disposed.
        /// </summary>
        public void Delete()
        {
            try
            {
                DirectoryInfo directory = null;

                // The directory is read before Close, while the project object is still open.
                directory = _tiaProject.Path.Directory;

                _tiaProject.Close();

                // Recursive delete removes the project folder and everything in it. IO exceptions
                // from this call are not among the filtered types and reach the caller unwrapped.
                directory?.Delete(true);

                Dispose();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Opens an exclusive-access dialog on the parent portal and a transaction on this project.
        /// Empty texts fall back to fixed defaults. The resulting pair stays in the fields until
        /// EndTransaction.
        /// </summary>
        public void StartTransaction(string undoText, string dialogText)
        {
            // A second call while a transaction is open only logs a warning. The first transaction
            // and its texts remain in effect.
            if (_exclusiveAccess != null && _transaction != null)
            {
                _log.Warn("The project is already in transaction");
                return;
            }

            if (string.IsNullOrEmpty(undoText))
            {
                undoText = "TiaScriptingUndo";
            }

            if (string.IsNullOrEmpty(dialogText))
            {
                dialogText = "TiaScriptingAccess";
            }

            var portal = BasicHelper.GetParentPortal(_tiaProject);

            try
            {
                _exclusiveAccess = portal.ExclusiveAccess(dialogText);
                _transaction = _exclusiveAccess.Transaction(_tiaProject, undoText);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // If exclusive access was obtained but opening the transaction failed, the access
                // is released at once. This keeps the fields from holding a half-open pair.
                if (_exclusiveAccess != null && _transaction == null)
                {
                    _exclusiveAccess.Dispose();
                    _exclusiveAccess = null;
                }
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
        }

        /// <summary>
        /// With [Optional], C# callers may omit rollback, which then defaults to false and commits.
        /// Passing true disposes without committing, which rolls back the changes.
        /// </summary>
        public void EndTransaction([Optional]bool rollback)
        {
            if (_exclusiveAccess != null && _transaction != null)
            {
                var portal = BasicHelper.GetParentPortal(_tiaProject);

                try
                {
                    // CommitOnDispose only marks the transaction; the commit happens in the
                    // Dispose that follows.
                    if (!rollback)
                    {
                        _transaction.CommitOnDispose();
                    }
                    // The transaction is disposed before the exclusive access that contains it.
                    _transaction.Dispose();
                    _exclusiveAccess.Dispose();

                    // The fields are cleared only after both disposals succeed. If one throws,
                    // they keep their values and the project still counts as in a transaction.
                    _transaction = null;
                    _exclusiveAccess = null;

                }
                catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
                {
                    var openEx = new OpennessAccessException(ex.Message?.Trim());
                    _log.Error("", openEx);
                    throw openEx;
                }
            }
            else
            {
                _log.Warn("The project is not in transaction");
                return;
            }
        }

        /// <summary>
        /// Changes the text of the open exclusive-access dialog. An empty dialogText leaves the
        /// text unchanged and only logs a warning.
        /// </summary>
        public void UpdateTransaction(string dialogText)
        {
            if (_exclusiveAccess != null && _transaction != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(dialogText))
                    {
                        _exclusiveAccess.Text = dialogText;
                    }
                    else
                    {
                        _log.Warn("The project is not in transaction");
                    }
                }
                catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
                {
                    var openEx = new OpennessAccessException(ex.Message?.Trim());
                    _log.Error("", openEx);
                    throw openEx;
                }
            }
            else
            {
                _log.Warn("The project is not in transaction");
            }
        }

        /// <summary>
        /// Throws NotSupportedException, which the engineering-only filter does not catch, so it
        /// reaches the caller unchanged.
        /// </summary>
        public bool IsLocalSession()
        {
            try
            {
                throw new NotSupportedException("The method is not supported in this API version.");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Requires a non-blank commitMessage, then closes the project and returns -1 whenever it
        /// completes. The ArgumentNullException is not a filtered type and propagates unwrapped.
        /// </summary>
        public int CommitAndClose(string commitMessage)
        {
            try
            {
                var crc = -1;
                if (string.IsNullOrWhiteSpace(commitMessage))
                {
                    throw new ArgumentNullException(nameof(commitMessage));
                }
                _tiaProject.Close();
                _log.Info("Project closed!");
                return crc;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Only records that disposal happened. It releases neither the transaction nor the
        /// exclusive access, so those must be ended through EndTransaction.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// Calls Dispose(true) and suppresses finalization, so the finalizer below does not run
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only if Dispose was never called, and merely sets the same flag.
        /// </summary>
        ~Project()
        {
            Dispose(false);
        }

    }
}
