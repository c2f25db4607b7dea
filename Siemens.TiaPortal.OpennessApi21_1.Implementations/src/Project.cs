/*
 * Wraps one open TIA Portal project behind the IProject contract. The project is held either alone
 * or together with a local multiuser session, and it offers saving, archiving and deleting,
 * device, PLC and HMI lookup, CAX, UMAC/UMC, password policy, project text and test suite import
 * and export, and transactions. When the session field is set, save, close, commit and delete go
 * through the session and archiving and save-as are refused. Otherwise the project object is cast
 * to a plain project and called directly. Device-wide operations mostly share the GetAllDevices
 * walk over top-level, grouped and ungrouped devices, while WebBlockGenerate and
 * SiVArcFunctionGenerate read only the top-level device list. StartTransaction must come before
 * UpdateTransaction and EndTransaction, which share the exclusive access and transaction fields.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Cax;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.HW.Utilities;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SiVArc;
using Siemens.Engineering.Security;
using Siemens.Engineering.TestSuite;
using Siemens.Engineering.TestSuite.ApplicationTest;
using Siemens.Engineering.TestSuite.StyleGuide;
using Siemens.Engineering.TestSuite.SystemTest;
using Siemens.Engineering.Umac;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization.PasswordPolicySettings;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using LegacyPlcPasswordPolicyService = Siemens.Engineering.Security.LegacyPlcPasswordPolicyService;
using PlcPasswordPolicyService = Siemens.Engineering.Security.PlcPasswordPolicyService;

// ReSharper disable once CheckNamespace
// ReSharper disable once RedundantNameQualifier
namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Implements the API to work with TIA Portal projects.
    /// </summary>
    public sealed class Project : BaseScripting, IProject
    {
        /// <summary>
        /// Set by Dispose(bool) on its first call; that method's own guard is the only place that
        /// reads it.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Upper bound for projectName in SaveAs. A name of 94 characters passes and one of 95
        /// characters is rejected before any path is built.
        /// </summary>
        private const int MaxTiaPortalProjectNameLength = 94;
        /// <summary>
        /// Upper bound for the directory's full path combined with the project name in SaveAs. It
        /// counts only that folder path, not the files TIA Portal later creates inside it.
        /// </summary>
        private const int MaxTiaPortalProjectPathLength = 143;

        /// <summary>
        /// Upper bound for archiveName in Archive. It is checked on the bare name, before the
        /// archive extension is appended.
        /// </summary>
        private const int MaxTiaPortalArchiveNameLength = 88;
        /// <summary>
        /// Upper bound for the directory's full path combined with the bare archive name. The
        /// appended archive extension is not part of the count, so the final file path can be a few
        /// characters longer than this value.
        /// </summary>
        private const int MaxTiaPortalArchivePathLength = 251;

        /// <summary>
        /// Exclusive access opened by StartTransaction. While both this field and _transaction are
        /// non-null, the project counts as being in a transaction, and UpdateTransaction and
        /// EndTransaction act only in that state.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ExclusiveAccess _exclusiveAccess;

        /// <summary>
        /// Transaction created from _exclusiveAccess. EndTransaction disposes it before the
        /// exclusive access and then clears both fields together.
        /// </summary>
        private Transaction _transaction;

        /// <summary>
        /// Local multiuser session, or null when the project was opened directly. Its presence
        /// alone decides the branch taken by Save, Close, Archive, SaveAs, Delete, IsLocalSession
        /// and CommitAndClose.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Multiuser.LocalSession _tiaSession;

        /// <summary>
        /// The wrapped project, never null after construction. For a directly opened project, save,
        /// close, archive and save-as cast it to Siemens.Engineering.Project, so in that mode it
        /// must be such an object.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ProjectBase _tiaProject;

        /// <summary>
        /// Logger used by every method in this class; the constructor also hands a logger for the
        /// same type to the base class.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(Project));

        /// <summary>
        /// Initializes a new instance of the <see cref="Project"/> class that corresponds to the specified Siemens TIA Portal <paramref name="tiaSession"/>.
        /// </summary>
        /// <param name="tiaSession">The Siemens TIA Portal session instance.</param>
        /// <param name="tiaProject">The Siemens TIA Portal project instance.</param>
        internal Project(Siemens.Engineering.Multiuser.LocalSession tiaSession, ProjectBase tiaProject) : base(tiaProject, LogManager.GetLogger(typeof(Project)))
        {
            // The session may be null. It is stored as given and never replaced, because the field
            // is readonly.
            _tiaSession = tiaSession;
            // The project is mandatory because every operation reads it, including session-backed
            // ones such as GetPortal and the device queries.
            _tiaProject = tiaProject ?? throw new ArgumentNullException(nameof(tiaProject));
        }

        /// <summary>
        /// Obtains a lifetime service object to control the lifetime policy for this instance.
        /// </summary>
        /// <returns>
        /// An object of type <see cref="T:System.Runtime.Remoting.Lifetime.ILease"/> used to control the lifetime policy for this instance. This is the current lifetime service object for this instance if one exists; otherwise, a new lifetime service object initialized to the value of the <see cref="P:System.Runtime.Remoting.Lifetime.LifetimeServices.LeaseManagerPollTime"/> property.
        /// </returns>
        /// <exception cref="T:System.Security.SecurityException">
        /// The immediate caller does not have infrastructure permission.
        /// </exception>
        /// <PermissionSet>
        /// 	<IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="Infrastructure"/>
        /// </PermissionSet>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // Returning null gives this object an infinite remoting lease, so it is not
            // disconnected by lease expiry while a remote caller still holds a reference to it.
            return null;
        }

        /// <summary>
        /// Retrieves the TIA Portal process in which scripting is executed.
        /// </summary>
        /// <returns>The TIA Portal process.</returns>
        public IPortal GetPortal()
        {
            try
            {
                _log.Info("Retrieving parent TIA Portal process...");
                // BasicHelper resolves the owning TIA Portal process from the project, and a new
                // Portal wrapper is created on each call. Two calls therefore return distinct
                // wrapper objects for the same process.
                var tiaProcess = BasicHelper.GetParentPortal(_tiaProject);
                _log.Debug("TIA Portal process retrieved successfully");
                return new Portal(tiaProcess);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // The filter matches only the two Openness exception types, and any other
                // exception passes through unchanged. The wrapped exception carries only the
                // trimmed message (null stays null) and not the original as inner exception.
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Saves the current TIA Portal project and overrides any previously saved version.
        /// </summary>
        public void Save()
        {
            try
            {
                // Save overwrites the project in place. Both branches below produce the same log
                // lines, and only the object that is told to save differs.
                _log.Info("Saving project...");
                if (_tiaSession != null)
                {
                    // With a session, saving goes through the session. Without one, the cast below
                    // must succeed, because an InvalidCastException would not match the catch
                    // filter and would reach the caller unconverted.
                    _tiaSession.Save();
                }
                else
                {
                    ((Siemens.Engineering.Project)_tiaProject).Save();
                }
                _log.Info("Project saved successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Closes the TIA Portal project.
        /// </summary>
        public void Close()
        {
            try
            {
                _log.Info("Closing project...");
                if (_tiaSession != null)
                {
                    // Follows the same branch rule as Save: a session is closed through the
                    // session, otherwise the cast project is closed directly. This Project wrapper
                    // itself is not disposed here.
                    _tiaSession.Close();
                }
                else
                {
                    ((Siemens.Engineering.Project)_tiaProject).Close();
                }
                _log.Debug("Project closed successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Sets the block compiler options to support the simulation of PLCS. This is needed when running Virtual PLCs.
        /// It is recommended to execute this before CompileSoftware and GenerateBlock. 
        /// Use UpdateModuleDescription after compilation of Siemens.TiaPortal.OpennessContracts.Interfaces.IProject.
        /// </summary>
        /// <param name="value">If True, block compiler generates blocks for the simulation of PLCs.</param>
        public void SetSimulationSupport(bool value)
        {
            try
            {
                _log.Info($"Setting simulation support to '{value}'...");
                // The result is used without a null check, so the simulation settings service must
                // be available on the project.
                var provider = _tiaProject.GetService<PlcSimulationSettingsProvider>();
                // The setting is written only when it differs, so a call with the current value
                // changes nothing and leaves only the Info entry in the log.
                if (provider.IsSimulationDuringBlockCompilationEnabled != value)
                {
                    provider.IsSimulationDuringBlockCompilationEnabled = value;
                    _log.Debug($"Simulation support set to: {value}");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Archives the current project as zipped file.
        /// </summary>
        /// <param name="targetDirectoryPath">Directory where the archive is saved.</param>
        /// <param name="archiveName">Name of the archive file without extension.</param>
        /// <param name="deleteExistingArchive">If <c>true</c> deletes existing archive with same name, otherwise throws an InvalidOperationException.</param>
        /// <returns>The path to the file of the archive as <see cref="string"/>.</returns>
        public string Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive)
        {
            // All argument checks run before any logging or project access. They throw outside the
            // try block, so these exceptions reach the caller as they are and are not converted.
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException(nameof(targetDirectoryPath));
            }

            // archiveName must not be null, because only targetDirectoryPath is tested for blank
            // input. A name of 88 characters passes and one of 89 characters throws.
            if (archiveName.Length > MaxTiaPortalArchiveNameLength)
            {
                throw new ArgumentOutOfRangeException(nameof(archiveName), "The archive name is too long");
            }
            var directoryInfo = new DirectoryInfo(targetDirectoryPath);
            // Example: a directory whose full name is C:\Arch and the name Backup give
            // C:\Arch\Backup, which is 14 characters and well under the limit. The extension added
            // later is not counted.
            if (Path.Combine(directoryInfo.FullName, archiveName).Length > MaxTiaPortalArchivePathLength)
            {
                throw new ArgumentOutOfRangeException(nameof(targetDirectoryPath), @"The archive path is too long.");
            }
            // The length check uses DirectoryInfo.FullName, which does not need the directory to
            // exist. An over-long path is therefore reported before a missing directory.
            if (!directoryInfo.Exists)
            {
                throw new DirectoryNotFoundException("The directory " + targetDirectoryPath + " does not exist.");
            }
            // A folder named exactly like the bare archive name blocks archiving, even though the
            // archive file itself carries an extension and would not clash with it on disk.
            if (Directory.Exists(Path.Combine(directoryInfo.FullName, archiveName)))
            {
                throw new InvalidOperationException("The archive " + archiveName + " cannot be stored next to a directory with the same name.");
            }

            // The archive extension is the project file extension with its leading dot replaced by
            // .z. For a project extension of .xyz and the name Backup, the file becomes
            // Backup.zxyz.
            var archiveFileName = archiveName + ".z" + _tiaProject.Path.Extension.Substring(1);
            // This full path is used both for the existing-file check below and as the return
            // value on success.
            var localArchiveName = Path.Combine(directoryInfo.FullName, archiveFileName);
            // When deleteExistingArchive is true, the old archive is deleted before archiving
            // starts, so if archiving then fails, no archive is left. A local session, which
            // cannot be archived, leaves it in place.
            if (_tiaSession == null && File.Exists(localArchiveName))
            {
                if (deleteExistingArchive)
                {
                    _log.Info($"Deleting existing archive file: '{localArchiveName}'");
                    // The existing file is removed before TIA Portal is called. A later failure
                    // therefore leaves neither the old nor a new archive at this path.
                    File.Delete(localArchiveName);
                }
                else
                {
                    _log.Error($"The archive '{localArchiveName}' already exists.");
                    // This throws before archiving starts, so the existing archive stays untouched
                    // and nothing is written.
                    throw new InvalidOperationException("The archive " + localArchiveName + " already exists.");
                }
            }

            // Everything below runs only after all checks and any deletion have succeeded.
            _log.Info($"Archiving project to '{localArchiveName}'...");
            try
            {
                if (_tiaSession != null)
                {
                    // This NotSupportedException does not match the catch filter, so it reaches
                    // the caller unwrapped, and any existing archive is left in place.
                    throw new NotSupportedException("Local sessions cannot be archived in this API version.");
                }

                ((Siemens.Engineering.Project)_tiaProject).Archive(directoryInfo, archiveFileName, ProjectArchivationMode.DiscardRestorableDataAndCompressed);
                // The archive is written with restorable data discarded and in compressed form.
                // The debug entry shows only the file name, while the full path is returned below.
                _log.Debug($"Project archived successfully to '{archiveFileName}'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // The Engineering message is logged at error level before it is rethrown in the
                // wrapped form.
                _log.Error(ex.Message?.Trim() ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            // The returned path is built locally from the arguments and the project extension; it
            // is not read back from TIA Portal.
            return localArchiveName;
        }

        /// <summary>
        /// Saves the existing project with a new name and path.
        /// </summary>
        /// <param name="targetDirectoryPath">Target path where project is saved.</param>
        /// <param name="projectName">New name of the project.</param>
        /// <returns>The new project path.</returns>
        public string SaveAs(string targetDirectoryPath, string projectName)
        {
            // The argument checks mirror Archive and throw before the try block. projectName must
            // not be null, because only its length is tested.
            if (string.IsNullOrWhiteSpace(targetDirectoryPath))
            {
                throw new ArgumentNullException(nameof(targetDirectoryPath));
            }

            // Example: a 94-character name passes, while a 95-character name throws
            // ArgumentOutOfRangeException naming projectName.
            if (projectName.Length > MaxTiaPortalProjectNameLength)
            {
                throw new ArgumentOutOfRangeException(nameof(projectName), "The project name is too long.");
            }
            var directoryInfo = new DirectoryInfo(targetDirectoryPath);
            // Example: C:\Projects combined with Line1 gives C:\Projects\Line1, which is 17
            // characters and passes.
            if (Path.Combine(directoryInfo.FullName, projectName).Length > MaxTiaPortalProjectPathLength)
            {
                throw new ArgumentOutOfRangeException(nameof(targetDirectoryPath), "The project path is too long.");
            }
            if (!directoryInfo.Exists)
            {
                throw new DirectoryNotFoundException("The directory " + targetDirectoryPath + " does not exist.");
            }

            // SaveAs targets a new folder named after the project inside the target directory.
            // That folder must not exist yet, and an existing one throws
            // InvalidOperationException.
            var localProjectDirectori = Path.Combine(directoryInfo.FullName, projectName);
            if (Directory.Exists(localProjectDirectori))
            {
                throw new InvalidOperationException("The project " + projectName + " already exists.");
            }

            _log.Info($"Saving project as '{projectName}' to '{targetDirectoryPath}'...");
            string path;
            try
            {
                // As in Archive, this NotSupportedException does not match the catch filter and
                // reaches the caller unchanged.
                if (_tiaSession != null)
                {
                    throw new NotSupportedException("Local sessions cannot be saved as another name in this API version.");
                }

                ((Siemens.Engineering.Project)_tiaProject).SaveAs(new DirectoryInfo(localProjectDirectori));
                // The path is read from the project after SaveAs rather than built from the
                // arguments, so the caller gets whatever location TIA Portal reports for the saved
                // project file.
                path = _tiaProject.Path.FullName;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Unlike Archive, the wrapped exception itself is passed to the logger with an
                // empty message and is then thrown.
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
            _log.Debug($"Project saved as '{projectName}' successfully");
            return path;
        }

        /// <summary>
        /// Exports the CAX data of the project to an AML file.
        /// </summary>
        /// <param name="exportFilePath">The path of the AML file to be created.</param>
        /// <param name="logFilePath">The path of the log file to be created.</param>
        /// <returns>The result of the export.</returns>
        public bool ExportCaxData(string exportFilePath, string logFilePath)
        {
            // All checks run before the try block, so their exceptions are not converted to
            // OpennessAccessException.
            if (string.IsNullOrWhiteSpace(exportFilePath))
            {
                throw new ArgumentNullException(nameof(exportFilePath));
            }

            if (string.IsNullOrWhiteSpace(logFilePath))
            {
                throw new ArgumentNullException(nameof(logFilePath));
            }

            var exportFile = new FileInfo(exportFilePath);
            // Existing files are never overwritten: both the AML file and the log file must be
            // new, or InvalidOperationException is thrown.
            if (File.Exists(exportFile.FullName))
            {
                throw new InvalidOperationException("The AML file " + exportFilePath + " already exists.");
            }
            // The extension test ignores case, so report.AML passes while report.xml throws
            // NotSupportedException.
            if (!exportFile.Extension.Equals(".aml", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }

            // The log file follows the same rules as the export file, with .log as the only
            // accepted extension.
            var logFile = new FileInfo(logFilePath);
            if (File.Exists(logFile.FullName))
            {
                throw new InvalidOperationException("The log file " + logFilePath + " already exists.");
            }
            if (!logFile.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }

            _log.Info($"Exporting CAX data to '{exportFilePath}'...");
            bool result;
            try
            {
                // CaxProvider exports with the whole project passed as the object to export. Its
                // boolean result goes to the caller unchanged, so false is not turned into an
                // exception.
                result = _tiaProject.GetService<CaxProvider>().Export(_tiaProject, exportFile, logFile);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
            _log.Debug($"CAX data exported successfully to '{exportFilePath}' (result: {result})");
            return result;
        }

        /// <summary>
        /// Imports the CAX data of an AML file into the project.
        /// </summary>
        /// <param name="importFilePath">The path of the AML file to be imported.</param>
        /// <param name="logFilePath">The path of the log file to be created.</param>
        /// <returns>The result of the import.</returns>
        public bool ImportCaxData(string importFilePath, string logFilePath)
        {
            if (string.IsNullOrWhiteSpace(importFilePath))
            {
                throw new ArgumentNullException(nameof(importFilePath));
            }

            if (string.IsNullOrWhiteSpace(logFilePath))
            {
                throw new ArgumentNullException(nameof(logFilePath));
            }

            var importFile = new FileInfo(importFilePath);
            // Here the AML file must already exist, while the log file checked below must not.
            if (!File.Exists(importFile.FullName))
            {
                throw new FileNotFoundException(message: null, fileName: importFilePath);
            }
            // Existence is checked before the extension, so a missing file named data.txt reports
            // FileNotFoundException rather than NotSupportedException.
            if (!importFile.Extension.Equals(".aml", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }

            var logFile = new FileInfo(logFilePath);
            if (File.Exists(logFile.FullName))
            {
                throw new InvalidOperationException("The log file " + logFilePath + " already exists.");
            }
            if (!logFile.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }

            _log.Info($"Importing CAX data from '{importFilePath}'...");
            bool result;
            try
            {
                // RetainTiaDevice is the only import option used. The boolean result from
                // CaxProvider is returned as it is, and a false result still produces the success
                // debug entry below.
                result = _tiaProject.GetService<CaxProvider>().Import(importFile, logFile, CaxImportOptions.RetainTiaDevice);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
            _log.Debug($"CAX data imported successfully from '{importFilePath}' (result: {result})");
            return result;
        }

        /// <summary>
        /// Generates or updates the web server block versions of standard blocks for all corresponding devices.
        /// </summary>
        public void WebBlockGenerate()
        {
            // Only _tiaProject.Devices is walked, and the group collections that GetAllDevices
            // adds are not read here.
            _log.Info("Generating web server blocks...");
            // go through all devices
            foreach (Siemens.Engineering.HW.Device device in _tiaProject.Devices)
            {
                // go through the device items at the direct level of the device
                foreach (DeviceItem deviceItem in device.DeviceItems)
                {
                    // filter for CPUs
                    if (deviceItem.Classification == DeviceItemClassifications.CPU)
                    {
                        // Only CPU items directly under a device are handled; CPUs nested deeper
                        // in the item tree are not reached.
                        try
                        {
                            // The service is requested before the activation check, but it is used
                            // only when the web server is active.
                            var userDefinedPages = deviceItem.GetService<WebserverUserDefinedPages>();
                            // Convert.ToBoolean returns false for a null attribute value, so a
                            // missing value counts as inactive and leads to the warning branch.
                            if (Convert.ToBoolean(deviceItem.GetAttribute("WebserverActivate")))
                            {
                                // get HTML configuration parameters
                                var htmlDirectory = new DirectoryInfo(Convert.ToString(deviceItem.GetAttribute("WebserverHTMLDirectory")));
                                // The HTML directory, the default page and the application name
                                // all come from the CPU's own web server attributes, each
                                // converted to a string.
                                var defaultPage = new FileInfo(Convert.ToString(deviceItem.GetAttribute("WebserverDefaultHTMLPage")));
                                var webServerApplicationName = Convert.ToString(deviceItem.GetAttribute("WebserverApplicationName"));

                                // Override regenerates existing web server blocks. The returned
                                // collection is used only for its count in the log entry.
                                var blocks = userDefinedPages.GenerateBlocks(htmlDirectory, defaultPage, webServerApplicationName, WebDBGenerateOptions.Override);
                                _log.Debug($"Web server user-defined page blocks generated for device '{deviceItem.Name}' ({blocks.Count} blocks)");
                            }
                            else
                            {
                                // An inactive web server is not an error: the loop goes on with
                                // the next CPU.
                                _log.Warn($"Web server is not activated for device '{deviceItem.Name}', skipping block generation");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception, not only the Openness types, is logged and then ends
                            // the whole method through the return below. The remaining devices are
                            // skipped, the completion entry is not written, and the caller sees no
                            // exception.
                            _log.Error($"Web server block generation failed for device '{deviceItem.Name}': {ex.Message}");
                            return;
                        }
                    }
                }
            }
            _log.Debug("Web server block generation completed");
        }

        /// <summary>
        /// Upgrades the firmware version of a module. The target version used is the latest version that is supported by the TIA Portal.
        /// </summary>
        /// <param name="full">If <value>true</value> upgrade hardware firmware and device firmware and if <value>false</value> only hardware firmware.</param>
        public void UpgradeHardware(bool full)
        {
            _log.Info($"Upgrading hardware (full: {full})...");
            // One upgrader instance is reused for every device item in the loop.
            var hwUpdater = new HwUpgrader();

            // Uses GetAllDevices, so grouped and ungrouped devices are included, but only the
            // items directly under each device are upgraded.
            foreach (var device in GetAllDevices())
            {
                foreach (DeviceItem deviceItem in device.DeviceItems)
                {
                    try
                    {
                        // Each item is logged in to its safety offline program before it is
                        // upgraded. If one login throws, the error is reported to the caller, and
                        // items already upgraded stay upgraded.
                        BasicHelper.LoginToSafetyOfflineProgram(_log, deviceItem);
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the login is logged with its full text and rethrown
                        // as OpennessAccessException. This stops the loop for all remaining items.
                        _log.Error("ERROR: Upgrading the hardware was not possible" + ex.ToString());
                        throw new OpennessAccessException(ex.Message?.Trim());
                    }

                    // The upgrade calls sit outside the try block, so their exceptions reach the
                    // caller unconverted and also stop the loop.
                    if (full)
                    {
                        // With full set to true, both the hardware firmware and the device version
                        // are upgraded; otherwise only the hardware firmware is upgraded.
                        hwUpdater.UpgradeHardwareFirmwareAndDeviceVersion(deviceItem);
                    }
                    else
                    {
                        hwUpdater.UpgradeHardwareFirmwareOnly(deviceItem);
                    }
                }
            }
            _log.Debug("Hardware upgrade completed");
        }

        /// <summary>
        /// Replaces the default names of the modules with def module names.
        /// </summary>
        public void UpdateModuleDescription()
        {
            _log.Info("Updating module descriptions...");
            // Walks grouped and ungrouped devices as well, but only the items directly under each
            // device.
            foreach (var device in GetAllDevices())
            {
                foreach (var deviceItem in device.DeviceItems)
                {
                    // Items that do not offer the service yield null and are skipped without a log
                    // entry.
                    var moduleDescUpdater = deviceItem.GetService<ModuleDescriptionUpdater>();

                    if (moduleDescUpdater != null)
                    {
                        _log.Debug($"Updating module description for device '{deviceItem.Name}'...");
                        // An updater that reports CanUpdate as false is skipped after the debug
                        // entry above, with no further message.
                        if (moduleDescUpdater.CanUpdate)
                        {
                            try
                            {
                                moduleDescUpdater.UpdateModuleDescription();
                                _log.Debug($"Module description updated successfully for device '{deviceItem.Name}'");
                            }
                            catch (Exception ex)
                            {
                                // Failures are logged per item and the loop continues, so one
                                // failing module does not stop the others and no exception leaves
                                // the method.
                                _log.Error($"Module description update failed for device '{deviceItem.Name}': {ex}");
                            }
                        }
                    }
                }
            }
            _log.Debug("Module description update completed");
        }

        /// <summary>
        /// Retrieves all the devices available in the Siemens TIA Portal <see cref="Project"/>.
        /// </summary>
        /// <returns>A collection of all devices in the <see cref="Project"/>.</returns>
        public IReadOnlyList<IDevice> GetDevices()
        {
            _log.Info("Retrieving devices from project...");
            // Each TIA device gets a new Device wrapper. The order follows GetAllDevices:
            // top-level devices first, then grouped ones, then ungrouped ones.
            var devices = new List<Device>();

            foreach (var tiaDevice in GetAllDevices())
            {
                _log.Debug($"Found device: '{tiaDevice.Name}'");
                devices.Add(new Device(tiaDevice));
            }

            _log.Debug($"Retrieved {devices.Count} device(s) from project");
            // AsReadOnly wraps the list without copying it. The list is local, so the returned
            // wrapper holds the only reference to it.
            return devices.AsReadOnly();
        }

        /// <summary>
        /// Retrieves all the PLCs in the Siemens TIA Portal <see cref="Project"/>.
        /// </summary>
        /// <returns>A collection of all PLCs in the <see cref="Project"/>.</returns>
        public IReadOnlyList<IPlc> GetPlcs()
        {
            _log.Info("Retrieving PLCs from project...");
            var plcs = new List<Plc>();

            try
            {
                // Two levels are searched for each device: CPUs directly under it, then CPUs one
                // level below each non-CPU item. Items under a CPU, and anything deeper, are not
                // searched.
                foreach (var tiaDevice in GetAllDevices())
                {
                    // Find all PLCs at the direct level of the device
                    foreach (var deviceItem in tiaDevice.DeviceItems.Where(e => e.Classification == DeviceItemClassifications.CPU))
                    {
                        _log.Debug($"Found PLC '{deviceItem.Name}' on device '{(deviceItem.Parent as Siemens.Engineering.HW.Device).Name}'");
                        // Each CPU item is wrapped in a new Plc. Direct CPUs of a device are added
                        // before its nested ones.
                        plcs.Add(new Plc(deviceItem));
                    }

                    // Find all PLCs that are "inside" other device items
                    foreach (var nonCpuDeviceItem in tiaDevice.DeviceItems.Where(e => e.Classification != DeviceItemClassifications.CPU))
                    {
                        foreach (var nestedCpuDeviceItem in nonCpuDeviceItem.DeviceItems.Where(e => e.Classification == DeviceItemClassifications.CPU))
                        {
                            _log.Debug($"Found nested PLC '{nestedCpuDeviceItem.Name}'");
                            plcs.Add(new Plc(nestedCpuDeviceItem));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Here every exception type is caught, logged with its message and converted,
                // unlike the filtered catches used in most other methods of this class.
                _log.Error($"Error retrieving PLCs: {ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug($"Retrieved {plcs.Count} PLC(s) from project");
            return plcs.AsReadOnly();
        }

        /// <summary>
        /// Retrieves all the HMIs in the Siemens TIA Portal <see cref="Project"/>.
        /// </summary>
        /// <returns>A collection of all HMIs in the <see cref="Project"/>.</returns>
        public IReadOnlyList<IHmi> GetHmis()
        {
            _log.Info("Retrieving HMIs from project...");
            var hmis = new List<Hmi>();

            try
            {
                // Find all HMIs
                foreach (var tiaDevice in GetAllDevices())
                {
                    // Find all HMIs at the direct level of the device
                    foreach (var e in tiaDevice.DeviceItems)
                    {
                        // IsHmi decides by the type of software in the item's software container
                        // and also reports whether it is Unified or Classic.
                        if (IsHmi(e, out var hmiType))
                        {
                            _log.Debug($"Found HMI '{e.Name}' (type: {hmiType}) on device '{(e.Parent as Siemens.Engineering.HW.Device).Name}'");
                            // The HMI type found by IsHmi is passed to the wrapper, so each Hmi
                            // knows which kind of software it holds.
                            hmis.Add(new Hmi(e, hmiType));
                        }
                    }

                    // Find all HMIs that are "inside" other device items
                    foreach (var e in tiaDevice.DeviceItems)
                    {
                        // Unlike GetPlcs, the nested search looks under every direct item,
                        // including items that are HMIs themselves. Only one level of nesting is
                        // covered.
                        foreach (var f in e.DeviceItems)
                        {
                            if (IsHmi(f, out var hmiType))
                            {
                                _log.Debug($"Found nested HMI '{f.Name}' (type: {hmiType})");
                                hmis.Add(new Hmi(f, hmiType));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As in GetPlcs, every exception type is caught and converted, after its message
                // is logged.
                _log.Error($"Error retrieving HMIs: {ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug($"Retrieved {hmis.Count} HMI(s) from project");
            return hmis.AsReadOnly();
        }

        /// <summary>
        /// Retrieves all application tests in the current <see cref="Project"/>.
        /// </summary>
        /// <returns>A list of all application tests.</returns>
        public IReadOnlyList<IApplicationTest> GetApplicationTests()
        {
            _log.Info("Retrieving application tests from project...");
            var testCases = new List<ApplicationTest>();

            try
            {
                // A project without the test suite service yields an empty list instead of an
                // error.
                var testService = _tiaProject.GetService<TestSuiteService>();

                if (testService != null)
                {
                    // The list holds exactly one composition, the application test group's test
                    // cases, so the outer loop runs once.
                    var tcCompositions = new List<TestCaseComposition>(16)
                    {
                        testService.ApplicationTestGroup.TestCases
                    };
                    foreach (TestCaseComposition testCaseComposition in tcCompositions)
                    {
                        foreach (TestCase tc in testCaseComposition)
                        {
                            _log.Debug($"Found application test: '{tc.Name}'");
                            // Each library test case is wrapped in a new ApplicationTest, in the
                            // order the composition enumerates them.
                            testCases.Add(new ApplicationTest(tc));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error retrieving application tests: {ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug($"Retrieved {testCases.Count} application test(s) from project");
            // The List itself is returned through the read-only interface, without AsReadOnly.
            return testCases;
        }

        /// <summary>
        /// Retrieves all system tests in the current <see cref="Project"/>.
        /// </summary>
        /// <returns>A list of all system tests.</returns>
        public IReadOnlyList<ISystemTest> GetSystemTests()
        {
            _log.Info("Retrieving system tests from project...");
            var testCases = new List<SystemTest>();

            try
            {
                var testService = _tiaProject.GetService<TestSuiteService>();

                if (testService != null)
                {
                    // Follows the same pattern as GetApplicationTests with the system test group:
                    // one composition, so the outer loop runs once, and a missing service gives an
                    // empty list.
                    var tcCompositions = new List<SystemTestCaseComposition>(16)
                    {
                        testService.SystemTestGroup.SystemTestCases
                    };
                    foreach (SystemTestCaseComposition testCaseComposition in tcCompositions)
                    {
                        foreach (SystemTestCase tc in testCaseComposition)
                        {
                            _log.Debug($"Found system test: '{tc.Name}'");
                            testCases.Add(new SystemTest(tc));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error retrieving system tests: {ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug($"Retrieved {testCases.Count} system test(s) from project");
            return testCases;
        }

        /// <summary>
        /// Retrieves all rule sets in the current <see cref="Project"/>.
        /// </summary>
        /// <returns>A list of all rule sets.</returns>
        public IReadOnlyList<IRuleSet> GetRuleSets()
        {
            _log.Info("Retrieving rule sets from project...");
            var sets = new List<RuleSet>();

            try
            {
                var testService = _tiaProject.GetService<TestSuiteService>();

                if (testService != null)
                {
                    // Follows the same pattern with the style guide group's rule sets. Each
                    // library rule set is wrapped in the contract RuleSet type of the same short
                    // name.
                    var tcCompositions = new List<RuleSetComposition>(16)
                    {
                        testService.StyleGuideGroup.RuleSets
                    };
                    foreach (RuleSetComposition ruleSetComposition in tcCompositions)
                    {
                        foreach (Siemens.Engineering.TestSuite.StyleGuide.RuleSet rs in ruleSetComposition)
                        {
                            _log.Debug($"Found rule set: '{rs.Name}'");
                            sets.Add(new RuleSet(rs));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error retrieving rule sets: {ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug($"Retrieved {sets.Count} rule set(s) from project");
            return sets;
        }

        /// <summary>
        /// Retrieves the project library in the current <see cref="Project"/>.
        /// </summary>
        /// <returns>The project library.</returns>
        public IProjectLibrary GetProjectLibrary()
        {
            _log.Info("Retrieving project library...");
            ProjectLibrary projectLibrary;
            try
            {
                // A new ProjectLibrary wrapper is created on every call around the project's
                // library object.
                projectLibrary = new ProjectLibrary(_tiaProject.ProjectLibrary);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug("Project library retrieved successfully");
            return projectLibrary;
        }

        /// <summary>
        /// Generates functions of the current <see cref="Siemens.TiaPortal.OpennessContracts.Interfaces.IProject"/> by SiVArc.
        /// </summary>
        public void SiVArcFunctionGenerate()
        {
            try
            {
                ProjectBase project = _tiaProject;

                var plcNames = new List<string>();
                var hmiNames = new List<string>();

                _log.Info("Starting SiVArc generation...");

                // Only top-level project devices are examined here, not the grouped ones that
                // GetAllDevices adds.
                foreach (var device in project.Devices)
                {
                    // PLCs are listed by the name of their PLC software, while HMIs below are
                    // listed by device name. GetPlcSoftware and GetHmiTarget each look only at the
                    // first item that has a software container.
                    var plc = GetPlcSoftware(device);
                    if (plc != null)
                    {
                        plcNames.Add(plc.Name);
                    }

                    if (GetHmiTarget(device) != null)
                    {
                        hmiNames.Add(device.Name);
                    }
                }

                // Generation runs only when at least one HMI and one PLC were found; otherwise
                // only a warning is logged.
                if (hmiNames.Count > 0 && plcNames.Count > 0)
                {
                    var sivarc = project?.GetService<Sivarc>();
                    if (sivarc != null)
                    {
                        _log.Debug($"HMI(s): {string.Join(", ", hmiNames)}");
                        _log.Debug($"PLC(s): {string.Join(", ", plcNames)}");
                        // All found HMIs and PLCs go into one call, with options to fill missing
                        // tags and to generate functions and data blocks.
                        sivarc.Generate(hmiNames, plcNames,
                            GenerationOptions.FillMissingTags | GenerationOptions.Functions | GenerationOptions.DataBlocks);
                        _log.Debug("SiVArc generation completed successfully");
                    }
                    else
                    {
                        // A missing SiVArc service is logged as an error but not thrown, so the
                        // caller cannot tell it from success without reading the log.
                        _log.Error("SiVArc is not available");
                    }

                }
                else
                {
                    _log.Warn("SiVArc generation skipped: no HMI or PLC devices available");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error($"SiVArc generation failed: {ex.Message}");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Sets the block compiler options to support the virtual PLC. This is needed when running Virtual PLCs.
        /// It is recommended to execute this before CompileSoftware and GenerateBlock.
        /// </summary>
        /// <param name="value">If True, block compiler generates blocks for the virtual PLC.</param>
        public void SetVirtualPlcSupport(bool value)
        {
            try
            {
                _log.Info($"Setting virtual PLC support to '{value}'...");
                // The attribute is read by name and unboxed to bool, then written only if it
                // differs, in the same way as SetSimulationSupport.
                if ((bool)_tiaProject.GetAttribute("IsVirtualPlcDuringBlockCompilationEnabled") != value)
                {
                    _tiaProject.SetAttribute("IsVirtualPlcDuringBlockCompilationEnabled", value);
                    _log.Debug("Virtual PLC support configured successfully");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // The untrimmed message is logged and the trimmed one is wrapped.
                _log.Error(ex.Message ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Imports the UMAC/UMC configuration from the defined path.
        /// </summary>
        /// <param name="importFilePath">The absolut path that is used for the UMAC/UMC import.</param>
        /// <param name="secret">The decrypted secret to be imported/returned.</param>
        /// <param name="secretEnvValueName">The environment variable key that holds the policy secret.</param>
        /// <returns>code to return from the importer</returns>
        public ReturnCode ImportUmacUmcConfig(string importFilePath, string secret = null,
                                              string secretEnvValueName = null)
        {
            // Starts as Error, so any path that does not reach a successful import, including
            // missing configurator services, returns Error.
            var returnCode = ReturnCode.Error;
            try
            {
                _log.Info($"Importing UMAC/UMC configuration from '{importFilePath}'...");
                string secretToLoad = null;

                // The secret is chosen as follows. An explicit secret takes precedence. The
                // environment variable is read only when no explicit secret is given.
                if (string.IsNullOrEmpty(secret) && !string.IsNullOrEmpty(secretEnvValueName))
                {
                    _log.Debug($"Reading secret from environment variable: '{secretEnvValueName}'");
                    var secretFromEnv = Environment.GetEnvironmentVariable(secretEnvValueName);
                    if (string.IsNullOrEmpty(secretFromEnv))
                    {
                        // An empty or unset variable is logged but does not stop the import.
                        // secretToLoad then stays null, and the import goes on without a secret.
                        _log.Error($"No value found in '{secretEnvValueName}'");
                    }
                    else
                    {
                        secretToLoad = secretFromEnv;
                    }
                }

                if (!string.IsNullOrEmpty(secret))
                {
                    _log.Debug("Using provided secret...");
                    secretToLoad = secret;
                }

                // The argument checks come after the secret is resolved and sit inside the try. A
                // blank path or a missing file is caught below and becomes ReturnCode.Error rather
                // than an exception.
                if (string.IsNullOrWhiteSpace(importFilePath))
                {
                    throw new ArgumentNullException(nameof(importFilePath));
                }

                if (!File.Exists(importFilePath))
                {
                    throw new FileNotFoundException(message: null, fileName: importFilePath);
                }

                // Both configurator services are needed. If either is null, nothing is imported
                // and the initial Error code is returned without a log entry.
                var umacConfigurator = _tiaProject.GetService<UmacConfigurator>();
                var umacServerConfigurator = _tiaProject.GetService<UmcServerConfigurator>();

                if (umacConfigurator != null && umacServerConfigurator != null)
                {
                    var umacDevices = GetAllUmacDevices();
                    // UmcUmacHelper receives both configurators, the project and the UMAC devices
                    // keyed by device name, and carries out the import with the chosen secret.
                    var umcUmacHelper = new UmcUmacHelper(umacConfigurator, umacServerConfigurator, _tiaProject, umacDevices);

                    umcUmacHelper.Import(importFilePath, secretToLoad);
                    returnCode = ReturnCode.Success;
                    _log.Info($"UMAC/UMC configuration imported successfully from '{importFilePath}'");
                }
            }
            catch (Exception ex)
            {
                // Every exception type is caught. This OpennessAccessException is built only to be
                // logged and is never thrown, so callers must inspect the return code.
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                returnCode = ReturnCode.Error;
            }
            return returnCode;
        }

        /// <summary>
        /// Exports the UMAC/UMC configuration of a project to a given path.
        /// </summary>
        /// <param name="exportFilePath">The absolute path that is used for the UMAC/UMC export.</param>
        public void ExportUmacUmcConfig(string exportFilePath)
        {
            try
            {
                // This ArgumentNullException is thrown inside the try but does not match the catch
                // filter, so it reaches the caller unchanged.
                if (string.IsNullOrWhiteSpace(exportFilePath))
                {
                    throw new ArgumentNullException(nameof(exportFilePath));
                }

                _log.Info($"Exporting UMAC/UMC configuration to '{exportFilePath}'...");
                var umacConfigurator = _tiaProject.GetService<UmacConfigurator>();
                var umacServerConfigurator = _tiaProject.GetService<UmcServerConfigurator>();

                // If either configurator service is missing, the method returns without exporting
                // and without any further log entry.
                if (umacConfigurator != null && umacServerConfigurator != null)
                {
                    var umacDevices = GetAllUmacDevices();
                    // GetAllUmacDevices walks every device in the project; its name-keyed
                    // dictionary needs unique UMAC device names.
                    var umcUmacHelper = new UmcUmacHelper(umacConfigurator, umacServerConfigurator, _tiaProject, umacDevices);

                    // Create the folder, if the directory does not exist
                    Directory.CreateDirectory(Path.GetDirectoryName(exportFilePath) ?? throw new InvalidOperationException());

                    // delete the export file if it already exists
                    if (File.Exists(exportFilePath))
                    {
                        // The old file is removed before the export, so no earlier export remains
                        // at the path if the export then fails.
                        File.Delete(exportFilePath);
                    }

                    // The helper writes the export file at the given path, inside the folder
                    // created above.
                    umcUmacHelper.Export(exportFilePath);
                    _log.Info($"UMAC/UMC configuration exported successfully to '{exportFilePath}'");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
        }

        /// <summary>
        /// Exports the password policy from a project to a given path.
        /// </summary>
        /// <param name="exportFilePath">The absolut path that is used for the password policy export.</param>
        public void ExportPasswordPolicy(string exportFilePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(exportFilePath))
                {
                    throw new ArgumentNullException(nameof(exportFilePath));
                }

                // All three services must be present. If any is missing, only a warning is logged
                // and no file is written.
                var projectPasswordPolicyConfigurator = _tiaProject.GetService<PasswordPolicyConfigurator>();
                var projectPlcPasswordPolicyService = _tiaProject.GetService<PlcPasswordPolicyService>();
                var projectLegacyPasswordPolicyService = _tiaProject.GetService<LegacyPlcPasswordPolicyService>();

                if (projectPasswordPolicyConfigurator != null && projectPlcPasswordPolicyService != null && projectLegacyPasswordPolicyService != null)
                {
                    _log.Info("Starting export of Password Policy...");
                    var jsonPasswordPolicyDefinition = new PasswordPolicyDefinition();

                    // Copy all values to export-object
                    jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.MinimumLength = projectPasswordPolicyConfigurator.MinimumLength;
                    // The runtime and engineering settings are copied field by field from the
                    // project configurator.
                    jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.MinimumNumericCharacterLength = projectPasswordPolicyConfigurator.MinimumNumericCharacterLength;
                    jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.MinimumSpecialCharacterLength = projectPasswordPolicyConfigurator.MinimumSpecialCharacterLength;
                    jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.IncludesLowerCaseAndUpperCaseCharacters = projectPasswordPolicyConfigurator.IncludesLowerCaseAndUpperCaseCharacters;
                    jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.MinimumUserPasswordsBlockedForReuse = projectPasswordPolicyConfigurator.MinimumUserPasswordsBlockedForReuse;
                    jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.EnablePasswordAging = projectPasswordPolicyConfigurator.EnablePasswordAging;
                    jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.PasswordValidity = projectPasswordPolicyConfigurator.PasswordValidity;
                    jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.PasswordValidityPrewarningTime = projectPasswordPolicyConfigurator.PasswordValidityPrewarningTime;
                    // For the S71200And1500 settings only the enabled flag is exported, while the
                    // legacy settings also carry their length and character rules.
                    jsonPasswordPolicyDefinition.SettingsS71200And1500Plcs.PasswordPolicyEnabled = projectPlcPasswordPolicyService.PasswordPolicyEnabled;
                    jsonPasswordPolicyDefinition.SettingsLegacyPlcs.PasswordPolicyEnabled = projectLegacyPasswordPolicyService.PasswordPolicyEnabled;
                    jsonPasswordPolicyDefinition.SettingsLegacyPlcs.MinimumLength = projectLegacyPasswordPolicyService.MinimumLength;
                    jsonPasswordPolicyDefinition.SettingsLegacyPlcs.MinimumNumericCharacterLength = projectLegacyPasswordPolicyService.MinimumNumericCharacterLength;
                    jsonPasswordPolicyDefinition.SettingsLegacyPlcs.MinimumSpecialCharacterLength = projectLegacyPasswordPolicyService.MinimumSpecialCharacterLength;
                    jsonPasswordPolicyDefinition.SettingsLegacyPlcs.IncludesLowerCaseAndUpperCaseCharacters = projectLegacyPasswordPolicyService.IncludesLowerCaseAndUpperCaseCharacters;
                    
                    // Create the folder, if the directory does not exist
                    Directory.CreateDirectory(Path.GetDirectoryName(exportFilePath) ?? throw new InvalidOperationException());

                    // delete the export file if it already exists
                    if (File.Exists(exportFilePath))
                    {
                        // As in ExportUmacUmcConfig, the folder is created and an existing file is
                        // deleted before writing. A path with no directory part makes
                        // GetDirectoryName return null, which throws InvalidOperationException.
                        File.Delete(exportFilePath);
                    }

                    // BasicHelper.WriteJson serializes the filled definition to the path;
                    // ImportPasswordPolicy reads the same definition type back.
                    BasicHelper.WriteJson(exportFilePath, jsonPasswordPolicyDefinition);
                    _log.Debug("Password Policy exported successfully");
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
        /// Imports the password policy from the json-file to the current openend project.
        /// </summary>
        /// <param name="importFilePath">The absolut path that is used for the password policy import.</param>
        public void ImportPasswordPolicy(string importFilePath)
        {
            try
            {
                // These argument checks throw inside the try, but their exception types do not
                // match the filter, so they reach the caller unchanged.
                if (string.IsNullOrWhiteSpace(importFilePath))
                {
                    throw new ArgumentNullException(nameof(importFilePath));
                }

                if (!File.Exists(importFilePath))
                {
                    throw new FileNotFoundException(message: null, fileName: importFilePath);
                }

                var projectPasswordPolicyConfigurator = _tiaProject.GetService<PasswordPolicyConfigurator>();
                var projectPlcPasswordPolicyService = _tiaProject.GetService<PlcPasswordPolicyService>();
                var projectLegacyPasswordPolicyService = _tiaProject.GetService<LegacyPlcPasswordPolicyService>();

                // All three services are required, as in the export; if any is missing, nothing is
                // changed and only a warning is logged.
                if (projectPasswordPolicyConfigurator != null && projectPlcPasswordPolicyService != null && projectLegacyPasswordPolicyService != null)
                {
                    _log.Info("Starting import of Password Policy...");
                    // The whole file is read into a PasswordPolicyDefinition before any project
                    // value is changed.
                    var jsonPasswordPolicyDefinition = BasicHelper.ReadJson<PasswordPolicyDefinition>(importFilePath);

                    // Default values must be set first, as some of them depend on each other
                    projectPasswordPolicyConfigurator.MinimumLength = 32;
                    // The interim values give the following writes a fixed starting point: a
                    // minimum length of 32 with both character minimums at zero.
                    projectPasswordPolicyConfigurator.MinimumNumericCharacterLength = 0;
                    projectPasswordPolicyConfigurator.MinimumSpecialCharacterLength = 0;
                    
                    // Set values from json-file
                    projectPasswordPolicyConfigurator.MinimumLength = jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.MinimumLength;
                    // The file values follow the same order as the interim ones: length first,
                    // then the numeric and special minimums.
                    projectPasswordPolicyConfigurator.MinimumNumericCharacterLength = jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.MinimumNumericCharacterLength;
                    projectPasswordPolicyConfigurator.MinimumSpecialCharacterLength = jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.MinimumSpecialCharacterLength;
                    projectPasswordPolicyConfigurator.IncludesLowerCaseAndUpperCaseCharacters = jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.IncludesLowerCaseAndUpperCaseCharacters;
                    projectPasswordPolicyConfigurator.MinimumUserPasswordsBlockedForReuse = jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.MinimumUserPasswordsBlockedForReuse;
                    projectPasswordPolicyConfigurator.EnablePasswordAging = jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.EnablePasswordAging;
                    projectPasswordPolicyConfigurator.PasswordValidity = jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.PasswordValidity;
                    projectPasswordPolicyConfigurator.PasswordValidityPrewarningTime = jsonPasswordPolicyDefinition.SettingsRuntimeAndEngineering.PasswordValidityPrewarningTime;
                    // Only the enabled flag is imported for the S71200And1500 settings, matching
                    // what the export writes.
                    projectPlcPasswordPolicyService.PasswordPolicyEnabled = jsonPasswordPolicyDefinition.SettingsS71200And1500Plcs.PasswordPolicyEnabled;
                    
                    // Default values must be set first, as some of them depend on each other
                    projectLegacyPasswordPolicyService.PasswordPolicyEnabled = true;
                    // The legacy service is switched on first and given its own interim values:
                    // length 8 and both character minimums at zero.
                    projectLegacyPasswordPolicyService.MinimumLength = 8;
                    projectLegacyPasswordPolicyService.MinimumNumericCharacterLength = 0;
                    projectLegacyPasswordPolicyService.MinimumSpecialCharacterLength = 0;
                    
                    // Set values from json-file
                    projectLegacyPasswordPolicyService.MinimumLength = jsonPasswordPolicyDefinition.SettingsLegacyPlcs.MinimumLength;
                    projectLegacyPasswordPolicyService.MinimumNumericCharacterLength = jsonPasswordPolicyDefinition.SettingsLegacyPlcs.MinimumNumericCharacterLength;
                    projectLegacyPasswordPolicyService.MinimumSpecialCharacterLength = jsonPasswordPolicyDefinition.SettingsLegacyPlcs.MinimumSpecialCharacterLength;
                    projectLegacyPasswordPolicyService.IncludesLowerCaseAndUpperCaseCharacters = jsonPasswordPolicyDefinition.SettingsLegacyPlcs.IncludesLowerCaseAndUpperCaseCharacters;
                    // The enabled flag from the file is written last, after all legacy length
                    // rules, so those rules are set while the policy is switched on.
                    projectLegacyPasswordPolicyService.PasswordPolicyEnabled = jsonPasswordPolicyDefinition.SettingsLegacyPlcs.PasswordPolicyEnabled;
                    _log.Debug("Password Policy imported successfully");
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
        /// Returns all devices (incl. grouped devices).
        /// </summary>
        /// <returns>List of all devices.</returns>
        private List<Siemens.Engineering.HW.Device> GetAllDevices()
        {
            var devices = new List<Siemens.Engineering.HW.Device>();
            // Top-level devices come first in the result.
            devices.AddRange(_tiaProject.Devices);

            // A stack walks the group tree without recursion, so groups pushed last are visited
            // first.
            var groups = new Stack<DeviceUserGroup>();

            foreach (var group in _tiaProject.DeviceGroups)
            {
                groups.Push(group);
            }

            // Example: top-level groups A and B are pushed in that order. B is popped first, and
            // its subgroups are pushed and handled before A, so B's whole subtree comes before A
            // in the result.
            while (groups.Any())
            {
                var currentGroup = groups.Pop();
                devices.AddRange(currentGroup.Devices);

                foreach (var g in currentGroup.Groups)
                {
                    groups.Push(g);
                }
            }

            // Devices of the ungrouped devices group are appended last. The list is not checked
            // for duplicates.
            devices.AddRange(_tiaProject.UngroupedDevicesGroup.Devices);
            return devices;
        }

        /// <summary>
        /// Gets all UMAC devices in the project (including grouped and nested devices).
        /// </summary>
        /// <returns>A dictionary with key device name and value the corresponding UMAC device.</returns>
        private Dictionary<string, UmacDevice> GetAllUmacDevices()
        {
            var umacDevices = new Dictionary<string, UmacDevice>();

            foreach (var device in GetAllDevices())
            {
                // Devices without the UmacDevice service yield null and are left out.
                var umacDevice = device.GetService<UmacDevice>();

                if (umacDevice != null && IsUmacDevice(device, umacDevice))
                {
                    // Keys are device names. A second UMAC device with a name already used makes
                    // Dictionary.Add throw ArgumentException, which ends the whole lookup.
                    umacDevices.Add(device.Name, umacDevice);
                }
            }

            return umacDevices;
        }

        /// <summary>
        /// Checks whether the device is an UMAC device.
        /// </summary>
        /// <param name="device">Device to be checked.</param>
        /// <param name="umacDevice">UMAC device that corresponds to that device.</param>
        /// <returns><value>true</value> if the device is an UMAC device and <value>false</value> otherwise.</returns>
        private bool IsUmacDevice(Siemens.Engineering.HW.Device device, UmacDevice umacDevice)
        {
            // Check that the device contains a SoftwareContainer and that
            // any function rights are available for the device
            foreach (DeviceItem deviceItem in device.DeviceItems)
            {
                // The rights count does not depend on the item, so a device with no available
                // function rights always yields false. Otherwise the first item or sub-item that
                // has a software container yields true.
                if (deviceItem.GetService<SoftwareContainer>() is not null && umacDevice.AvailableDeviceFunctionRights.Count > 0)
                {
                    return true;
                }

                foreach (DeviceItem subDeviceItem in deviceItem.DeviceItems) // Get SubSlots
                {
                    if (subDeviceItem.GetService<SoftwareContainer>() is not null && umacDevice.AvailableDeviceFunctionRights.Count > 0)
                    {
                        return true;
                    }
                }
            }

            // Reached when no item at either level has a software container, or when the device
            // offers no function rights.
            return false;
        }

        internal static bool IsHmi(DeviceItem deviceItem, out HmiType type)
        {
            // Classifies an item by its software. Unified HMI software is tested before Classic
            // HMI targets, and an item without a software container or with other software yields
            // false.
            SoftwareContainer softwareContainer = deviceItem.GetService<SoftwareContainer>();
            if (softwareContainer != null)
            {
                var software = softwareContainer.Software;
                if (software is Siemens.Engineering.HmiUnified.HmiSoftware hmi)
                {
                    type = HmiType.UnifiedHmi;
                    return true;
                }

                if (software is HmiTarget hmiClassic)
                {
                    type = HmiType.ClassicHmi;
                    return true;
                }
            }

            // The out value must be assigned on every path. ClassicHmi is only a placeholder when
            // false is returned, so callers read type only after true.
            type = HmiType.ClassicHmi;
            return false;
        }

        /// <summary>
        /// Retrieves the HMI target of a device.
        /// </summary>
        /// <param name="device">The device to retrieve the HMI target from.</param>
        /// <returns>The HMI target of the device.</returns>
        private HmiTarget GetHmiTarget(Siemens.Engineering.HW.Device device)
        {
            // The first item with a software container decides the result. If its software is not
            // an HmiTarget, null is returned and later items are not checked.
            foreach (var deviceItem in device.DeviceItems)
            {
                SoftwareContainer softwareContainer = deviceItem.GetService<SoftwareContainer>();
                if (softwareContainer != null)
                {
                    return softwareContainer.Software as HmiTarget;
                }
            }

            return null;
        }

        /// <summary>
        /// Retrieves the PLC software of a device.
        /// </summary>
        /// <param name="device">The device to retrieve the PLC software from.</param>
        /// <returns>The PLC software of the device.</returns>
        private PlcSoftware GetPlcSoftware(Siemens.Engineering.HW.Device device)
        {
            // As in GetHmiTarget, the first item with a software container decides the result.
            // Software of any other type gives null even if a later item holds PLC software.
            foreach (var deviceItem in device.DeviceItems)
            {
                SoftwareContainer softwareContainer = deviceItem.GetService<SoftwareContainer>();
                if (softwareContainer != null)
                {
                    return softwareContainer.Software as PlcSoftware;
                }
            }

            return null;
        }

        /// <summary>
        /// Deletes the TIA Portal project.
        /// </summary>
        public void Delete()
        {
            _log.Info("Deleting project...");
            try
            {
                // The directory is read before the project is closed and used after it.
                DirectoryInfo projectDirectory = null;

                if (_tiaSession != null)
                {
                    // With a session, the path comes from the session's project and the session is
                    // closed; otherwise the project's own path is used and the cast project is
                    // closed.
                    projectDirectory = _tiaSession.Project.Path.Directory;
                    _tiaSession.Close();
                }
                else
                {
                    projectDirectory = _tiaProject.Path.Directory;
                    ((Siemens.Engineering.Project)_tiaProject).Close();
                }

                if (projectDirectory != null)
                {
                    _log.Debug($"Deleting project directory '{projectDirectory.FullName}'");
                    // Deletes the folder recursively with all its contents. IO errors here are not
                    // Openness exceptions and reach the caller unconverted.
                    projectDirectory.Delete(true);
                }

                // Dispose runs only after the directory is gone. If closing or deleting throws,
                // the object is not disposed.
                Dispose();
                _log.Debug("Project deleted successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Any call that reaches this base-class override throws NotSupportedException; removing a
        /// project goes through Delete instead.
        /// </summary>
        protected override void InnerDelete()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Starts a Transaction. A transaction can be used to hide multiple changes with an undo function.
        /// </summary>
        /// <param name="undoText">Name of the undo step. It will also be active in undo history.</param>
        /// <param name="dialogText">Name of the dialog text. It is shown while the scriptor accesses a project.</param>
        public void StartTransaction(string undoText, string dialogText)
        {
            // A second start while both fields are set only logs a warning and keeps the running
            // transaction with its original texts.
            if (_exclusiveAccess != null && _transaction != null)
            {
                _log.Warn("The project is already in transaction");
                return;
            }

            // An empty undo text or dialog text is replaced by a fixed default label.
            if (string.IsNullOrEmpty(undoText))
            {
                undoText = "TiaScriptingUndo";
            }

            if (string.IsNullOrEmpty(dialogText))
            {
                dialogText = "TiaScriptingAccess";
            }

            _log.Info($"Starting transaction (undo: '{undoText}', dialog: '{dialogText}')...");
            // The portal lookup is outside the try block, so its exceptions are not converted and
            // no field has been changed yet.
            Siemens.Engineering.TiaPortal process = BasicHelper.GetParentPortal(_tiaProject);

            try
            {
                // The exclusive access is opened before the transaction and holds it. If
                // Transaction throws, the exclusive access is released again and cleared.
                _exclusiveAccess = process.ExclusiveAccess(dialogText);
                _transaction = _exclusiveAccess.Transaction(_tiaProject, undoText);
                _log.Debug("Transaction started successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _exclusiveAccess?.Dispose();
                _exclusiveAccess = null;
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
        }

        /// <summary>
        /// Ends an transaction. Changes inside a transaction will not be set or reverted after execution.
        /// </summary>
        /// <param name="rollback">If False, all changes are set. If true, all changes are reverted.</param>
        public void EndTransaction(bool rollback = false)
        {
            // Without an active transaction, the method only logs a warning and returns.
            if (_exclusiveAccess != null && _transaction != null)
            {
                _log.Info($"Ending transaction (rollback: {rollback})...");
                Siemens.Engineering.TiaPortal process = BasicHelper.GetParentPortal(_tiaProject);

                try
                {
                    // Commit is requested before Dispose. With rollback set to true, the
                    // transaction is disposed without that request, which reverts its changes.
                    if (!rollback)
                    {
                        _transaction.CommitOnDispose();
                    }

                    // The transaction is disposed before the exclusive access it was created from.
                    _transaction.Dispose();
                    _exclusiveAccess.Dispose();
                    // The fields are cleared only after both disposals succeed. If one throws,
                    // they keep their values and the project still counts as in a transaction.
                    _transaction = null;
                    _exclusiveAccess = null;
                    _log.Debug("Transaction ended successfully");
                }
                catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
                {
                    var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                    _log.Error("", openessAccessException);
                    throw openessAccessException;
                }
            }
            else
            {
                _log.Warn("The project is not in transaction");
                return;
            }
        }

        /// <summary>
        /// Updates the transaction dialog text.
        /// </summary>
        /// <param name="dialogText">Name of the dialog text. It is shown while the scriptor accesses a project.</param>
        public void UpdateTransaction(string dialogText)
        {
            // Applies only while a transaction is active. The new text replaces the dialog text of
            // the existing exclusive access.
            if (_exclusiveAccess != null && _transaction != null)
            {
                try
                {
                    _log.Info($"Updating transaction dialog text to '{dialogText}'");
                    // An empty text leaves the current dialog text unchanged.
                    if (!string.IsNullOrEmpty(dialogText))
                    {
                        _exclusiveAccess.Text = dialogText;
                    }
                    else
                    {
                        _log.Warn("The project is not in transaction");
                    }
                    _log.Debug("Transaction dialog text updated successfully");
                }
                catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
                {
                    var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                    _log.Error("", openessAccessException);
                    throw openessAccessException;
                }
            }
            else
            {
                _log.Warn("The project is not in transaction");
            }
        }

        /// <summary>
        /// Opens the topology editor of the project.
        /// </summary>
        public void OpenTopologyEditor()
        {
            try
            {
                _log.Info("Opening topology editor...");
                // The editor is shown only when TIA Portal runs with a user interface. In other
                // modes a warning is logged instead of an error.
                if (BasicHelper.GetParentPortal(_tiaProject).GetCurrentProcess().Mode == TiaPortalMode.WithUserInterface)
                {
                    _tiaProject.ShowHwEditor(View.Topology);
                    _log.Debug("Topology editor opened successfully");
                }
                else
                {
                    _log.Warn("Topology editor cannot be opened: TIA Portal is running without user interface");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
        }

        /// <summary>
        /// Opens the network editor of the project.
        /// </summary>
        public void OpenNetworkEditor()
        {
            try
            {
                _log.Info("Opening network editor...");
                // Uses the same mode check as OpenTopologyEditor and shows the network view
                // instead.
                if (BasicHelper.GetParentPortal(_tiaProject).GetCurrentProcess().Mode == TiaPortalMode.WithUserInterface)
                {
                    _tiaProject.ShowHwEditor(View.Network);
                    _log.Debug("Network editor opened successfully");
                }
                else
                {
                    _log.Warn("Network editor cannot be opened: TIA Portal is running without user interface");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
        }

        /// <summary>
        /// Checks if the project uses a local session.
        /// </summary>
        /// <returns>True if the project uses a local session, false otherwise.</returns>
        public bool IsLocalSession()
        {
            try
            {
                _log.Info("Checking if project is using local session...");
                // The answer depends only on whether a session was passed to the constructor; no
                // TIA Portal call is made.
                if (_tiaSession != null)
                {
                    _log.Debug("Project is using local session");
                    return true;
                }

                _log.Debug("Project is not using local session");
                return false;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Commits the project with a message and closes it.
        /// </summary>
        /// <param name="commitMessage">The message that should be added to the commit of the project.</param>
        public int CommitAndClose(string commitMessage)
        {
            try
            {
                // Stays -1 when there is no session, because a directly opened project is only
                // closed, with no commit and no revision.
                int revision = -1;
                if (string.IsNullOrWhiteSpace(commitMessage))
                {
                    // Thrown inside the try but not matched by the filter, so it reaches the
                    // caller unchanged before anything is closed.
                    throw new ArgumentNullException(nameof(commitMessage));
                }

                _log.Info($"Committing and closing project with message: '{commitMessage}'...");
                if (_tiaSession != null)
                {
                    // The session returns the revision number created by the commit, and that
                    // number is passed back to the caller.
                    revision = _tiaSession.CloseAndCommit(commitMessage);
                    _log.Debug($"Project committed at revision {revision} with message: '{commitMessage}'");
                }
                else
                {
                    ((Siemens.Engineering.Project)_tiaProject).Close();
                }
                _log.Debug("Project closed successfully");
                return revision;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
        }

        /// <inheritdoc cref="IProject.ExportProjectTexts"/>
        public void ExportProjectTexts(string exportFilePath, string sourceLanguage = null! /* it is optional, so inform to the compiler that there is no need to warn about a null value assigment */, string targetLanguage = null! /* it is optional, so inform to the compiler that there is no need to warn about a null value assigment */)
        {
            try
            {
                // As elsewhere, this ArgumentNullException is not matched by the catch filter and
                // reaches the caller unchanged.
                if (string.IsNullOrWhiteSpace(exportFilePath))
                {
                    throw new ArgumentNullException(nameof(exportFilePath));
                }

                _log.Info($"Starting export of project texts. Source language: '{sourceLanguage}', Target language: '{targetLanguage}', Export file: '{exportFilePath}'");

                // Resolve source language
                Siemens.Engineering.Language spLanguage = null!; /* set to null for the compilator to no warn us */
                // Source and target languages are both resolved against the project's language
                // settings before any file is written.
                var projectLanguageSettings = _tiaProject.LanguageSettings;
                if (!string.IsNullOrEmpty(sourceLanguage))
                {
                    // GetCultureInfo throws CultureNotFoundException for an unknown culture name,
                    // and that exception is not converted here. A known culture that the project
                    // lacks makes Find return null.
                    spLanguage = projectLanguageSettings.Languages.Find(CultureInfo.GetCultureInfo(sourceLanguage));
                    if (spLanguage == null)
                    {
                        string localSourceIsNotSupportedMsg = $"Source language '{sourceLanguage}' is not part of the project supported languages.";
                        _log.Error(localSourceIsNotSupportedMsg);
                        // This OpennessAccessException is created here with its own message and
                        // thrown directly.
                        throw new OpennessAccessException(localSourceIsNotSupportedMsg);
                    }
                    _log.Debug($"Using provided source language: '{spLanguage.Culture.Name}'");
                }
                else
                {
                    // Without a source language, the project reference language is used.
                    spLanguage = projectLanguageSettings.ReferenceLanguage;
                    _log.Debug($"No source language provided, using project reference language '{spLanguage.Culture.Name}' as source.");
                }

                // Resolve target languages
                var targetLanguages = new List<CultureInfo>();
                if (!string.IsNullOrEmpty(targetLanguage))
                {
                    var spTargetLanguageCultureInfo = CultureInfo.GetCultureInfo(targetLanguage);
                    // A target must be among the active languages, while the source only has to be
                    // among the project languages.
                    if (projectLanguageSettings.ActiveLanguages.Find(spTargetLanguageCultureInfo) == null)
                    {
                        string locationTargetIsNotSupportedMsg = $"Target language '{spTargetLanguageCultureInfo.Name}' is not part of the project active languages.";
                        _log.Error(locationTargetIsNotSupportedMsg);
                        throw new OpennessAccessException(locationTargetIsNotSupportedMsg);
                    }
                    targetLanguages.Add(spTargetLanguageCultureInfo);
                    _log.Debug($"Using provided target language: '{spTargetLanguageCultureInfo.Name}'");
                }
                else
                {
                    // Without a target, every active language becomes a target, and each one gets
                    // its own file below.
                    targetLanguages.AddRange(projectLanguageSettings.ActiveLanguages.Select(l => l.Culture));
                    _log.Debug($"No target language provided, using all active languages as targets: {string.Join(", ", targetLanguages.Select(c => c.Name))}");
                }
                
                // An empty target list returns after a warning, without exporting anything.
                if (targetLanguages.Count == 0)
                {
                    _log.Warn("No active target languages available for project text export.");
                    return;
                }

                // Iterate multiple languages, if detected, generating a complementary filename for each one
                foreach (var language in targetLanguages)
                {
                    string computeFileNameForExportFilePath;
                    // Example: with C:\Out\texts.xlsx and the targets de-DE and en-US, the files
                    // C:\Out\texts_de-DE.xlsx and C:\Out\texts_en-US.xlsx are written. A single
                    // target uses the path unchanged.
                    if (targetLanguages.Count != 1)
                    {
                        // If the path has no directory part, the suffixed file name stays relative
                        // to the current directory.
                        computeFileNameForExportFilePath = Path.Combine(
                            Path.GetDirectoryName(exportFilePath) ?? string.Empty,
                            $"{Path.GetFileNameWithoutExtension(exportFilePath)}_{language.Name}{Path.GetExtension(exportFilePath)}");
                    }
                    else
                    {
                        computeFileNameForExportFilePath = exportFilePath;
                    }

                    var fileInfo = new FileInfo(computeFileNameForExportFilePath);
                    // Each export uses the same source culture and one target culture per file.
                    _tiaProject.ExportProjectTexts(fileInfo, spLanguage.Culture, language);
                    // The existence check only chooses between a debug and a warning entry; a
                    // missing file does not raise an error.
                    if (File.Exists(computeFileNameForExportFilePath))
                    {
                        _log.Debug($"Successfully exported project texts to '{fileInfo.FullName}' (target: '{language.Name}').");
                    }
                    else
                    {
                        _log.Warn($"Export operation completed, but file '{fileInfo.FullName}' does not exist (target: '{language.Name}').");
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
        }

        /// <inheritdoc cref="IProject.ImportProjectTexts"/>
        public ReturnCode ImportProjectTexts(string importFilePath, bool updateSourceLanguage)
        {
            try
            {
                // Starts as Error, so a result state not listed in the switch also returns Error.
                ReturnCode result = ReturnCode.Error;
                if (string.IsNullOrWhiteSpace(importFilePath))
                {
                    throw new ArgumentNullException(nameof(importFilePath));
                }

                if (!File.Exists(importFilePath))
                {
                    // The existence check runs inside the try, but FileNotFoundException is not
                    // matched by the filter and reaches the caller unchanged.
                    throw new FileNotFoundException(message: null, fileName: importFilePath);
                }

                _log.Info($"Starting import of project texts. Import file: '{importFilePath}', Update source language: {updateSourceLanguage}");

                var fileInfo = new FileInfo(importFilePath);
                // The import reports its outcome as a state plus a log file path instead of
                // throwing, and that path appears in each log entry below.
                ProjectTextResult importResult = _tiaProject.ImportProjectTexts(fileInfo, updateSourceLanguage);
                switch (importResult.State)
                {
                    case ProjectTextResultState.Error:
                        _log.Error($"Importing project texts failed with error. See log: '{importResult.Path}'");
                        result = ReturnCode.Error;
                        break;
                    case ProjectTextResultState.Success:
                        _log.Debug($"Importing project texts completed successfully. See log: '{importResult.Path}'");
                        result = ReturnCode.Success;
                        break;
                    case ProjectTextResultState.Warning:
                        _log.Warn($"Importing project texts completed with warning. See log: '{importResult.Path}'");
                        // Warnings map to ReturnCode.Warnings, so callers can tell partial success
                        // apart from failure.
                        result = ReturnCode.Warnings;
                        break;
                }

                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
        }

        /// <inheritdoc cref="IProject.ImportApplicationTests"/>
        public void ImportApplicationTests(string importRootDirectory, GeneralImportOptions importOptions, TestSuiteTestCaseImportOptions tsLoadOptions)
        {
            try
            {
                // Find test suite service
                var testService = _tiaProject.GetService<TestSuiteService>();

                // Map to ImportOptions
                Siemens.Engineering.ImportOptions libImportOptions = Siemens.Engineering.ImportOptions.Override;
                // Each GeneralImportOptions value is mapped case by case to a library
                // ImportOptions value. Values outside the four listed cases fall back to Override.
                switch (importOptions)
                {
                    case GeneralImportOptions.Ignore:
                        libImportOptions = Siemens.Engineering.ImportOptions.None;
                        break;
                    case GeneralImportOptions.Override:
                        libImportOptions = Siemens.Engineering.ImportOptions.Override;
                        break;
                    case GeneralImportOptions.Append:
                        libImportOptions = Siemens.Engineering.ImportOptions.SkipInactiveCultures;
                        break;
                    case GeneralImportOptions.SkipExisting:
                        libImportOptions = Siemens.Engineering.ImportOptions.ActivateInactiveCultures;
                        break;
                    default:
                        libImportOptions = Siemens.Engineering.ImportOptions.Override;
                        break;
                }

                // Map to TCLoadOptions
                Siemens.Engineering.TestSuite.ApplicationTest.TCLoadOptions targetTcLoadOptions = Siemens.Engineering.TestSuite.ApplicationTest.TCLoadOptions.All;
                // One contract option feeds two library enums: TCLoadOptions for single test case
                // files here, and TSLoadOptions below for test suite files. Unknown values fall
                // back to All in both.
                switch (tsLoadOptions)
                {
                    case TestSuiteTestCaseImportOptions.All:
                        targetTcLoadOptions = Siemens.Engineering.TestSuite.ApplicationTest.TCLoadOptions.All;
                        break;
                    case TestSuiteTestCaseImportOptions.OnltyTestcases:
                        targetTcLoadOptions = Siemens.Engineering.TestSuite.ApplicationTest.TCLoadOptions.OnlyTestCases;
                        break;
                    default:
                        targetTcLoadOptions = Siemens.Engineering.TestSuite.ApplicationTest.TCLoadOptions.All;
                        break;
                }

                // Map to TSLoadOptions
                TSLoadOptions tsTsLoadOptions = TSLoadOptions.All;
                switch (tsLoadOptions)
                {
                    case TestSuiteTestCaseImportOptions.All:
                        tsTsLoadOptions = TSLoadOptions.All;
                        break;
                    case TestSuiteTestCaseImportOptions.OnltyTestcases:
                        tsTsLoadOptions = TSLoadOptions.OnlyTestCases;
                        break;
                    default:
                        tsTsLoadOptions = TSLoadOptions.All;
                        break;
                }


                // Collect test cases for each import file type
                List<IEngineeringObject> appTestCases = new List<IEngineeringObject>();
                // Without the test suite service, nothing is imported and no exception is raised.
                if (testService != null)
                {
                    _log.Info($"Starting import of application test cases from directory: {importRootDirectory}, ImportOptions: {importOptions}, TCLoadOptions: {tsLoadOptions}");
                    // Only files directly in the directory are read, not subfolders. A missing
                    // directory makes GetFiles throw an exception that is not converted.
                    foreach (var fileElement in Directory.GetFiles(importRootDirectory))
                    {
                        // EndsWith here is case-sensitive, so a file ending in .tat is ignored.
                        // .TAT files load as single test case files and .TTST files as test
                        // suites.
                        if (fileElement.EndsWith(".TAT"))
                        {
                            // Load application test cases from each application test
                            foreach (var testCase in testService.ApplicationTestGroup.TestCases.LoadFromFile(new FileInfo(fileElement), libImportOptions, targetTcLoadOptions))
                            {
                                appTestCases.Add(testCase);
                            }
                        }
                        if (fileElement.EndsWith(".TTST"))
                        {
                            // Load application test cases from each test suite
                            foreach (var testCase in testService.ApplicationTestGroup.LoadFromFile(new FileInfo(fileElement), libImportOptions, tsTsLoadOptions))
                            {
                                appTestCases.Add(testCase);
                            }
                        }
                    }
                    // The collected objects serve only the count in this log entry.
                    if (appTestCases.Count > 0)
                    {
                        _log.Debug($"Successfully imported {appTestCases.Count} application test cases from directory: {importRootDirectory}");
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
        }

        /// <inheritdoc cref="IProject.ImportSystemTests"/>
        public void ImportSystemTests(string importRootDirectory, GeneralImportOptions importOptions, TestSuiteTestCaseImportOptions tsLoadOptions)
        {
            try
            {
                // Find test suite service
                var testService = _tiaProject.GetService<TestSuiteService>();

                // Map to ImportOptions
                Siemens.Engineering.ImportOptions libImportOptions = Siemens.Engineering.ImportOptions.Override;
                // The option mapping matches ImportApplicationTests, using the system test
                // TCLoadOptions below.
                switch (importOptions)
                {
                    case GeneralImportOptions.Ignore:
                        libImportOptions = Siemens.Engineering.ImportOptions.None;
                        break;
                    case GeneralImportOptions.Override:
                        libImportOptions = Siemens.Engineering.ImportOptions.Override;
                        break;
                    case GeneralImportOptions.Append:
                        libImportOptions = Siemens.Engineering.ImportOptions.SkipInactiveCultures;
                        break;
                    case GeneralImportOptions.SkipExisting:
                        libImportOptions = Siemens.Engineering.ImportOptions.ActivateInactiveCultures;
                        break;
                    default:
                        libImportOptions = Siemens.Engineering.ImportOptions.Override;
                        break;
                }

                // Map to TCLoadOptions
                Siemens.Engineering.TestSuite.SystemTest.TCLoadOptions targetTcLoadOptions = Siemens.Engineering.TestSuite.SystemTest.TCLoadOptions.All;
                switch (tsLoadOptions)
                {
                    case TestSuiteTestCaseImportOptions.All:
                        targetTcLoadOptions = Siemens.Engineering.TestSuite.SystemTest.TCLoadOptions.All;
                        break;
                    case TestSuiteTestCaseImportOptions.OnltyTestcases:
                        targetTcLoadOptions = Siemens.Engineering.TestSuite.SystemTest.TCLoadOptions.OnlyTestCases;
                        break;
                    default:
                        targetTcLoadOptions = Siemens.Engineering.TestSuite.SystemTest.TCLoadOptions.All;
                        break;
                }

                // Collect test cases for each import file type
                List<SystemTestCase> systemTestCases = new List<SystemTestCase>();
                if (testService != null)
                {
                    _log.Info($"Starting import of system test cases from directory: {importRootDirectory}, ImportOptions: {importOptions}, TCLoadOptions: {tsLoadOptions}");
                    // A failing file stops the loop, so later files in the directory are not read.
                    foreach (var fileElement in Directory.GetFiles(importRootDirectory))
                    {
                        // Only .TST files are loaded, matched case-sensitively, from the top level
                        // of the directory.
                        if (fileElement.EndsWith(".TST"))
                        {
                            // Load system test cases from each system test file
                            foreach (var testCase in testService.SystemTestGroup.SystemTestCases.LoadFromFile(new FileInfo(fileElement), libImportOptions, targetTcLoadOptions))
                            {
                                systemTestCases.Add(testCase);
                            }
                        }
                    }
                    if (systemTestCases.Count > 0)
                    {
                        _log.Debug($"Successfully imported {systemTestCases.Count} system test cases from directory: {importRootDirectory}");
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
        }

        /// <inheritdoc cref="IProject.ImportRuleSets"/>
        public void ImportRuleSets(string importRootDirectory, GeneralImportOptions importOptions, TestSuiteRuleSetImportOptions rsLoadOptions)
        {
            try
            {
                // Find test suite service
                var testService = _tiaProject.GetService<TestSuiteService>();

                // Map to ImportOptions
                Siemens.Engineering.ImportOptions libImportOptions = Siemens.Engineering.ImportOptions.Override;
                switch (importOptions)
                {
                    case GeneralImportOptions.Ignore:
                        libImportOptions = Siemens.Engineering.ImportOptions.None;
                        break;
                    case GeneralImportOptions.Override:
                        libImportOptions = Siemens.Engineering.ImportOptions.Override;
                        break;
                    case GeneralImportOptions.Append:
                        libImportOptions = Siemens.Engineering.ImportOptions.SkipInactiveCultures;
                        break;
                    case GeneralImportOptions.SkipExisting:
                        libImportOptions = Siemens.Engineering.ImportOptions.ActivateInactiveCultures;
                        break;
                    default:
                        libImportOptions = Siemens.Engineering.ImportOptions.Override;
                        break;
                }

                // Map to RSLoadOptions
                RSLoadOptions targetTcLoadOptions = RSLoadOptions.RuleSetAndConfiguredRules;
                // Each rule set option has a library counterpart of the same name. Unknown values
                // fall back to RuleSetAndConfiguredRules.
                switch (rsLoadOptions)
                {
                    case TestSuiteRuleSetImportOptions.AllPreconfiguredRules:
                        targetTcLoadOptions = RSLoadOptions.AllPreconfiguredRules;
                        break;
                    case TestSuiteRuleSetImportOptions.ConfiguredCustomRules:
                        targetTcLoadOptions = RSLoadOptions.ConfiguredCustomRules;
                        break;
                    case TestSuiteRuleSetImportOptions.PreconfiguredRuleSets:
                        targetTcLoadOptions = RSLoadOptions.PreconfiguredRuleSets;
                        break;
                    case TestSuiteRuleSetImportOptions.RuleSetAndConfiguredRules:
                        targetTcLoadOptions = RSLoadOptions.RuleSetAndConfiguredRules;
                        break;
                    case TestSuiteRuleSetImportOptions.WholeThingAsProvided:
                        targetTcLoadOptions = RSLoadOptions.WholeThingAsProvided;
                        break;
                    default:
                        targetTcLoadOptions = RSLoadOptions.RuleSetAndConfiguredRules;
                        break;
                }

                // Collect rule sets for each import file
                List<Siemens.Engineering.TestSuite.StyleGuide.RuleSet> ruleSets = new List<Siemens.Engineering.TestSuite.StyleGuide.RuleSet>();
                if (testService != null)
                {
                    _log.Info($"Starting import of rulesets from directory: {importRootDirectory}, ImportOptions: {importOptions}, RuleSetImportOptions: {rsLoadOptions}");
                    foreach (var fileElement in Directory.GetFiles(importRootDirectory))
                    {
                        // Every .xml file directly in the directory is loaded as a rule set file,
                        // matched case-sensitively. A load failure stops the loop, so later files
                        // are not read.
                        if (fileElement.EndsWith(".xml"))
                        {
                            // Load rule sets from each rule set file
                            foreach (var ruleSet in testService.StyleGuideGroup.RuleSets.LoadFromFile(new FileInfo(fileElement), libImportOptions, targetTcLoadOptions))
                            {
                                ruleSets.Add(ruleSet);
                            }
                        }
                    }
                    if (ruleSets.Count > 0)
                    {
                        _log.Debug($"Successfully imported {ruleSets.Count} rulesets from directory: {importRootDirectory}");
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openessAccessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openessAccessException);
                throw openessAccessException;
            }
        }

        /// <summary>
        /// Releases all resources used by the current instance of the <see cref="Project"/> class.
        /// </summary>
        /// <param name="disposing">If <c>true</c> the call is from the public IDisposable.Dispose method, otherwise the call is from the finalizer.</param>
        protected void Dispose(bool disposing)
        {
            // Only the flag changes, and only on the first call; later calls do nothing.
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// Releases all resources used by the current instance of the <see cref="Project"/> class.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Finalization is suppressed once Dispose has run, so the finalizer's Dispose(false)
            // call is skipped.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~Project()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }
    }
}
