/*
 * Wraps one open engineering project, or a local multiuser session around it, behind the IProject
 * contract, and forwards each call to the Siemens.Engineering API. Most public methods check their
 * arguments and the file system first, then call the engineering object inside a try block. That
 * block's filter turns EngineeringException and NonRecoverableException into
 * OpennessAccessException, while other exception types pass through unchanged. Whether _tiaSession
 * is null picks the branch for save, close, archive, save-as, delete and commit. Most device
 * queries walk the device tree through GetAllDevices. The transaction methods share the
 * _exclusiveAccess and _transaction pair, so StartTransaction has to come before UpdateTransaction
 * and EndTransaction.
 */
using Siemens.Engineering;
using Siemens.Engineering.Cax;
using Siemens.Engineering.CrossReferencing;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Security;
using Siemens.Engineering.SiVArc;
using Siemens.Engineering.SW;
using Siemens.Engineering.TestSuite;
using Siemens.Engineering.Umac;
using Siemens.TiaPortal.OpennessApi18.Implementations;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization.PasswordPolicySettings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using ReturnCode = Siemens.TiaPortal.OpennessContracts.Enums.ReturnCode;


namespace Siemens.TiaPortal.OpennessApi18.Implementations
{
    /// <summary>
    /// TIA Portal Project.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    /// <seealso cref="OpennessContracts.Interfaces.IProject" />
    public sealed class Project : BaseScripting, IProject
    {
        // To detect redundant calls
        private bool _disposed;

        /// <summary>
        /// Upper bounds for SaveAs. The first applies to the project name alone, and the second to
        /// that name joined to the full path of the target directory.
        /// </summary>
        private const int MaxTiaPortalProjectNameLength = 94;
        private const int MaxTiaPortalProjectPathLength = 143;
        /// <summary>
        /// Upper bounds for Archive, applied the same way: first to the bare archive name, then to
        /// the full directory path joined with that name. Both checks run before the extension is
        /// added.
        /// </summary>
        private const int MaxTiaPortalArchiveNameLength = 88;
        private const int MaxTiaPortalArchivePathLength = 251;

        /// <summary>
        /// _exclusiveAccess and _transaction are set together by StartTransaction and cleared
        /// together by EndTransaction. The transaction methods treat the project as being in a
        /// transaction only when both fields are non-null.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ExclusiveAccess _exclusiveAccess;

        /// <summary>
        /// Opened from _exclusiveAccess on the wrapped project. EndTransaction disposes it before
        /// the exclusive access that created it.
        /// </summary>
        private Transaction _transaction;

        /// <summary>
        /// Read once in the constructor from the shared process state. OpenTopologyEditor and
        /// OpenNetworkEditor act only when it equals WithUserInterface.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TiaPortalMode _tiaPortalMode;

        /// <summary>
        /// Null means a plain project. Each method whose behaviour differs between sessions and
        /// plain projects tests this field, and the plain branch casts _tiaProject to
        /// Engineering.Project.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Engineering.Multiuser.LocalSession _tiaSession; // contains the Tia Local session, if the project is opened as Local session

        /// <summary>
        /// The wrapped engineering project; the constructor guarantees it is not null. Device,
        /// service and library lookups all go through it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ProjectBase _tiaProject;

        /// <summary>
        /// A logger of its own for this type, created separately from the one handed to the base
        /// constructor, although both are obtained for the Project type.
        /// </summary>
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Project));



        /// <summary>
        /// Initializes a new instance of the <see cref="Project"/> class.
        /// </summary>
        /// <param name="tiaProject">Open TIA Project.</param>
        /// <exception cref="System.ArgumentNullException">tiaProject</exception>
        internal Project(Engineering.Multiuser.LocalSession tiaSession, ProjectBase tiaProject) : base(tiaProject, log4net.LogManager.GetLogger(typeof(Project)))
        {
            // The mode is copied from the global process at construction time, so a later change
            // of that process state is not seen by this instance.
            TiaPortalMode mode = GlobalDataService.Instance.TiaProcess.Mode;
            this._tiaPortalMode = mode;
            this._tiaSession = tiaSession;
            // tiaSession may be null, which selects the plain-project branches, but tiaProject may
            // not: a null project throws ArgumentNullException here.
            this._tiaProject = tiaProject ?? throw new ArgumentNullException("tiaProject");
        }

        /// <summary>
        /// Obtains the lifetime service object to control its lifetime policy.
        /// </summary>
        /// <returns>An object of type System.Runtime.Remoting.Lifetime.ILease used to control the lifetime policy for this object.</returns>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // Under .NET Remoting a null lease gives the object an unlimited lifetime, so a remote
            // proxy to this project does not expire through lease timeouts.
            return null;
        }

        /// <summary>
        /// Gets the associated <see cref="OpennessContracts.Interfaces.IPortal"/>.
        /// </summary>
        /// <returns>
        /// The associated <see cref="OpennessContracts.Interfaces.IPortal"/>.
        /// </returns>
        public IPortal GetPortal()
        {
            // Each call builds a new Portal wrapper around the portal that owns the project;
            // engineering failures while finding it are rethrown as OpennessAccessException with
            // the trimmed message.
            try
            {
                _log.Info("Get TIA Portal process...");
                return new Portal(BasicHelper.GetParentPortal(this._tiaProject));
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        #region Project administration

        

        /// <summary>
        /// Saves this instance.
        /// </summary>
        public void Save()
        {
            try
            {
                this._log.Info("Save project...");
                // A local session saves through its session object. Otherwise the wrapped object
                // must be an Engineering.Project for the cast to succeed.
                if (this._tiaSession != null)
                    this._tiaSession.Save();
                else
                    ((Engineering.Project)this._tiaProject).Save();
                this._log.Info("Project saved!");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Close this instance.
        /// </summary>
        public void Close()
        {
            try
            {
                // Uses the same session-or-project split as Save. Unlike Delete, this does not
                // call Dispose, so the wrapper stays undisposed after closing.
                if (_tiaSession != null)
                {
                    _tiaSession.Close();
                }
                else
                {
                    ((Engineering.Project)_tiaProject).Close();
                }
                this._log.Info("Project closed!");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Sets the simulation support.
        /// </summary>
        /// <param name="value"><c>true</c> if the simulation is needed, <c>false</c> otherwise.</param>
        public void SetSimulationSupport(bool value)
        {
            // A value equal to the current one causes no write and no log entry; engineering
            // failures on either the read or the write are wrapped.
            try
            {
                //Check if the value is already set. Set SIM support if it differs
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
        /// Archives the specified project.
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory.</param>
        /// <param name="archiveName">Name of the archive file.</param>
        /// <param name="deleteExistingArchive">Delete an existing archive file.</param>
        /// <returns>
        /// The file path of the ZAP archive file.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">targetDirectoryPath</exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">The directory does not exist.</exception>
        /// <exception cref="System.NotSupportedException">Local sessions cannot be archived.</exception>
        public string Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive)
        {
            // Check target directory path
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
                throw new ArgumentNullException(nameof(targetDirectoryPath));

            // Check archive name length
            if (archiveName.Length > MaxTiaPortalArchiveNameLength)
                throw new ArgumentOutOfRangeException(nameof(archiveName), "The archive name is too long");

            // Check directory
            var directoryInfo = new DirectoryInfo(targetDirectoryPath);
            // archiveName must be non-null, since its Length is read without a check above. The
            // path check uses the name without its extension and runs before the existence check,
            // so an overlong path fails even for a missing directory. Example: C:\Arch joined with
            // Plant gives C:\Arch\Plant, 13 characters, far below the bound.
            if (Path.Combine(directoryInfo.FullName, archiveName).Length > MaxTiaPortalArchivePathLength)
                throw new ArgumentOutOfRangeException(nameof(targetDirectoryPath), "The archive path is too long.");
            if (!directoryInfo.Exists)
                throw new DirectoryNotFoundException($"The directory {targetDirectoryPath} does not exist.");

            // Check directory content
            string archiveDirectory = Path.Combine(directoryInfo.FullName, archiveName);
            // A folder named exactly like the archive, without extension, blocks archiving, even
            // though the archive file itself carries an extension.
            if (Directory.Exists(archiveDirectory))
                throw new InvalidOperationException($"The archive {archiveName} cannot be stored next to a directory with the same name.");

            // Check archive name
            string fileExtension = $".z{_tiaProject.Path.Extension.Substring(1)}";
            // The extension is the project file's own extension with its dot dropped and .z put in
            // front. For a project file ending in .xyz and archive name Plant, the file becomes
            // Plant.zxyz in the target directory.
            string archiveFileName = archiveName + fileExtension;
            string archiveFileFullName = Path.Combine(directoryInfo.FullName, archiveFileName);


            // Check archive file
            if (this._tiaSession == null && File.Exists(archiveFileFullName))
            {
                // Only plain projects reach this branch. An existing file is deleted when
                // deleteExistingArchive is set; otherwise the call logs and throws
                // InvalidOperationException before any engineering call.
                if (deleteExistingArchive)
                {
                    _log.Info("Delete existing archive file: " + archiveFileFullName);
                    File.Delete(archiveFileFullName);
                }
                else 
                {
                    _log.Error("The archive " + archiveFileFullName + " already exists.");
                    throw new InvalidOperationException("The archive " + archiveFileFullName + " already exists.");
                }
                
            }
                

            // Archive project
            try
            {
                // Local sessions throw NotSupportedException from inside the try block. The filter
                // only catches engineering exceptions, so this propagates unwrapped, and any
                // existing archive is left in place.
                if (this._tiaSession != null)
                {
                    throw new NotSupportedException("Local sessions cannot be archived in this API version.");
                }
                else
                {
                    ((Engineering.Project)this._tiaProject).Archive(directoryInfo, archiveFileName, ProjectArchivationMode.DiscardRestorableDataAndCompressed);
                }
                // The archive is written into directoryInfo with
                // ProjectArchivationMode.DiscardRestorableDataAndCompressed. The path returned at
                // the end is the one computed above, not a value reported by the engineering call.
                this._log.Info("Successfully archived project " + archiveFileName);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // The message is logged before wrapping, so the failure is recorded even if the
                // caller handles the exception quietly.
                this._log.Error(ex.Message?.Trim() ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            

            // Return path of archive file
            return archiveFileFullName;
        }

        /// <summary>
        /// Saves the as new project.
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory.</param>
        /// <param name="projectName">New name of the project.</param>
        /// <returns>
        /// The file path of the new project.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">targetDirectoryPath</exception>
        public string SaveAs(string targetDirectoryPath, string projectName)
        {
            // Check target directory path
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
                throw new ArgumentNullException(nameof(targetDirectoryPath));

            // projectName must be non-null. Its length alone is limited first, then the combined
            // path below.
            if(projectName.Length > MaxTiaPortalProjectNameLength)
                throw new ArgumentOutOfRangeException(nameof(projectName), "The project name is too long.");

            var directoryInfo = new DirectoryInfo(targetDirectoryPath);
            // As in Archive, the combined length is checked before the directory's existence, so
            // an overlong path fails first.
            if (Path.Combine(directoryInfo.FullName, projectName).Length > MaxTiaPortalProjectPathLength)
                throw new ArgumentOutOfRangeException(nameof(targetDirectoryPath), "The project path is too long.");
            if (!directoryInfo.Exists)
                throw new DirectoryNotFoundException($"The directory {targetDirectoryPath} does not exist.");

            //check for the same dir is there or not
            string newProjectDir = Path.Combine(directoryInfo.FullName, projectName);
            // The copy gets its own folder named projectName under the target. An existing folder
            // of that name stops the call before any engineering work.
            if (Directory.Exists(newProjectDir))
                throw new InvalidOperationException($"The project {projectName} already exists.");
            // Save project under new name
            try
            {
                // Local sessions raise NotSupportedException here. The filter does not match it,
                // so the caller receives it unwrapped and nothing is logged.
                if (this._tiaSession != null)
                {
                    throw new NotSupportedException("Local sessions cannot be saved as another name in this API version.");
                }
                else
                {
                    ((Engineering.Project)this._tiaProject).SaveAs(new DirectoryInfo(newProjectDir));
                }
                // The returned path is whatever the wrapped project reports after SaveAs, read
                // from _tiaProject rather than built from newProjectDir.
                return this._tiaProject.Path.FullName;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // The wrapped exception is logged with an empty message text and then thrown.
                var connectionException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("", connectionException);
                throw connectionException;
            }
            
        }

        /// <summary>
        /// Export CAx Data.
        /// <para/>The act of opening a TIA project can be resource intensive, longer running events should explicitly be synchronized to reflect the change in state to other components
        /// <para/>Once exported, the TIA project shall be closed.
        /// </summary>
        /// <param name="exportFilePath">Export file path.</param>
        /// <param name="logFilePath">Log file path.</param>
        /// <returns><c>true</c> if ok, <c>false</c> otherwise.</returns>
        /// <exception cref="System.ArgumentNullException">exportFilePath</exception>
        public bool ExportCaxData(string exportFilePath, string logFilePath)
        {
            // Both paths are required: a null, empty or blank value fails with
            // ArgumentNullException before any file check.
            if (string.IsNullOrWhiteSpace(exportFilePath))
                throw new ArgumentNullException(nameof(exportFilePath));

            if (string.IsNullOrWhiteSpace(logFilePath))
                throw new ArgumentNullException(nameof(logFilePath));

            // Get file info
            var fileInfo = new FileInfo(exportFilePath);
            // The export never overwrites. An existing AML file or log file stops the call.
            // Extensions compare case-insensitively, so out.AML and run.LOG are both accepted.
            if (File.Exists(fileInfo.FullName))
                throw new InvalidOperationException($"The AML file {exportFilePath} already exists.");
            if (!fileInfo.Extension.Equals(".aml", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("The file type is not supported.");

            // Get log file info
            var logFileInfo = new FileInfo(logFilePath);
            if (File.Exists(logFileInfo.FullName))
                throw new InvalidOperationException($"The log file {logFilePath} already exists.");
            if (!logFileInfo.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("The file type is not supported.");

            try
            {
                // The bool result of the CaxProvider export is passed back unchanged; only
                // engineering failures are wrapped.
                var caxProvider = this._tiaProject.GetService<CaxProvider>();
                return caxProvider.Export(this._tiaProject, fileInfo, logFileInfo);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var connectionException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("", connectionException);
                throw connectionException;
            }
        }

        /// <summary>
        /// Import cax as data.
        /// <para/>The act of opening a TIA project can be resource intensive, longer running events should explicitly be synchronized to reflect the change in state to other components
        /// </summary>
        /// <param name="importFilePath">Import file path.</param>
        /// <param name="logFilePath">Log file path.</param>
        /// <returns><c>true</c> if ok, <c>false</c> otherwise.</returns>
        /// <exception cref="System.ArgumentNullException">importFilePath</exception>
        /// <exception cref="System.ArgumentNullException">logFilePath</exception>
        public bool ImportCaxData(string importFilePath, string logFilePath)
        {
            if (string.IsNullOrWhiteSpace(importFilePath))
                throw new ArgumentNullException(nameof(importFilePath));

            if (string.IsNullOrWhiteSpace(logFilePath))
                throw new ArgumentNullException(nameof(logFilePath));

            // Get file info
            var fileInfo = new FileInfo(importFilePath);
            // Unlike the export, the AML file must already exist, while the log file must still be
            // new and end in .log.
            if (!File.Exists(fileInfo.FullName))
                throw new FileNotFoundException(null, importFilePath);
            if (!fileInfo.Extension.Equals(".aml", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("The file type is not supported.");

            // Get log file info
            var logFileInfo = new FileInfo(logFilePath);
            if (File.Exists(logFileInfo.FullName))
                throw new InvalidOperationException($"The log file {logFilePath} already exists.");
            if (!logFileInfo.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("The file type is not supported.");

            try
            {
                var caxProvider = this._tiaProject.GetService<CaxProvider>();
                // CaxImportOptions.RetainTiaDevice is fixed here, so callers cannot choose another
                // import option. The provider's bool result is returned as is.
                var caxImportResult = caxProvider.Import(fileInfo, logFileInfo, CaxImportOptions.RetainTiaDevice);

                return caxImportResult;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var connectionException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("", connectionException);
                throw connectionException;
            }
        }

        /// <summary>
        /// Open the topology editor for the project.
        /// </summary>
        public void OpenTopologyEditor()
        {
            try
            {
                // Without the user interface the call does nothing: no log entry and no exception.
                if(_tiaPortalMode == TiaPortalMode.WithUserInterface)
                    this._tiaProject.ShowHwEditor(Engineering.HW.View.Topology);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var connectionException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("", connectionException);
                throw connectionException;
            }
        }

        /// <summary>
        /// Open the network editor for the project.
        /// </summary>
        public void OpenNetworkEditor()
        {
            try
            {
                // Same rule as OpenTopologyEditor: the network view is shown only in
                // WithUserInterface mode.
                if (_tiaPortalMode == TiaPortalMode.WithUserInterface)
                    this._tiaProject.ShowHwEditor(Engineering.HW.View.Network);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var connectionException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("", connectionException);
                throw connectionException;
            }
        }

        /// <summary>
        /// Webs the block generate.
        /// </summary>
        public void WebBlockGenerate()
        {
            
            _log.Info("Web DB generation ......");

            // Only devices directly in _tiaProject.Devices and their top-level items are visited,
            // not the grouped devices that GetAllDevices would also collect.
            foreach (var device in _tiaProject.Devices)
                foreach (var item in device.DeviceItems)
                {
                    if (item.Classification == DeviceItemClassifications.CPU)
                    {
                        try
                        {
                            // The service is fetched before the activation check, so it is
                            // requested even for CPUs whose web server is off.
                            var webUserdefine = item.GetService<WebserverUserDefinedPages>();

                            // The activation flag, HTML directory, default page and application
                            // name are read as untyped attributes of the CPU item and converted to
                            // the types GenerateBlocks expects.
                            if (Convert.ToBoolean(item.GetAttribute("WebserverActivate")))

                            {
                                var HtmlFilesOfferedFromqueryParamtrizer = new DirectoryInfo(Convert.ToString(item.GetAttribute("WebserverHTMLDirectory")));
                                var DefaultHTMLPage = new FileInfo(Convert.ToString(item.GetAttribute("WebserverDefaultHTMLPage")));
                                var HtmlWebappName = Convert.ToString(item.GetAttribute("WebserverApplicationName"));
                                // WebDBGenerateOptions.Override is passed for every active CPU,
                                // and only the log line below reports the result.
                                webUserdefine.GenerateBlocks(HtmlFilesOfferedFromqueryParamtrizer, DefaultHTMLPage, HtmlWebappName, WebDBGenerateOptions.Override);
                                _log.Info($"Web Server UserDefinedPages Blocks Generate :");
                            }

                            else _log.Info($"Warning: Web server is not Activate!");
                        }
                        catch (Exception ex)
                        {

                            // Any exception, not only an engineering one, is logged and ends the
                            // whole method. CPUs after the failing one are not processed, and the
                            // caller sees no exception.
                            _log.Error($"Warning: Web server UserDefinedPages Service :" + ex.Message);
                            return;
                        }

                    }
                }
        }
        /// <summary>
        /// Upgrades the hardware 
        /// </summary>
        public void UpgradeHardware(bool full)
        {
            _log.Info($"Start upgrading the hardware");
            // One HwUpgrader serves every top-level device item of every device returned by
            // GetAllDevices; items nested deeper are not passed to it.
            HwUpgrader hwUpgrader = new HwUpgrader();
            // We iterate over all devices to find the upgradable modules
            foreach (Device device in GetAllDevices())
                foreach (DeviceItem deviceItem in device.DeviceItems)
                {
                    // The safety login runs for each item before its upgrade. Any failure, of any
                    // type, is logged and rethrown as OpennessAccessException, which stops the
                    // loop after earlier items have already been upgraded.
                    try
                    {
                        // Login to safety offline program before upgrade
                        BasicHelper.LoginToSafetyOfflineProgram(_log, deviceItem);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("ERROR: Upgrading the hardware was not possible" + ex.ToString());
                        throw new OpennessAccessException(ex.Message?.Trim());
                    }
                    // A true value for full selects the firmware-and-device-version upgrade; false
                    // limits the upgrade to firmware. Exceptions from either call are not caught
                    // here.
                    if (full)
                    {
                        hwUpgrader.UpgradeHardwareFirmwareAndDeviceVersion(deviceItem);
                    }
                    else
                    {
                        hwUpgrader.UpgradeHardwareFirmwareOnly(deviceItem);
                    }
                }
        }
        /// <summary>
        /// Updates the module description.
        /// </summary>
        public void UpdateModuleDescription()
        {
            
            foreach (Device device in GetAllDevices())
            {
                // Update the module description of all modules that offer the service
                foreach (DeviceItem deviceItem in device.DeviceItems)
                {
                    // Items without the ModuleDescriptionUpdater service are skipped silently.
                    // Items that have it but report CanUpdate false get the start log line and
                    // nothing more.
                    ModuleDescriptionUpdater updater = deviceItem.GetService<ModuleDescriptionUpdater>();
                    if (updater != null)
                    {
                        _log.Info("Start updating ModuleDescription for device:   " + deviceItem.Name);
                        if (updater.CanUpdate)
                        {
                            // A failure is logged for its item and the loop moves on, so one
                            // failing module does not stop the rest, unlike UpgradeHardware.
                            try
                            {
                                updater.UpdateModuleDescription();
                                _log.Info("Upgrade ModuleDescription successful:   " + deviceItem.Name);
                            }
                            catch (Exception ex)
                            {
                                _log.Error("ERROR: Upgrade Module Description failed :" + deviceItem.Name);
                                _log.Error(ex.ToString() ?? "");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets all available plcs.
        /// </summary>
        /// <returns>
        /// List of plc.
        /// </returns>
        public IReadOnlyList<IPlc> GetPlcs()
        {
           
            List<IPlc> plcs = new List<IPlc>();

            try
            {
                // Each device gets two passes: first CPUs that are top-level items, then CPUs one
                // level below the non-CPU items. Deeper CPUs, and children of CPU items, are not
                // searched.
                foreach (Device device in GetAllDevices())
                {
                    //first: try to get plcs on parent level (for every shared plc there is an additional device)
                    foreach (DeviceItem deviceItem in device.DeviceItems.Where(e => e.Classification == DeviceItemClassifications.CPU))
                    {
                        // The parent is cast to Device only for this log line. Any exception in
                        // the walk, of any type, is turned into OpennessAccessException by the
                        // catch below.
                        _log.Info($"Found plc {deviceItem.Name} with parent name {(deviceItem.Parent as Device).Name}");
                        plcs.Add(new Plc(deviceItem));
                    }

                    //second: try to get plcs on children level (for every shared plc there is an additional device)
                    foreach (DeviceItem deviceItem in device.DeviceItems.Where(e => e.Classification != DeviceItemClassifications.CPU))
                    {
                        foreach (DeviceItem child in deviceItem.DeviceItems.Where(e => e.Classification == DeviceItemClassifications.CPU))
                            plcs.Add(new Plc(child));
                    }

                }

            }
            catch (Exception ex)
            {
                _log.Error($"Error while getting plcs :{ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            // The list is returned as a read-only view. A project without CPUs yields an empty
            // list, not null.
            return plcs.AsReadOnly();
        }

        /// <summary>
        /// Gets the hmis.
        /// </summary>
        /// <returns>List of hmis.</returns>
        public IReadOnlyList<IHmi> GetHmis()
        {
            
            var hmis = new List<Hmi>();

            try
            {
               

                // Works like GetPlcs with IsHmi as the test: first every top-level item, then
                // every child of every top-level item, with no item excluded from the second pass.
                foreach (Device device in GetAllDevices())
                {
                    //first: try to get HMIs on parent level (for every shared PLC there is an additional device)
                    foreach (DeviceItem deviceItem in device.DeviceItems)
                    {
                        HmiType hmiType;
                        if (IsHmi(deviceItem, out hmiType))
                        {
                            _log.Info($"Found hmi {deviceItem.Name} with parent name {(deviceItem.Parent as Device).Name}");
                            // The HmiType that IsHmi found is passed into the Hmi wrapper, so the
                            // wrapper knows whether HmiSoftware or HmiTarget was found.
                            hmis.Add(new Hmi(deviceItem, hmiType));
                        }
                    }

                    //second: try to get HMIs on children level (for every shared PLC there is an additional device)
                    foreach (DeviceItem deviceItem in device.DeviceItems)
                    {
                        foreach (DeviceItem child in deviceItem.DeviceItems)
                        {
                            HmiType hmiType;
                            if (IsHmi(child, out hmiType))
                                hmis.Add(new Hmi(child, hmiType));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error while getting HMIs :{ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return hmis.AsReadOnly();
        }

        /// <summary>
        /// Gets the ApplicationTests.
        /// </summary>
        /// <returns>List of ApplicationTests.</returns>
        public IReadOnlyList<IApplicationTest> GetApplicationTests()
        {

            var result = new List<ApplicationTest>();

            try
            {
                var testSuiteService = this._tiaProject.GetService<TestSuiteService>();
                // A project without TestSuiteService returns an empty list instead of failing.
                if (testSuiteService != null)
                {
                    // The group list holds only the one composition added below; the nested loop
                    // would take further compositions without change.
                    var testCaseGroups = new List<Engineering.TestSuite.ApplicationTest.TestCaseComposition>(16);

                    testCaseGroups.Add(testSuiteService.ApplicationTestGroup.TestCases);

                    foreach (var testCases in testCaseGroups)
                    {
                        foreach (var testCase in testCases)
                        {
                            result.Add(new ApplicationTest(testCase));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error while getting application tests :{ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            // The List<ApplicationTest> is returned through the IReadOnlyList<IApplicationTest>
            // interface without a read-only wrapper, unlike GetPlcs and GetHmis.
            return result;
        }

        /// <summary>
        /// Gets the SystemTests.
        /// </summary>
        /// <returns>List of SystemTests.</returns>
        public IReadOnlyList<ISystemTest> GetSystemTests()
        {

            var result = new List<SystemTest>();

            try
            {
                var testSuiteService = this._tiaProject.GetService<TestSuiteService>();
                // Same pattern as GetApplicationTests, reading SystemTestGroup.SystemTestCases; no
                // service means an empty result.
                if (testSuiteService != null)
                {
                    var testCaseGroups = new List<Engineering.TestSuite.SystemTest.SystemTestCaseComposition>(16);

                    testCaseGroups.Add(testSuiteService.SystemTestGroup.SystemTestCases);

                    foreach (var testCases in testCaseGroups)
                    {
                        foreach (var testCase in testCases)
                        {
                            result.Add(new SystemTest(testCase));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error while getting System tests :{ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return result;
        }

        /// <summary>
        /// Gets the RuleSets.
        /// </summary>
        /// <returns>List of RuleSets.</returns>
        public IReadOnlyList<IRuleSet> GetRuleSets()
        {

            var result = new List<RuleSet>();

            try
            {
                var testSuiteService = this._tiaProject.GetService<TestSuiteService>();
                // Same pattern again over StyleGuideGroup.RuleSets. Each engineering RuleSet is
                // wrapped in this assembly's RuleSet type.
                if (testSuiteService != null)
                {
                    var ruleSetGroups = new List<Engineering.TestSuite.StyleGuide.RuleSetComposition>(16);

                    ruleSetGroups.Add(testSuiteService.StyleGuideGroup.RuleSets);

                    foreach (var ruleSets in ruleSetGroups)
                    {
                        foreach (Engineering.TestSuite.StyleGuide.RuleSet ruleSet in ruleSets)
                        {
                            result.Add(new RuleSet(ruleSet));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error while getting RuleSets :{ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return result;
        }

        /// <summary>
        /// Gets the project library.
        /// </summary>
        /// <returns>The library as wrapper.</returns>
        public IProjectLibrary GetProjectLibrary()
        {
            try
            {
                // Each call creates a new wrapper around the same engineering ProjectLibrary
                // object.
                return new ProjectLibrary(this._tiaProject.ProjectLibrary);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Generates all SiVArc Symbols
        /// </summary>
        public void SiVArcFunctionGenerate()
        {
            try
            {
                var project =this._tiaProject as ProjectBase;

                var plcs = new List<string>();
                var hmis = new List<string>();

                this._log.Info("Start SiVArc generation");

                // Search for all plc's and hmi's

                foreach (var device in project.Devices)
                {
                    // Only top-level devices are scanned. Each device contributes at most one PLC
                    // and one HMI, decided by the first of its items that carries a
                    // SoftwareContainer.
                    var plc = GetPlcSoftware(device);

                    if (plc is object)
                    {
                        // PLCs are listed by software name but HMIs by device name; these two
                        // lists are the arguments later handed to Sivarc.Generate.
                        plcs.Add(plc.Name);
                    }

                    var hmi = GetHmiTarget(device);

                    if (hmi is object)
                    {
                        hmis.Add(device.Name);
                    }
                }
                


                // If plc and hmi not found , no SiVArc symbols are generated
                if (hmis.Count > 0 & plcs.Count > 0)
                {
                    
                    //check to avoid null reference exception
                    var sivarc = project?.GetService<Sivarc>();

                    // Generation needs at least one HMI, at least one PLC and the Sivarc service.
                    // A missing service is logged as an error, and the method still returns
                    // normally.
                    if (sivarc is object)
                    {
                        this._log.Info("HMI's: " + string.Join(", ", hmis));
                        this._log.Info("PLC's: " + string.Join(", ", plcs));

                        // Functions and DataBlocks are the generation options combined here for
                        // every call.
                        sivarc.Generate(hmis, plcs, GenerationOptions.None | GenerationOptions.Functions | GenerationOptions.DataBlocks);
                    }

                    else
                    {
                        this._log.Error("SiVArc is not available");
                    }
                }
                else
                {
                    // No HMI or no PLC leads only to a warning, so callers get no exception that
                    // would tell this outcome apart from a successful generation.
                    this._log.Warn($"Warning: SiVArc generate failed, No HMI or PLC Devices are available");
                }
                
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                this._log.Error($"Error SiVArc generation :{ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Enable or Disable Virtual Plc Support in project.
        /// </summary>
        /// <param name="value">true if Virtual Plc support is needed false otherwise.</param>
        public void SetVirtualPlcSupport(bool value)
        {
            try
            {
                // The filter below does not match NotSupportedException, so it reaches the caller
                // unwrapped and is not logged.
                throw new NotSupportedException("The method is not supported in this API version.");
            }

            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                this._log.Error(ex.Message ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Imports the UMAC/UMC configuration file with secret from argument or from environment variable.
        /// </summary>
        /// <param name="importFilePath">File path.</param>
        /// <param name="secret">Reads secret from this argument, if defined.</param>
        /// <param name="secretEnvValueName">Reads secret from environment variable, if defined.</param>
        /// <returns>The return code of the import.</returns>
        public ReturnCode ImportUmacUmcConfig(string importFilePath, string secret = null, string secretEnvValueName = null)
        {
            // The result starts as AnErrorOccured and becomes Successful only after the helper
            // import returns. Every exception, including those from the argument checks below, is
            // caught, logged and reported through this code instead of being thrown.
            var rc = ReturnCode.AnErrorOccured;
            try
            {
                // Determine secret
                string importedSecret = null;
                // If argument password is not defined, read secret from environment variable
                if (String.IsNullOrEmpty(secret) && !String.IsNullOrEmpty(secretEnvValueName))
                {
                    // The environment variable is read only when no secret argument is given and a
                    // variable name is. An empty or missing value is logged and leaves the secret
                    // null, and the import still goes ahead.
                    _log.Info("Read secret from environment variable: " + secretEnvValueName);
                    var env = Environment.GetEnvironmentVariable(secretEnvValueName);
                    if (String.IsNullOrEmpty(env))
                    {
                        _log.Error("No value found in " + secretEnvValueName);
                    }
                    else
                    {
                        importedSecret = env;
                    }
                }
                // The argument secret is used whenever it is supplied and takes precedence over
                // the environment variable.
                if (!String.IsNullOrEmpty(secret))
                {
                    _log.Info("Set secret...");
                    importedSecret = secret;
                }

                // Check import file
                if (string.IsNullOrWhiteSpace(importFilePath))
                    throw new ArgumentNullException(nameof(importFilePath));
                // These checks run after the secret lookup, so a bad path still produces the
                // environment log lines before it fails.
                if (!File.Exists(importFilePath))
                    throw new FileNotFoundException(null, importFilePath);

                var umacConfigurator = _tiaProject.GetService<UmacConfigurator>();
                var umcConfigurator = _tiaProject.GetService<UmcServerConfigurator>();
                // If either configurator service is missing, nothing is imported and
                // AnErrorOccured is returned without a log entry.
                if (umacConfigurator != null && umcConfigurator != null)
                {
                    
                    // The helper receives the name-keyed UMAC devices from GetAllUmacDevices. A
                    // duplicate device name there throws, and the call ends up returning
                    // AnErrorOccured.
                    var umacDevices = GetAllUmacDevices();
                    var helper = new UmcUmacHelper(umacConfigurator, umcConfigurator, _tiaProject, umacDevices);
                    helper.Import(importFilePath, importedSecret);
                    rc = ReturnCode.Successful;
                }

            }
            catch (Exception ex)
            {
                // The OpennessAccessException is built only so it can be logged; it is not thrown.
                var connectionException  = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", connectionException);
                rc = ReturnCode.AnErrorOccured;
            }

            return rc;
        }

        /// <summary>
        /// Exports the umc xml file.
        /// </summary>
        /// <param name="exportFilePath">Export file path (xml)</param>
        public void ExportUmacUmcConfig(string exportFilePath)
        {
            try
            {
                // The argument check is inside the try, but ArgumentNullException does not match
                // the filter, so it reaches the caller unchanged.
                if (string.IsNullOrWhiteSpace(exportFilePath))
                    throw new ArgumentNullException(nameof(exportFilePath));

                var umacConfigurator = _tiaProject.GetService<UmacConfigurator>();
                var umcConfigurator = _tiaProject.GetService<UmcServerConfigurator>();

                // When either configurator service is missing, the call does nothing and logs
                // nothing.
                if (umacConfigurator != null && umcConfigurator != null)
                {
                    var umacDevices = GetAllUmacDevices();
                    var helper = new UmcUmacHelper(umacConfigurator, umcConfigurator, _tiaProject, umacDevices);

                    // The target folder is created when needed. A path whose directory part comes
                    // back null, such as a bare root, throws InvalidOperationException, which also
                    // passes the filter unwrapped.
                    Directory.CreateDirectory(Path.GetDirectoryName(exportFilePath) ?? throw new InvalidOperationException());

                    // Delete, if file already exists
                    if (File.Exists(exportFilePath))
                        File.Delete(exportFilePath);

                    // By this point any file already at the path has been removed above, so the
                    // helper writes a fresh file.
                    helper.Export(exportFilePath);
                }

            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var connectionException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("", connectionException);
                throw connectionException;
            }
        }

        /// <summary>
        /// Exports the password policy json file.
        /// </summary>
        /// <param name="exportFilePath">Export file path (json)</param>
        public void ExportPasswordPolicy(string exportFilePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(exportFilePath))
                    throw new ArgumentNullException(nameof(exportFilePath));

                var passwordPolicyConfigurator = _tiaProject.GetService<PasswordPolicyConfigurator>();
                var plcPasswordPolicy = _tiaProject.GetService<PlcPasswordPolicyService>();
                var legacyPlcPasswordPolicy = _tiaProject.GetService<LegacyPlcPasswordPolicyService>();

                // All three services must be present; otherwise a warning is logged and no file is
                // written.
                if (passwordPolicyConfigurator != null && plcPasswordPolicy != null && legacyPlcPasswordPolicy != null)
                {
                    _log.Info("Start exporting Password Policy...");
                    var passwordPolicy = new PasswordPolicyDefinition();

                    // The runtime-and-engineering settings are copied field by field from the
                    // PasswordPolicyConfigurator into the serializable definition;
                    // ImportPasswordPolicy reads back these same fields.
                    passwordPolicy.SettingsRuntimeAndEngineering.MinimumLength = passwordPolicyConfigurator.MinimumLength;
                    passwordPolicy.SettingsRuntimeAndEngineering.MinimumNumericCharacterLength = passwordPolicyConfigurator.MinimumNumericCharacterLength;
                    passwordPolicy.SettingsRuntimeAndEngineering.MinimumSpecialCharacterLength = passwordPolicyConfigurator.MinimumSpecialCharacterLength;
                    passwordPolicy.SettingsRuntimeAndEngineering.IncludesLowerCaseAndUpperCaseCharacters = passwordPolicyConfigurator.IncludesLowerCaseAndUpperCaseCharacters;
                    passwordPolicy.SettingsRuntimeAndEngineering.MinimumUserPasswordsBlockedForReuse = passwordPolicyConfigurator.MinimumUserPasswordsBlockedForReuse;
                    passwordPolicy.SettingsRuntimeAndEngineering.EnablePasswordAging = passwordPolicyConfigurator.EnablePasswordAging;
                    passwordPolicy.SettingsRuntimeAndEngineering.PasswordValidity = passwordPolicyConfigurator.PasswordValidity;
                    passwordPolicy.SettingsRuntimeAndEngineering.PasswordValidityPrewarningTime = passwordPolicyConfigurator.PasswordValidityPrewarningTime;

                    // The SettingsS71200And1500Plcs group carries only the enabled flag, while the
                    // legacy group also carries the length and character rules.
                    passwordPolicy.SettingsS71200And1500Plcs.PasswordPolicyEnabled = plcPasswordPolicy.PasswordPolicyEnabled;

                    passwordPolicy.SettingsLegacyPlcs.PasswordPolicyEnabled = legacyPlcPasswordPolicy.PasswordPolicyEnabled;
                    passwordPolicy.SettingsLegacyPlcs.MinimumLength = legacyPlcPasswordPolicy.MinimumLength;
                    passwordPolicy.SettingsLegacyPlcs.MinimumNumericCharacterLength = legacyPlcPasswordPolicy.MinimumNumericCharacterLength;
                    passwordPolicy.SettingsLegacyPlcs.MinimumSpecialCharacterLength = legacyPlcPasswordPolicy.MinimumSpecialCharacterLength;
                    passwordPolicy.SettingsLegacyPlcs.IncludesLowerCaseAndUpperCaseCharacters = legacyPlcPasswordPolicy.IncludesLowerCaseAndUpperCaseCharacters;

                    Directory.CreateDirectory(Path.GetDirectoryName(exportFilePath) ?? throw new InvalidOperationException());

                    // Delete, if file already exists
                    if (File.Exists(exportFilePath))
                        File.Delete(exportFilePath);

                    // BasicHelper.WriteJson serializes the definition into the path just cleared,
                    // after the folder has been created.
                    BasicHelper.WriteJson(exportFilePath, passwordPolicy);

                    _log.Info("Successfully exported Password Policy to: " + exportFilePath);
                }
                else
                {
                    _log.Warn("Some of the Password Policy Services is not available on this project");
                }

            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Imports the password policy json file.
        /// </summary>
        /// <param name="importFilePath">Import file path (json)</param>
        public void ImportPasswordPolicy(string importFilePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(importFilePath))
                    throw new ArgumentNullException(nameof(importFilePath));

                // The file must exist before any service is queried, so a missing file fails
                // without touching the project.
                if (!File.Exists(importFilePath))
                    throw new FileNotFoundException(null, importFilePath);

                var passwordPolicyConfigurator = _tiaProject.GetService<PasswordPolicyConfigurator>();
                var plcPasswordPolicy = _tiaProject.GetService<PlcPasswordPolicyService>();
                var legacyPlcPasswordPolicy = _tiaProject.GetService<LegacyPlcPasswordPolicyService>();

                if (passwordPolicyConfigurator != null && plcPasswordPolicy != null && legacyPlcPasswordPolicy != null)
                {
                    _log.Info($"Start importing Password Policy from: {importFilePath}");

                    // The whole file is read into a PasswordPolicyDefinition before any setting
                    // changes, so a read failure leaves the project as it was.
                    var passwordPolicy = BasicHelper.ReadJson<PasswordPolicyDefinition>(importFilePath);

                    // Reset to default values
                    passwordPolicyConfigurator.MinimumLength = 32;
                    passwordPolicyConfigurator.MinimumNumericCharacterLength = 0;
                    passwordPolicyConfigurator.MinimumSpecialCharacterLength = 0;

                    // Each value from the file then overwrites the fixed values just written, in
                    // this order. If one assignment throws, the earlier ones stay applied and the
                    // later fields keep the fixed or previous values.
                    passwordPolicyConfigurator.MinimumLength = passwordPolicy.SettingsRuntimeAndEngineering.MinimumLength;
                    passwordPolicyConfigurator.MinimumNumericCharacterLength = passwordPolicy.SettingsRuntimeAndEngineering.MinimumNumericCharacterLength;
                    passwordPolicyConfigurator.MinimumSpecialCharacterLength = passwordPolicy.SettingsRuntimeAndEngineering.MinimumSpecialCharacterLength;
                    passwordPolicyConfigurator.IncludesLowerCaseAndUpperCaseCharacters = passwordPolicy.SettingsRuntimeAndEngineering.IncludesLowerCaseAndUpperCaseCharacters;
                    passwordPolicyConfigurator.MinimumUserPasswordsBlockedForReuse = passwordPolicy.SettingsRuntimeAndEngineering.MinimumUserPasswordsBlockedForReuse;
                    passwordPolicyConfigurator.EnablePasswordAging = passwordPolicy.SettingsRuntimeAndEngineering.EnablePasswordAging;
                    passwordPolicyConfigurator.PasswordValidity = passwordPolicy.SettingsRuntimeAndEngineering.PasswordValidity;
                    passwordPolicyConfigurator.PasswordValidityPrewarningTime = passwordPolicy.SettingsRuntimeAndEngineering.PasswordValidityPrewarningTime;

                    // The PlcPasswordPolicyService takes only the enabled flag from the file.
                    plcPasswordPolicy.PasswordPolicyEnabled = passwordPolicy.SettingsS71200And1500Plcs.PasswordPolicyEnabled;

                    // Reset to default values
                    legacyPlcPasswordPolicy.PasswordPolicyEnabled = true;
                    // The legacy service follows the same fixed-then-file sequence. Its enabled
                    // flag is forced true first and taken from the file last of all, after the
                    // length and character rules.
                    legacyPlcPasswordPolicy.MinimumLength = 8;
                    legacyPlcPasswordPolicy.MinimumNumericCharacterLength = 0;
                    legacyPlcPasswordPolicy.MinimumSpecialCharacterLength = 0;

                    legacyPlcPasswordPolicy.MinimumLength = passwordPolicy.SettingsLegacyPlcs.MinimumLength;
                    legacyPlcPasswordPolicy.MinimumNumericCharacterLength = passwordPolicy.SettingsLegacyPlcs.MinimumNumericCharacterLength;
                    legacyPlcPasswordPolicy.MinimumSpecialCharacterLength = passwordPolicy.SettingsLegacyPlcs.MinimumSpecialCharacterLength;
                    legacyPlcPasswordPolicy.IncludesLowerCaseAndUpperCaseCharacters = passwordPolicy.SettingsLegacyPlcs.IncludesLowerCaseAndUpperCaseCharacters;
                    legacyPlcPasswordPolicy.PasswordPolicyEnabled = passwordPolicy.SettingsLegacyPlcs.PasswordPolicyEnabled;


                    _log.Info("Successfully imported Password Policy");
                }
                else
                {
                    _log.Warn("Some of the Password Policy Services is not available on this project");
                }

            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Get all devices from project recursively.
        /// </summary>
        /// <returns>List of all devices</returns>
        private List<Device> GetAllDevices()
        {
            // Collects devices from three places: the project's own Devices, every DeviceUserGroup
            // at any depth, and the ungrouped-devices group. The result keeps whatever the three
            // sources return, without removing repeats.
            var result = new List<Device>();
            result.AddRange(this._tiaProject.Devices);
            // An explicit stack walks nested groups depth-first without recursion. Example: top
            // groups A and B are pushed in that order, so B is popped first, its subgroup B1 is
            // pushed and popped next, and A's devices come after B1's.
            var stack = new Stack<DeviceUserGroup>();
            foreach (DeviceUserGroup userGroup in this._tiaProject.DeviceGroups)
            {
                stack.Push(userGroup);
            }

            while (stack.Any())
            {
                var ug = stack.Pop();
                result.AddRange(ug.Devices);

                foreach (DeviceUserGroup userGroup in ug.Groups)
                {
                    stack.Push(userGroup);
                }
            }

            // Ungrouped devices are appended last, after all grouped ones.
            result.AddRange(this._tiaProject.UngroupedDevicesGroup.Devices);

            return result;
        }

        /// <summary>
        /// Get all UmacDevices.
        /// </summary>
        /// <returns>Dictionary List of device name and all umac devices.</returns>
        private Dictionary<string, UmacDevice> GetAllUmacDevices()
        {
            // Keys are device names. Dictionary.Add throws ArgumentException if two qualifying
            // devices share a name, which ends the calling UMAC import or export.
            var result = new Dictionary<string, UmacDevice>();
            foreach (Device device in GetAllDevices())
            {
                // Devices without the UmacDevice service are skipped, and so are those that
                // IsUmacDevice rejects.
                UmacDevice umacDevice = device.GetService<UmacDevice>();

                // Working Copy Devices only
                if (umacDevice != null && IsUmacDevice(device, umacDevice))
                {
                    result.Add(device.Name, umacDevice);
                }
            }

            return result;
        }

        /// <summary>
        /// Determines whether the specified device and umac device is a umac device.
        /// </summary>
        /// <param name="device">The device to check.</param>
        /// <param name="umacDevice">The umac device to check.</param>
        /// <returns><c>true</c> if is umac device, <c>false</c> otherwise.</returns>
        private bool IsUmacDevice(Device device, UmacDevice umacDevice)
        {
            // Returns true as soon as a top-level item, or one of its direct children, has a
            // SoftwareContainer while the UmacDevice lists at least one available device function
            // right. The rights count does not depend on the item, so with zero rights every
            // device gives false.
            foreach (DeviceItem deviceItem in device.DeviceItems)
            {
                // CPU & HMI
                var deviceItemServiceContainer = deviceItem.GetService<SoftwareContainer>();
                if (deviceItemServiceContainer != null && umacDevice.AvailableDeviceFunctionRights.Count > 0)
                {
                    return true;
                }

                foreach (DeviceItem subDeviceItem in deviceItem.DeviceItems)
                {
                    // HMI
                    var subDeviceItemServiceContainer = subDeviceItem.GetService<SoftwareContainer>();
                    if (subDeviceItemServiceContainer != null && umacDevice.AvailableDeviceFunctionRights.Count > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Determines whether the specified device item is a hmi, if yes: HmiUnified or Hmi.
        /// </summary>
        /// <param name="deviceItem">The device item to check.</param>
        /// <param name="type">If device item is hmi, the type of it, out value.</param>
        /// <returns><c>true</c> if hmi, <c>false</c> otherwise.</returns>
        private bool IsHmi(DeviceItem deviceItem, out HmiType type)
        {
            // Only the item's own SoftwareContainer is inspected, and HmiSoftware is tested before
            // HmiTarget. On false, type is still set to Hmi because an out parameter must be
            // assigned, and callers ignore it then.
            var serviceContainer = deviceItem.GetService<SoftwareContainer>();
            if (serviceContainer != null)
            {
                var software = serviceContainer.Software;

                if (software is HmiSoftware)
                {
                    type = HmiType.HmiUnified;
                    return true;
                }

                if (software is HmiTarget)
                {
                    type = HmiType.Hmi;
                    return true;
                }
            }

            type = HmiType.Hmi;
            return false;
        }

        /// <summary>
        /// Returns the hmi targets of a device.
        /// </summary>
        /// <param name="device">Device.</param>
        /// <returns>HmiTarget.</returns>
        private HmiTarget GetHmiTarget(Device device)
        {
            // The first item with a SoftwareContainer decides. Its software is returned if it is
            // an HmiTarget and null otherwise, even when a later item holds one.
            foreach (DeviceItem deviceItem in device.DeviceItems)
            {
                var serviceContainer = deviceItem.GetService<SoftwareContainer>();
                if (serviceContainer != null)
                {
                    return serviceContainer.Software as HmiTarget;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the plc softwares of a device.
        /// </summary>
        /// <param name="device">Device.</param>
        /// <returns>PlcSoftware.</returns>
        private PlcSoftware GetPlcSoftware(Device device)
        {
            // Same first-container rule as GetHmiTarget. A device whose first software container
            // holds HMI software yields null here, whatever its later items hold.
            foreach (DeviceItem deviceItem in device.DeviceItems)
            {
                var serviceContainer = deviceItem.GetService<SoftwareContainer>();
                if (serviceContainer != null)
                {
                    return serviceContainer.Software as PlcSoftware;
                }
            }

            return null;
        }

        /// <summary>
        /// Deletes this instance and the project.
        /// 
        /// </summary>
        public void Delete()
        {
            try
            {
                            
                // The folder is taken from the project path before closing. Then the project or
                // session is closed, the folder is removed with all its contents, and the wrapper
                // is marked disposed.
                DirectoryInfo directoryInfo = null;

                //Local session
                if (_tiaSession != null)
                {
                
                    //Get the directory info
                    directoryInfo = _tiaSession.Project.Path.Directory;

                    //Close the Local session
                    _tiaSession.Close();
                
                }
                else
                {

                    //Get the directory info
                    directoryInfo = _tiaProject.Path.Directory;

                    //Close the Project
                    ((Engineering.Project)_tiaProject).Close();

                }

                //remove project folder (delete session or project)
                if(directoryInfo is not null)
                    directoryInfo.Delete(true);

                // This runs only when the close and the folder delete succeeded. A file-system
                // error from the delete is not an engineering exception, so it reaches the caller
                // unwrapped.
                Dispose();

            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                this._log.Error(ex.Message ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Start transaction.
        /// </summary>
        /// <param name="undoText">Undo text.</param>
        /// <param name="dialogText">Dialog text.</param>
        public void StartTransaction(string undoText, string dialogText)
        {
            // A second call while both fields are set only logs a warning. The texts passed this
            // time are ignored and the open transaction continues.
            if (this._exclusiveAccess != null && this._transaction != null)
            {
                this._log.Warn("The project is already in transaction");
                return;
            }

            // Get default values
            if (string.IsNullOrEmpty(undoText)) undoText = "TiaScriptingUndo";
            // A null or empty text falls back to a fixed default, separately for the undo entry
            // and for the access dialog.
            if (string.IsNullOrEmpty(dialogText)) dialogText = "TiaScriptingAccess";

            // The portal lookup is outside the try, so its failures are not wrapped or logged
            // here.
            TiaPortal portal = BasicHelper.GetParentPortal(this._tiaProject);
            try
            {
                // Get exclusive access
                this._exclusiveAccess = portal.ExclusiveAccess(dialogText);
                // If creating the transaction fails, the exclusive access is released again and
                // _exclusiveAccess is cleared.
                this._transaction = this._exclusiveAccess.Transaction(this._tiaProject, undoText);

            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Disposing the exclusive access releases the portal again when Transaction
                // failed; _transaction is left untouched.
                this._exclusiveAccess?.Dispose();
                this._exclusiveAccess = null;
                var connectionException = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error("", connectionException);
                throw connectionException;
            }
        }

        /// <summary>
        /// End transaction.
        /// </summary>
        /// <param name="rollback">if set to <c>true</c> [rollback].</param>
        public void EndTransaction([Optional] bool rollback)
        {
            // [Optional] makes rollback default to false for callers that omit it, and false means
            // commit.
            if (this._exclusiveAccess != null && this._transaction != null)
            {
                TiaPortal portal = BasicHelper.GetParentPortal(this._tiaProject);
                // With rollback false, CommitOnDispose marks the transaction so that disposing it
                // keeps the changes. With rollback true it is disposed unmarked and its changes
                // are discarded. The transaction is disposed before the exclusive access that
                // created it.
                try
                {
                    // Save transaction
                    if (!rollback) this._transaction.CommitOnDispose();

                    // Close transaction
                    this._transaction.Dispose();

                    this._exclusiveAccess.Dispose();

                    // The fields are cleared only after both disposals succeed. If one throws,
                    // they stay set and the project still counts as in a transaction.
                    this._transaction = null;
                    this._exclusiveAccess = null;
                }
                catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
                {
                    var connectionException = new OpennessAccessException(ex.Message?.Trim());
                    this._log.Error("", connectionException);
                    throw connectionException;
                }
            }
            else
            {
                // Ending when no transaction is open is not an error, only a warning.
                this._log.Warn("The project is not in transaction");
                return;
            }
        }

        /// <summary>
        /// Update transaction.
        /// </summary>
        /// <param name="dialogText">Dialog text.</param>
        public void UpdateTransaction(string dialogText)
        {
            if (this._exclusiveAccess != null && this._transaction != null)
            {
                try
                {
                    // An empty dialogText leaves the text unchanged and logs the same warning as
                    // the no-transaction case, even though a transaction is open.
                    if (!string.IsNullOrEmpty(dialogText))
                    {
                        // Change access message
                        this._exclusiveAccess.Text = dialogText;
                    }
                    else this._log.Warn("The project is not in transaction");
                }
                catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
                {
                    var connectionException = new OpennessAccessException(ex.Message?.Trim());
                    this._log.Error("", connectionException);
                    throw connectionException;
                }
            }
            else
            {
                this._log.Warn("The project is not in transaction");
            }
        }


        /// <summary>
        /// Checks if the current session is local session.
        /// </summary>
        /// <returns><c>true</c> if is Local Session, <c>false</c> otherwise.</returns>
        public bool IsLocalSession()
        {
            try
            {
                // The answer depends only on whether a session was supplied at construction; no
                // engineering object is queried.
                if (this._tiaSession != null)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

        }

        #endregion

        #region DISPOSE

        /// <summary>
        /// Method to clean up handle object inside current object
        /// </summary>
        /// <param name="disposing"></param>
        protected void Dispose(bool disposing)
        {
            // Only the flag is set. No engineering object is closed or released here, so disposal
            // alone does not close the project.
            if (!this._disposed)
            {
                this._disposed = true;
            }
        }

        /// <summary>
        /// Dispose method. 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization stops the finalizer from running Dispose(false) later for
            // an object already disposed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///Finalizer 
        /// </summary>
        ~Project()
        {
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// Commits open transactions, if present, and closes the session.
        /// </summary>
        /// <param name="commitMessage"></param>
        /// <returns>Revision number of committed session changes. -1 if the project is not a local session.</returns>
        public int CommitAndClose(string commitMessage)
        {
            try
            {
                // -1 stays the result for plain projects, where no commit takes place.
                int result = -1;

                // A message is required even for a plain project, where it is not used.
                if (string.IsNullOrWhiteSpace(commitMessage))
                    throw new ArgumentNullException(nameof(commitMessage));

                if (this._tiaSession != null)
                {
                    // CloseAndCommit commits and closes the session in one call and returns the
                    // revision number, which is logged and then returned.
                    result = this._tiaSession.CloseAndCommit(commitMessage);
                    this._log.Info($"Revision number: {result}, Commited message: {commitMessage}");
                }
                else
                {
                    ((Engineering.Project)this._tiaProject).Close();
                }

                // For a plain project the close happens without any commit step, and -1 is
                // returned; Dispose is not called on either branch.
                this._log.Info("Project closed!");
                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
    }
}
