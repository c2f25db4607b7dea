using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using static Siemens.TiaPortal.OpennessApi20.Implementations.RuleSet;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Cax;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SiVArc;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.TechnologicalObjects.Motion;
using Siemens.Engineering.TestSuite;
using Siemens.Engineering.TestSuite.ApplicationTest;
using Siemens.Engineering.TestSuite.StyleGuide;
using Siemens.Engineering.TestSuite.SystemTest;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using EngineeringException = Siemens.Engineering.EngineeringException;
using Siemens.Engineering.Security;
using System.Runtime.InteropServices;
using Siemens.Engineering.Umac;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization.PasswordPolicySettings;
using System.Reflection.Emit;


namespace Siemens.TiaPortal.OpennessApi20.Implementations
{
	/// <summary>
	///     Represents Tia portap project
	/// </summary>
	/// <seealso cref="BaseScripting" />
	/// <seealso cref="IProject" />
	/// <seealso cref="IDisposable" />
	public sealed class Project : BaseScripting, IProject
	{
		private log4net.ILog _log = LogManager.GetLogger(typeof(Project));
		private bool _disposed;
		/// <summary>
		/// The name and path limits are checked before the directory's existence, so an over-long
		/// path fails even for a missing directory.
		/// </summary>
		private const int MaxTiaPortalProjectNameLength = 94; //Project names cannot be longer than 94 characters.
		private const int MaxTiaPortalProjectPathLength = 143;
		private const int MaxTiaPortalArchiveNameLength = 88;
		private const int MaxTiaPortalArchivePathLength = 251;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ExclusiveAccess _exclusiveAccess;

		private Transaction _transaction;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly TiaPortalMode _tiaPortalMode;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly Siemens.Engineering.Multiuser.LocalSession _tiaSession;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly ProjectBase _tiaProject;

		/// <summary>
		///     Initializes a new instance of the <see cref="Project"/> class.
		/// </summary>
		/// <param name="tiaPortalProject">The TIA portal project.</param>
		/// <exception cref="System.ArgumentNullException">tiaPortalProject</exception>
		internal Project(Siemens.Engineering.Multiuser.LocalSession tiaSession, ProjectBase tiaProject)
			: base(tiaProject, LogManager.GetLogger(typeof(Project)))
		{
			// The UI mode is captured once at construction. The editor methods check this stored
			// value, not the live process.
			_tiaPortalMode = GlobalDataService.Instance.TiaProcess.Mode;
			_tiaSession = tiaSession;
			_tiaProject = tiaProject ?? throw new ArgumentNullException(nameof(tiaProject));
		}

		/// <summary>
		/// Gets the portal.
		/// </summary>
		/// <returns>Handle to the tia portal instance</returns>
		/// <exception cref="OpennessAccessException"></exception>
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
		///     Saves the Tia portal project.
		/// </summary>
		/// <exception cref="OpennessAccessException"></exception>
		public void Save()
		{
			try
			{
				_log.Info("Save project...");

				// A null _tiaSession means a plain project. The casts to
				// Siemens.Engineering.Project in the else branches rely on this.
				if (_tiaSession != null)
				{
					_tiaSession.Save();
				}
				else
				{
					((Siemens.Engineering.Project)_tiaProject).Save();
				}

				_log.Info("Project saved!");
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		public void Close()
		{
			try
			{
				// API does not support to disconnect a local session from the TIA Portal process.
				// Calling this function will close the project and teh local session at the same time.
				if (_tiaSession is not null)
				{
					// Closing a local session also closes its project. Afterwards this object must
					// not be used for project calls.
					_tiaSession.Close();
				}
				else
				{
					((Siemens.Engineering.Project)_tiaProject).Close();
				}

				_log.Info("Project closed!");
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// Sets the simulation support during block compilation.
		/// </summary>
		/// <param name="value">if set to <c>true</c> [value].</param>
		/// <exception cref="OpennessAccessException"></exception>
		public void SetSimulationSupport(bool value)
		{
			try
			{
				// The setter and log run only on change, so an unchanged value causes no write to
				// the project.
				if (_tiaProject.IsSimulationDuringBlockCompilationEnabled != value)
				{
					_tiaProject.IsSimulationDuringBlockCompilationEnabled = value;
					_log.Info(string.Format("Set Simulation Support to: {0}", value));
				}
			}
			catch (Exception ex) when(ex is EngineeringException || ex is NonRecoverableException)
			{
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// Archives the project to a zip-file in the given directory.
		/// </summary>
		/// <param name="targetDirectoryPath">The target directory path.</param>
		/// <param name="archiveName">The name of the archive without file extension.</param>
		/// <param name="deleteExistingArchive">If an existing archive should be deleted.</param>
		/// <returns>Returns the path to the created archive.</returns>
		/// <exception cref="System.ArgumentNullException">targetDirectoryPath</exception>
		/// <exception cref="System.ArgumentOutOfRangeException">archiveName</exception>
		/// <exception cref="System.IO.DirectoryNotFoundException">The directory  + targetDirectoryPath +  does not exist.</exception>
		/// <exception cref="System.InvalidOperationException"></exception>
		/// <exception cref="OpennessAccessException"></exception>
		public string Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive)
		{
			if (string.IsNullOrWhiteSpace(targetDirectoryPath))
				throw new ArgumentNullException(nameof(targetDirectoryPath));
			if (archiveName.Length > MaxTiaPortalArchiveNameLength)
				throw new ArgumentOutOfRangeException(nameof(archiveName), "The archive name is too long");

			var targetDirectory = new DirectoryInfo(targetDirectoryPath);
			// Path.Combine inserts a separator. For example, a 130-character directory plus a
			// 12-character name gives 143 characters here, which passes the 251 archive limit. The
			// same sum is checked against 143 in SaveAs.
			if (Path.Combine(targetDirectory.FullName, archiveName).Length > MaxTiaPortalArchivePathLength)
				throw new ArgumentOutOfRangeException(nameof(targetDirectoryPath), "The archive path is too long.");
			if (!targetDirectory.Exists)
				throw new DirectoryNotFoundException("The directory " + targetDirectoryPath + " does not exist.");
			if (Directory.Exists(Path.Combine(targetDirectory.FullName, archiveName)))
				throw new InvalidOperationException("The archive " + archiveName +
				                                    " cannot be stored next to a directory with the same name.");

			// The archive extension comes from the project file extension. A leading "z" is added
			// after the dot, so a project ending in ".abc" gives an archive ending in ".zabc". The
			// length checks above measure the name without this extension.
			var archiveFileName = archiveName + ".z" + _tiaProject.Path.Extension.Substring(1);
			var zipArchiveFileName = Path.Combine(targetDirectory.FullName, archiveFileName);
			if (_tiaSession is null && File.Exists(zipArchiveFileName))
			{
				// A local session skips this, so its existing archive is left in place when the
				// NotSupportedException below is thrown.
				if (deleteExistingArchive)
				{
					_log.Info("Delete existing archive file: " + zipArchiveFileName);
					File.Delete(zipArchiveFileName);
				}
				else
				{
					_log.Error("The archive " + zipArchiveFileName + " already exists.");
					throw new InvalidOperationException("The archive " + zipArchiveFileName + " already exists.");
				}
			}

			try
			{
				// API does not support to save to a disconnected session.
				if (_tiaSession is not null)
				{
					// NotSupportedException does not match the catch filter, so it reaches the
					// caller unwrapped, not as OpennessAccessException.
					throw new NotSupportedException("Local sessions cannot be archived in this API version.");
				}

				((Siemens.Engineering.Project)_tiaProject).Archive(targetDirectory, archiveFileName,
					ProjectArchivationMode.DiscardRestorableDataAndCompressed);
				_log.Info("Successfully archived project " + archiveFileName);
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				_log.Error(ex.Message?.Trim() ?? "");
				throw new OpennessAccessException(ex.Message?.Trim());
			}

			return zipArchiveFileName;
		}

		/// <summary>
		/// Saves the project to an directory new name.
		/// </summary>
		/// <param name="targetDirectoryPath">The target directory path.</param>
		/// <param name="projectName">The new project name.</param>
		/// <returns>The full path of the saved project.</returns>
		/// <exception cref="System.ArgumentNullException">targetDirectoryPath</exception>
		/// <exception cref="System.ArgumentOutOfRangeException">projectName</exception>
		/// <exception cref="System.IO.DirectoryNotFoundException">The directory  + targetDirectoryPath +  does not exist.</exception>
		/// <exception cref="System.InvalidOperationException"></exception>
		/// <exception cref="OpennessAccessException"></exception>
		public string SaveAs(string targetDirectoryPath, string projectName)
		{
			if (string.IsNullOrWhiteSpace(targetDirectoryPath))
				throw new ArgumentNullException(nameof(targetDirectoryPath));
			if (projectName.Length > MaxTiaPortalProjectNameLength)
				throw new ArgumentOutOfRangeException(nameof(projectName), "The project name is too long.");

			var targetDirectory = new DirectoryInfo(targetDirectoryPath);
			if (Path.Combine(targetDirectory.FullName, projectName).Length > MaxTiaPortalProjectPathLength)
				throw new ArgumentOutOfRangeException(nameof(targetDirectoryPath), "The project path is too long.");
			if (!targetDirectory.Exists)
				throw new DirectoryNotFoundException("The directory " + targetDirectoryPath + " does not exist.");
			var targetPath = Path.Combine(targetDirectory.FullName, projectName);
			if (Directory.Exists(targetPath))
				throw new InvalidOperationException("The project " + projectName + " already exists.");

			try
			{
				// API does not support to save to a disconnected session.
				if (_tiaSession is not null)
				{
					throw new NotSupportedException("Local sessions cannot be saved as another name in this API version.");
				}

				((Siemens.Engineering.Project)_tiaProject).SaveAs(new DirectoryInfo(targetPath));
				// This is read after SaveAs, so it returns whatever path the project reports once
				// the save has finished.
				return _tiaProject.Path.FullName;
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				var exception = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", exception);
				throw exception;
			}
		}

		/// <summary>
		///     Exports the Tia portal project cax-data to an aml-file
		/// </summary>
		/// <param name="exportFilePath">
		///     The export file path.
		/// </param>
		/// <param name="logFilePath">
		///     The log file path.
		/// </param>
		/// <returns>
		///     True on success.
		/// </returns>
		public bool ExportCaxData(string exportFilePath, string logFilePath)
		{
			if (string.IsNullOrWhiteSpace(exportFilePath)) throw new ArgumentNullException(nameof(exportFilePath));
			if (string.IsNullOrWhiteSpace(logFilePath)) throw new ArgumentNullException(nameof(logFilePath));

			var exportFileInfo = new FileInfo(exportFilePath);
			// Export refuses to overwrite. Both the AML file and the log file must not exist yet,
			// and their extensions are compared ignoring case.
			if (File.Exists(exportFileInfo.FullName))
				throw new InvalidOperationException("The AML file " + exportFilePath + " already exists.");
			if (!exportFileInfo.Extension.Equals(".aml", StringComparison.OrdinalIgnoreCase))
				throw new NotSupportedException("The file type is not supported.");
			var logFileInfo = new FileInfo(logFilePath);
			if (File.Exists(logFileInfo.FullName))
				throw new InvalidOperationException("The log file " + logFilePath + " already exists.");
			if (!logFileInfo.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
				throw new NotSupportedException("The file type is not supported.");

			try
			{
				var caxProvider = _tiaProject.GetService<CaxProvider>();
				return caxProvider.Export(_tiaProject, exportFileInfo, logFileInfo);
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				var exception = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", exception);
				throw exception;
			}
		}

		/// <summary>
		///     Imports the Tia portal project cax-data from an aml-file
		/// </summary>
		/// <param name="importFilePath">
		///     The import file path.
		/// </param>
		/// <param name="logFilePath">
		///     The log file path.
		/// </param>
		/// <returns>
		///     True on success.
		/// </returns>
		public bool ImportCaxData(string importFilePath, string logFilePath)
		{
			if (string.IsNullOrWhiteSpace(importFilePath)) throw new ArgumentNullException(nameof(importFilePath));
			if (string.IsNullOrWhiteSpace(logFilePath)) throw new ArgumentNullException(nameof(logFilePath));

			var importFileInfo = new FileInfo(importFilePath);
			// Import needs the AML file to exist, but the log file must not exist.
			if (!File.Exists(importFileInfo.FullName)) throw new FileNotFoundException(null, importFilePath);
			if (!importFileInfo.Extension.Equals(".aml", StringComparison.OrdinalIgnoreCase))
				throw new NotSupportedException("The file type is not supported.");
			var logFileInfo = new FileInfo(logFilePath);
			if (File.Exists(logFileInfo.FullName))
				throw new InvalidOperationException("The log file " + logFilePath + " already exists.");
			if (!logFileInfo.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
				throw new NotSupportedException("The file type is not supported.");

			try
			{
				var caxProvider = _tiaProject.GetService<CaxProvider>();
				// RetainTiaDevice is passed on every import and cannot be chosen by the caller.
				return caxProvider.Import(importFileInfo, logFileInfo, CaxImportOptions.RetainTiaDevice);
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				var exception = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", exception);
				throw exception;
			}
		}

		/// <summary>
		/// Opens the topology editor.
		/// </summary>
		public void OpenTopologyEditor()
		{
			try
			{
				// Without a user interface nothing is opened and no error is raised.
				if (_tiaPortalMode == TiaPortalMode.WithUserInterface)
					_tiaProject.ShowHwEditor(Siemens.Engineering.HW.View.Topology);
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				var exception = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", exception);
				throw exception;
			}
		}

		/// <summary>
		/// Opens the network editor.
		/// </summary>
		public void OpenNetworkEditor()
		{
			try
			{
				if (_tiaPortalMode == TiaPortalMode.WithUserInterface)
					_tiaProject.ShowHwEditor(Siemens.Engineering.HW.View.Network);
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				var exception = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", exception);
				throw exception;
			}
		}

		/// <summary>
		/// Web DB generation service.
		/// </summary>
		public void WebBlockGenerate()
		{
			_log.Info(string.Format("Web DB generation ......"));
			foreach (Device device in _tiaProject.Devices)
			{
				foreach (DeviceItem deviceItem in device.DeviceItems)
				{
					if (deviceItem.Classification == DeviceItemClassifications.CPU)
					{
						try
						{
							var serviceWebsit = deviceItem.GetService<WebserverUserDefinedPages>();
							if (Convert.ToBoolean(deviceItem.GetAttribute("WebserverActivate")))
							{
								DirectoryInfo targetDirectory =
									new DirectoryInfo(
										Convert.ToString(deviceItem.GetAttribute("WebserverHTMLDirectory")));
								FileInfo fileInfoUpload = new FileInfo(
									Convert.ToString(deviceItem.GetAttribute("WebserverDefaultHTMLPage")));
								string applicationName = Convert.ToString(deviceItem.GetAttribute("WebserverApplicationName"));
								// WebDBGenerateOptions.Override replaces blocks already generated
								// for this CPU. Directory, start page and application name are all
								// read from the CPU's own webserver attributes.
								serviceWebsit.GenerateBlocks(targetDirectory, fileInfoUpload, applicationName,
									WebDBGenerateOptions.Override);
								_log.Info(string.Format("Web Server UserDefinedPages Blocks Generate :"));
							}
							else
							{
								_log.Info(string.Format("Warning: Web server is not Activate!"));
							}


						}
						catch (Exception ex)
						{
							// Any exception ends the whole method, so CPUs on later devices are
							// not processed. Only the first level of device items is checked for
							// CPUs.
							_log.Error(string.Format("Warning: Web server UserDefinedPages Service :" + ex.Message));
							return;
						}


					}
				}
			}
		}

		/// <summary>
		/// Upgrades the hardware of all devices.
		/// </summary>
		/// <param name="full">if set to <c>true</c> firmware and device version will be updated. Otherwise only firmware.</param>
		public void UpgradeHardware(bool full)
		{
			_log.Info("Start upgrading the hardware");
			var upgrader = new HwUpgrader();
			foreach (var device in GetAllDevices())
			{
				foreach (var item in device.DeviceItems)
				{
					try
					{
						// The safety offline program is logged into before each item is upgraded.
						// One failed login stops the whole upgrade and is reported to the caller; the
						// remaining items and devices are left as they are.
						BasicHelper.LoginToSafetyOfflineProgram(_log, item);
					}
					catch (Exception e)
					{
						_log.Error("ERROR: Upgrading the hardware was not possible" + e.ToString());
						throw new OpennessAccessException(e.Message?.Trim());
					}


					if (full)
					{
						upgrader.UpgradeHardwareFirmwareAndDeviceVersion(item);
					}
					else
					{
						upgrader.UpgradeHardwareFirmwareOnly(item);
					}
				}
			}
		}

		/// <summary>
		/// Updates the modules description.
		/// </summary>
		public void UpdateModuleDescription()
		{
			foreach (var device in GetAllDevices()) //Get All devices
			{
				foreach (DeviceItem deviceItem in device.DeviceItems) //Get all Device Items

				{
					var serviceUpdate = deviceItem.GetService<ModuleDescriptionUpdater>();
					if (serviceUpdate != null)
					{
						_log.Info("Start updating ModuleDescription for device:   " + deviceItem.Name);
						if ((serviceUpdate.CanUpdate))
						{
							try
							{
								serviceUpdate.UpdateModuleDescription();
								_log.Info("Upgrade ModuleDescription successful:   " + deviceItem.Name);
							}
							catch (Exception e)
							{
								_log.Error("ERROR: Upgrade Module Description failed :" + deviceItem.Name);
								_log.Error(e.ToString() ?? "");
								// A failed item is logged and skipped, so the remaining items
								// still get updated. Items without the updater service, or whose
								// CanUpdate is false, are passed over.
								continue;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets all plcs.
		/// </summary>
		/// <returns></returns>
		public IReadOnlyList<IPlc> GetPlcs()
		{
			var results = new List<Plc>();
			try
			{
				// Get all devices. The devices are retrieved recursively from all groups.
				var recursivDevices = GetAllDevices();

				foreach (var device in recursivDevices)
				{
					// Only CPUs on the first level, and CPUs one level under a non-CPU item, are
					// found. CPUs nested deeper are not returned. Only first-level finds are
					// logged.
					foreach (var plc in device.DeviceItems.Where(e => e.Classification == DeviceItemClassifications.CPU))
					{
						_log.Info("Found plc " + plc.Name + " with parent name " + ((Device)plc.Parent)?.Name);
						results.Add(new Plc(plc));
					}

					foreach (var deviceItem in device.DeviceItems.Where(e =>
						         e.Classification != DeviceItemClassifications.CPU))
					{
						foreach (var item in deviceItem.DeviceItems.Where(e =>
							         e.Classification == DeviceItemClassifications.CPU))
						{
							results.Add(new Plc(item));
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error("Error while getting plcs :" + ex.Message);
				throw new OpennessAccessException(ex.Message?.Trim());
			}

			return results.AsReadOnly();
		}

		/// <summary>
		/// Gets all hmis.
		/// </summary>
		/// <returns></returns>
		public IReadOnlyList<IHmi> GetHmis()
		{
			var results = new List<Hmi>();
			try
			{
				// Get all devices. The devices are retrieved recursively from all groups.
				var result = GetAllDevices();

				foreach (var device in result)
				{
					// The first pass checks first-level items and the second pass checks their
					// children. No classification filter is used here; IsHmi decides from the
					// software type.
					foreach (var deviceItem in device.DeviceItems)
					{

						if (IsHmi(deviceItem, out var hmiType))
						{
							_log.Info("Found hmi " + deviceItem.Name + " with parent name " + ((Device)deviceItem.Parent)?.Name);
							results.Add(new Hmi(deviceItem, hmiType));
						}
					}

					foreach (var deviceItem in device.DeviceItems)
					{
						foreach (var item in deviceItem.DeviceItems)
						{
							if (IsHmi(item, out var type))
							{
								results.Add(new Hmi(item, type));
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

			return results.AsReadOnly();
		}

		/// <summary>
		/// Gets all application tests.
		/// </summary>
		/// <returns></returns>
		public IReadOnlyList<IApplicationTest> GetApplicationTests()
		{
			List<ApplicationTest> Result = new List<ApplicationTest>();
			try
			{

				var suite = _tiaProject.GetService<Siemens.Engineering.TestSuite.TestSuiteService>();

				// With no test suite service, an empty list is returned instead of an exception.
				if (suite != null)
				{
					List<TestCaseComposition> resultList = new List<Siemens.Engineering.TestSuite.ApplicationTest.TestCaseComposition>(16);
					resultList.Add(suite.ApplicationTestGroup.TestCases);

					foreach (TestCaseComposition list in resultList)
					{
						foreach (TestCase testCase in list)
						{
							Result.Add(new ApplicationTest(testCase));
						}
					}
				}

			}
			catch (Exception ex)
			{
				_log.Error("Error while getting application tests :" + ex.Message);
				throw new OpennessAccessException(ex.Message?.Trim());
			}

			return Result;
		}

		/// <summary>
		/// Gets all System tests.
		/// </summary>
		/// <returns></returns>
		public IReadOnlyList<ISystemTest> GetSystemTests()
		{
			List<SystemTest> Result = new List<SystemTest>();
			try
			{

				var suite = _tiaProject.GetService<Siemens.Engineering.TestSuite.TestSuiteService>();

				if (suite != null)
				{
					List<SystemTestCaseComposition> resultList = new List<Siemens.Engineering.TestSuite.SystemTest.SystemTestCaseComposition>(16);
					resultList.Add(suite.SystemTestGroup.SystemTestCases);

					foreach (SystemTestCaseComposition list in resultList)
					{
						foreach (SystemTestCase systemTestCase in list)
						{
							Result.Add(new SystemTest(systemTestCase));
						}
					}
				}

			}
			catch (Exception ex)
			{
				_log.Error("Error while getting System tests :" + ex.Message);
				throw new OpennessAccessException(ex.Message?.Trim());
			}

			return Result;
		}

		/// <summary>
		/// Gets all RuleSets.
		/// </summary>
		/// <returns></returns>
		public IReadOnlyList<IRuleSet> GetRuleSets()
		{
			List<RuleSet> Result = new List<RuleSet>();
			try
			{

				var suite = _tiaProject.GetService<Siemens.Engineering.TestSuite.TestSuiteService>();

				if (suite != null)
				{
					List<RuleSetComposition> resultList = new List<Siemens.Engineering.TestSuite.StyleGuide.RuleSetComposition>(16);
					resultList.Add(suite.StyleGuideGroup.RuleSets);

					foreach (RuleSetComposition list in resultList)
					{
						foreach (Siemens.Engineering.TestSuite.StyleGuide.RuleSet ruleSet in list)
						{
							Result.Add(new RuleSet(ruleSet));
						}
					}
				}

			}
			catch (Exception ex)
			{
				_log.Error("Error while getting RuleSets :" + ex.Message);
				throw new OpennessAccessException(ex.Message?.Trim());
			}

			return Result;
		}

		/// <summary>
		/// Gets the project library.
		/// </summary>
		/// <returns></returns>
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
		/// Generates of functions to the plc
		/// </summary>
		public void SiVArcFunctionGenerate()
		{
			try
			{
				List<string> hmiItemsName = new List<string>();
				List<string> plcSoftwareItemsName = new List<string>();
				_log.Info("Start SiVArc generation");
				var tiaProject = _tiaProject;

				// Only the project's top-level Devices are scanned, not devices inside groups as
				// in GetAllDevices. HMIs are listed by device name, while PLCs are listed by
				// software name.
				foreach (var item in tiaProject.Devices)
				{
					var plcsoftware = GetPlcSoftware(item);

					if (plcsoftware != null)
					{
						plcSoftwareItemsName.Add(plcsoftware.Name);
					}

					var hmiTarget = GetHmiTarget(item);
					if (hmiTarget != null)
					{
						hmiItemsName.Add(item.Name);
					}
				}

				// Generation needs at least one HMI and one PLC. Otherwise only a warning is
				// logged and nothing is thrown.
				if ((hmiItemsName.Count > 0) && (plcSoftwareItemsName.Count > 0))
				{
					var sivarc = tiaProject?.GetService<Sivarc>();
					if (sivarc != null)
					{
						_log.Info("HMI's: " + string.Join(", ", hmiItemsName));
						_log.Info("PLC's: " + string.Join(", ", plcSoftwareItemsName));
						sivarc.Generate(hmiItemsName, plcSoftwareItemsName,
							GenerationOptions.FillMissingTags | GenerationOptions.Functions | GenerationOptions.DataBlocks);
					}
					else
					{
						_log.Error("SiVArc is not available");
					}
				}
				else
					_log.Warn("Warning: SiVArc generate failed, No HMI or PLC Devices are available");
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				_log.Error("Error SiVArc generation :" + ex.Message);
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// Sets the virtual PLC support during block compilation.
		/// </summary>
		/// <param name="value">if set to <c>true</c> [value].</param>
		public void SetVirtualPlcSupport(bool value)
		{
			try
			{
				// The attribute is read as a boxed bool. The write happens only when the value
				// differs.
				if ((bool)_tiaProject.GetAttribute("IsVirtualPlcDuringBlockCompilationEnabled") != value)
				{
					_tiaProject.SetAttribute("IsVirtualPlcDuringBlockCompilationEnabled", value);
					_log.Info(string.Format("Set usage of virtual PLC during block compilation to: {0}", value));
				}
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				_log.Error((ex.Message ?? ""));
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// Imports the Umac-/Umc-Configuration
		/// </summary>
		/// <param name="importFilePath"></param>
		/// <returns></returns>
		public ReturnCode ImportUmacUmcConfig(string importFilePath, string? secret = null, string? secretEnvValueName = null)
		{
			var result = ReturnCode.Unknown;

			try
			{
				string? password = null;

				if (string.IsNullOrEmpty(secret) && !string.IsNullOrEmpty(secretEnvValueName))
				{
					_log.Info($"Read secret from environment variable: {secretEnvValueName}");

					var value = Environment.GetEnvironmentVariable(secretEnvValueName);
					if (string.IsNullOrEmpty(value))
					{
						_log.Error($"No value found in {secretEnvValueName}");
					}
					else
					{
						password = value;
					}
				}

				// A given secret takes precedence over the environment variable. If only the
				// variable name is given and the variable is empty, the password is null and an
				// error is logged.
				if (!string.IsNullOrEmpty(secret))
				{
					_log.Info("Set secret...");
					password = secret;
				}

				if (string.IsNullOrWhiteSpace(importFilePath))
					throw new ArgumentNullException(nameof(importFilePath));
				if (!File.Exists(importFilePath))
					throw new FileNotFoundException(null, importFilePath);

				var umacConfigService = _tiaProject.GetService<UmacConfigurator>();
				var umcServerService = _tiaProject.GetService<UmcServerConfigurator>();

				if (umacConfigService is not null && umcServerService is not null)
				{
					var umacDevices = GetAllUmacDevices();

					var helper = new UmcUmacHelper(umacConfigService, umcServerService, _tiaProject, umacDevices);
					helper.Import(importFilePath, password);
					// Success is only reported when both services exist. A project without them
					// returns ReturnCode.Unknown without an error being logged.
					result = ReturnCode.Success;
				}
			}
			catch (Exception ex)
			{
				var exception = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", exception);
				// do not rethrow
				result = ReturnCode.Unknown;
			}

			return result;
		}

		/// <summary>
		/// Exports the Umac-/Umc-Configuration
		/// </summary>
		/// <param name="exportFilePath"></param>
		public void ExportUmacUmcConfig(string exportFilePath)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(exportFilePath))
					throw new ArgumentNullException(nameof(exportFilePath));

				var umacConfigService = _tiaProject.GetService<UmacConfigurator>();
				var umcServerService = _tiaProject.GetService<UmcServerConfigurator>();

				if (umacConfigService is not null && umcServerService is not null)
				{
					var umacDevices = GetAllUmacDevices();

					var helper = new UmcUmacHelper(umacConfigService, umcServerService, _tiaProject, umacDevices);

					// check and create directory
					Directory.CreateDirectory(Path.GetDirectoryName(exportFilePath) ?? throw new InvalidOperationException());

					// check for and delete existing file
					if (File.Exists(exportFilePath))
						File.Delete(exportFilePath);

					helper.Export(exportFilePath);
				}
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				var exception = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", exception);
				throw exception;
			}
		}

		/// <summary>
		/// Exports the Password Policy settings to JSON.
		/// </summary>
		/// <param name="exportFilePath">Path to the JSON output file.</param>
		/// <exception cref="ArgumentNullException">Thrown if exportFilePath is null or empty.</exception>
		/// <exception cref="OpennessAccessException">Thrown if an Openness layer error occurs.</exception>
		public void ExportPasswordPolicy(string exportFilePath)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(exportFilePath))
					throw new ArgumentNullException(nameof(exportFilePath));

				PasswordPolicyConfigurator? passwordPolicyService = _tiaProject.GetService<PasswordPolicyConfigurator>();
				PlcPasswordPolicyService? plcPasswordPolicyService = _tiaProject.GetService<PlcPasswordPolicyService>();
				LegacyPlcPasswordPolicyService? legacyPlcPasswordPolicyService = _tiaProject.GetService<LegacyPlcPasswordPolicyService>();

				if (passwordPolicyService is not null && plcPasswordPolicyService is not null && legacyPlcPasswordPolicyService is not null)
				{
					_log.Info("Start exporting Password Policy...");

					PasswordPolicyDefinition converter = (new PasswordPolicyDefinition());

					// RuntimeAndEngineering
					converter.SettingsRuntimeAndEngineering.MinimumLength = passwordPolicyService.MinimumLength;
					converter.SettingsRuntimeAndEngineering.MinimumNumericCharacterLength = passwordPolicyService.MinimumNumericCharacterLength;
					converter.SettingsRuntimeAndEngineering.MinimumSpecialCharacterLength = passwordPolicyService.MinimumSpecialCharacterLength;
					converter.SettingsRuntimeAndEngineering.IncludesLowerCaseAndUpperCaseCharacters = passwordPolicyService.IncludesLowerCaseAndUpperCaseCharacters;
					converter.SettingsRuntimeAndEngineering.MinimumUserPasswordsBlockedForReuse = passwordPolicyService.MinimumUserPasswordsBlockedForReuse;
					converter.SettingsRuntimeAndEngineering.EnablePasswordAging = passwordPolicyService.EnablePasswordAging;
					converter.SettingsRuntimeAndEngineering.PasswordValidity = passwordPolicyService.PasswordValidity;
					converter.SettingsRuntimeAndEngineering.PasswordValidityPrewarningTime = passwordPolicyService.PasswordValidityPrewarningTime;

					// S71200And1500Plcs
					converter.SettingsS71200And1500Plcs.PasswordPolicyEnabled = plcPasswordPolicyService.PasswordPolicyEnabled;

					// LegacyPlcs
					converter.SettingsLegacyPlcs.PasswordPolicyEnabled = legacyPlcPasswordPolicyService.PasswordPolicyEnabled;
					converter.SettingsLegacyPlcs.MinimumLength = legacyPlcPasswordPolicyService.MinimumLength;
					converter.SettingsLegacyPlcs.MinimumNumericCharacterLength = legacyPlcPasswordPolicyService.MinimumNumericCharacterLength;
					converter.SettingsLegacyPlcs.MinimumSpecialCharacterLength = legacyPlcPasswordPolicyService.MinimumSpecialCharacterLength;
					converter.SettingsLegacyPlcs.IncludesLowerCaseAndUpperCaseCharacters = legacyPlcPasswordPolicyService.IncludesLowerCaseAndUpperCaseCharacters;

					// Directory Path
					Directory.CreateDirectory(Path.GetDirectoryName(exportFilePath) ?? throw new InvalidOperationException());
					// Any earlier export at this path is replaced, not merged.
					if (File.Exists(exportFilePath))
						File.Delete(exportFilePath);

					// write json
					BasicHelper.WriteJson(exportFilePath, converter);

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
		/// Imports Password Policy settings from a JSON file.
		/// </summary>
		/// <param name="importFilePath">Path to the JSON input file.</param>
		/// <exception cref="ArgumentNullException">Thrown if importFilePath is null or empty.</exception>
		/// <exception cref="FileNotFoundException">Thrown if the import file does not exist.</exception>
		/// <exception cref="OpennessAccessException">Thrown if an Openness layer error occurs.</exception>
		public void ImportPasswordPolicy(string importFilePath)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(importFilePath))
					throw new ArgumentNullException(nameof(importFilePath));
				if (!File.Exists(importFilePath))
					throw new FileNotFoundException(null, importFilePath);

				PasswordPolicyConfigurator? passwordPolicyService = _tiaProject.GetService<PasswordPolicyConfigurator>();
				PlcPasswordPolicyService? plcPasswordPolicyService = _tiaProject.GetService<PlcPasswordPolicyService>();
				LegacyPlcPasswordPolicyService? legacyPlcPasswordPolicyService = _tiaProject.GetService<LegacyPlcPasswordPolicyService>();

				if (passwordPolicyService is not null && plcPasswordPolicyService is not null && legacyPlcPasswordPolicyService is not null)
				{

					_log.Info("Start importing Password Policy from: " + importFilePath);

					var data = BasicHelper.ReadJson<PasswordPolicyDefinition>(importFilePath);

					// RuntimeAndEngineering
					passwordPolicyService.MinimumLength = (short)32;
					// Reset to a fixed baseline before the file values go in. With the numeric and
					// special counts at 0, the file's minimum length is checked against the
					// baseline instead of whatever counts the project held. Keep this order.
					passwordPolicyService.MinimumNumericCharacterLength = (short)0;
					passwordPolicyService.MinimumSpecialCharacterLength = (short)0;
					passwordPolicyService.MinimumLength = data.SettingsRuntimeAndEngineering.MinimumLength;
					passwordPolicyService.MinimumNumericCharacterLength = data.SettingsRuntimeAndEngineering.MinimumNumericCharacterLength;
					passwordPolicyService.MinimumSpecialCharacterLength = data.SettingsRuntimeAndEngineering.MinimumSpecialCharacterLength;
					passwordPolicyService.IncludesLowerCaseAndUpperCaseCharacters = data.SettingsRuntimeAndEngineering.IncludesLowerCaseAndUpperCaseCharacters;
					passwordPolicyService.MinimumUserPasswordsBlockedForReuse = data.SettingsRuntimeAndEngineering.MinimumUserPasswordsBlockedForReuse;
					passwordPolicyService.EnablePasswordAging = data.SettingsRuntimeAndEngineering.EnablePasswordAging;
					passwordPolicyService.PasswordValidity = data.SettingsRuntimeAndEngineering.PasswordValidity;
					passwordPolicyService.PasswordValidityPrewarningTime = data.SettingsRuntimeAndEngineering.PasswordValidityPrewarningTime;

					// S71200And1500Plcs
					plcPasswordPolicyService.PasswordPolicyEnabled = data.SettingsS71200And1500Plcs.PasswordPolicyEnabled;

					// LegacyPlcs
					legacyPlcPasswordPolicyService.PasswordPolicyEnabled = true;
					legacyPlcPasswordPolicyService.MinimumLength = (short)8; // IMP: explicitly setting to 8 first, so that Validation for min/max connection is correctly done
					legacyPlcPasswordPolicyService.MinimumNumericCharacterLength = (short)0;
					legacyPlcPasswordPolicyService.MinimumSpecialCharacterLength = (short)0;
					legacyPlcPasswordPolicyService.MinimumLength = data.SettingsLegacyPlcs.MinimumLength;
					legacyPlcPasswordPolicyService.MinimumNumericCharacterLength = data.SettingsLegacyPlcs.MinimumNumericCharacterLength;
					legacyPlcPasswordPolicyService.MinimumSpecialCharacterLength = data.SettingsLegacyPlcs.MinimumSpecialCharacterLength;
					legacyPlcPasswordPolicyService.IncludesLowerCaseAndUpperCaseCharacters = data.SettingsLegacyPlcs.IncludesLowerCaseAndUpperCaseCharacters;
					// The file's enabled flag is applied last. The legacy length settings above
					// are written while the policy is forced on, and only then does the flag take
					// its imported value.
					legacyPlcPasswordPolicyService.PasswordPolicyEnabled = data.SettingsLegacyPlcs.PasswordPolicyEnabled;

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
		/// Collects devices in three passes: the project's top-level Devices, every user group
		/// walked depth first, then the ungrouped-devices group. Within the walk, groups come off
		/// the stack in reverse order of pushing, so the result does not follow the project tree
		/// order.
		/// </summary>
		private List<Device> GetAllDevices()
		{
			// Add all ungrouped devices to result list
			List<Device> result = new List<Device>();
			result.AddRange(_tiaProject.Devices);

			// Add all devices to result list. Iterate through the groups
			var stack = new Stack<DeviceUserGroup>();
			foreach (var startgroup in _tiaProject.DeviceGroups)
			{
				stack.Push(startgroup);
			}

			// The walk uses an explicit stack, so group nesting depth is limited only by memory,
			// not by the call stack.
			while (stack.Any())
			{
				var group = stack.Pop();
				result.AddRange(group.Devices);
				foreach (var subgroup in group.Groups)
				{
					stack.Push(subgroup);
				}
			}

			result.AddRange(_tiaProject.UngroupedDevicesGroup.Devices);
			return result;
		}

		/// <summary>
		/// Reads all UMAC devices in a dictionary
		/// </summary>
		/// <returns></returns>
		private Dictionary<string, UmacDevice> GetAllUmacDevices()
		{
			var result = new Dictionary<string, UmacDevice>();

			// Get all devices. The devices are retrieved recursively from all groups.
			var devices = GetAllDevices();

			foreach (var device in devices)
			{
				var umacDevice = device.GetService<UmacDevice>();
				// Dictionary.Add throws on a duplicate key. Two qualifying devices with the same
				// name make this method throw.
				if (umacDevice != null && IsUmacDevice(device, umacDevice))
					result.Add(device.Name, umacDevice);
			}

			return result;
		}

		/// <summary>
		/// Checks if deeadApi.Device is a UmacDevice or s7.Device with a HmiUnified.HmiSoftware
		/// </summary>
		/// <param name="device"></param>
		/// <param name="umacDevice"></param>
		/// <returns></returns>
		private bool IsUmacDevice(Device device, UmacDevice umacDevice)
		{
			// Returns true as soon as any item, at the first or second level, has a software
			// container and the device has at least one function right. The rights count does not
			// depend on which item matched.
			foreach (var deviceItem in device.DeviceItems)
			{
				var service = deviceItem.GetService<SoftwareContainer>();
				if (service != null)
					if (umacDevice.AvailableDeviceFunctionRights.Count > 0)
						return true;

				foreach (var deviceSubItem in deviceItem.DeviceItems)
				{
					service = deviceSubItem.GetService<SoftwareContainer>();
					if (service != null)
						if (umacDevice.AvailableDeviceFunctionRights.Count > 0)
							return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Determines whether the specified device item is hmi, an get its type (unified vs. comfort).
		/// </summary>
		/// <param name="deviceItem">The device item.</param>
		/// <param name="type">The type.</param>
		/// <returns>
		///   <c>true</c> if [is hmi] [the specified device item]; otherwise, <c>false</c>.
		/// </returns>
		private bool IsHmi(DeviceItem deviceItem, out HmiType type)
		{
			// Unified is tested before Comfort. When the result is false, type is still set to
			// Comfort, because out parameters must be assigned.
			var service = deviceItem.GetService<SoftwareContainer>();
			if (service != null)
			{
				var software = service.Software;
				if (software is Siemens.Engineering.HmiUnified.HmiSoftware)
				{
					type = HmiType.Unified;
					return true;
				}

				if (software is Siemens.Engineering.Hmi.HmiTarget)
				{
					type = HmiType.Comfort;
					return true;
				}
			}

			type = HmiType.Comfort;
			return false;
		}

		/// <summary>
		/// Only the first item with a software container is inspected. If that container holds
		/// something other than an HmiTarget, the result is null, even if a later item holds one.
		/// </summary>
		private Siemens.Engineering.Hmi.HmiTarget GetHmiTarget(Device device)
		{
			foreach (DeviceItem deviceItem in device.DeviceItems)
			{
				var serv = deviceItem.GetService<SoftwareContainer>();
				if (serv != null)
				{
					return serv.Software as Siemens.Engineering.Hmi.HmiTarget;
				}
			}

			return null;
		}

		/// <summary>
		/// Same rule as GetHmiTarget: the first software container decides, and a non-PLC software
		/// there gives null.
		/// </summary>
		private PlcSoftware GetPlcSoftware(Device device)
		{
			foreach (DeviceItem deviceItem in device.DeviceItems)
			{
				var serv = deviceItem.GetService<SoftwareContainer>();
				if (serv != null)
				{
					return serv.Software as PlcSoftware;
				}
			}

			return null;
		}

		/// <summary>
		/// Closes the project and deletes its folder.
		/// </summary>
		/// <exception cref="OpennessAccessException"></exception>
		public void Delete()
		{
			try
			{
				// API does not support to disconnect a local session from the TIA Portal process.
				// Calling this function will close the project and teh local session at the same time.
				DirectoryInfo? projectFolder = null;

				if (_tiaSession is not null)
				{
					// The folder is taken before closing, because the project object is not used
					// after Close. For a local session it comes from the session's project.
					projectFolder = _tiaSession.Project.Path.Directory;
					_tiaSession.Close();
				}
				else
				{
					projectFolder = _tiaProject.Path.Directory;
					((Siemens.Engineering.Project)_tiaProject).Close();
				}
				if (projectFolder != null)
				{
					// This deletes the whole project folder recursively. IO errors here do not
					// match the catch filter and propagate unwrapped.
					projectFolder.Delete(true);
				}

				// Dispose runs only if the close and the folder delete both succeed.
				this.Dispose();
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				_log.Error((ex.Message ?? ""));
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		/// <summary>
		/// Starts a transaction
		/// </summary>
		/// <exception cref="OpennessAccessException"></exception>
		public void StartTransaction(string undoText, string dialogText)
		{
			// A second call while a transaction is open is ignored with a warning. The texts
			// passed in that call are not applied.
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

			var tia = BasicHelper.GetParentPortal(_tiaProject);
			try
			{
				// The exclusive access must exist first, because the transaction is created from
				// it against this project.
				_exclusiveAccess = tia.ExclusiveAccess(dialogText);
				_transaction = _exclusiveAccess.Transaction(_tiaProject, undoText);

			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				_exclusiveAccess?.Dispose();
				_exclusiveAccess = null;
				var exception = new OpennessAccessException(ex.Message?.Trim());
				_log.Error("", exception);
				throw exception;
			}
		}

		/// <summary>
		/// Ends the active transaction and updates the data
		/// </summary>
		/// <exception cref="OpennessAccessException"></exception>
		public void EndTransaction([Optional] bool rollback)
		{
			if (_exclusiveAccess != null && _transaction != null)
			{
				var tia = BasicHelper.GetParentPortal(_tiaProject);
				try
				{
					if (!rollback)
					{
						// CommitOnDispose must come before Dispose. A transaction disposed without
						// it is rolled back, which is what happens when rollback is true. Because
						// the parameter is optional, it defaults to false, which means commit.
						_transaction.CommitOnDispose();
					}

					// The transaction is disposed before the exclusive access it was created from.
					_transaction.Dispose();
					_exclusiveAccess.Dispose();

					// Clearing both fields lets StartTransaction open a new transaction later. Its
					// guard only returns early when both fields are set.
					_transaction = null;
					_exclusiveAccess = null;
				}
				catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
				{
					var exception = new OpennessAccessException(ex.Message?.Trim());
					_log.Error("", exception);
					throw exception;
				}
			}
			else
			{
				_log.Warn("The project is not in transaction");
				return;
			}
		}

		/// <summary>
		/// Update the current transaction status
		/// </summary>
		/// <param name="dialogText">The text, which should be updated</param>
		public void UpdateTransaction(string dialogText)
		{
			if (_exclusiveAccess != null && _transaction != null)
			{
				try
				{
					// An empty text leaves the current dialog text unchanged and logs a warning.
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
					var exception = new OpennessAccessException(ex.Message?.Trim());
					_log.Error("", exception);
					throw exception;
				}
			}
			else
			{
				_log.Warn("The project is not in transaction");
			}
		}

		/// <summary>
		/// Checks if project is local session.
		/// </summary>
		/// <returns>If project is local session</returns>
		/// <exception cref="OpennessAccessException"></exception>
		public bool IsLocalSession()
		{
			try
			{
				if (_tiaSession is not null)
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

		/// <summary>
		/// Commits local session.
		/// </summary>
		/// <returns>The revision number</returns>
		/// <exception cref="OpennessAccessException"></exception>
		public int CommitAndClose(string commitMessage)
		{
			try
			{
				var revisionNumber = -1;

				// This ArgumentNullException is raised inside the try but is not matched by the
				// filter, so it reaches the caller as is.
				if (string.IsNullOrWhiteSpace(commitMessage)) throw new ArgumentNullException(nameof(commitMessage));

				// API does not support to disconnect a local session from the TIA Portal process.
				// Calling this function will close the project and teh local session at the same time.
				if (_tiaSession is not null)
				{
					// Closing the session also closes the project. For a non-session project, the
					// project is only closed and the returned revision number stays -1.
					revisionNumber = _tiaSession.CloseAndCommit(commitMessage);

					_log.Info(string.Format("Revision number: {0}, Commited message: {1}", revisionNumber, commitMessage));

				}
				else
				{
					((Siemens.Engineering.Project)_tiaProject).Close();
				}

				_log.Info("Project closed!");

				return revisionNumber;
			}
			catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
			{
				throw new OpennessAccessException(ex.Message?.Trim());
			}
		}

		protected void Dispose(bool disposing)
		{
			// Only the flag is kept. Repeated calls are no-ops and nothing else is released here.
			if (_disposed) return;
			_disposed = true;
		}

		public void Dispose()
		{
			Dispose(true);
			// This object will be cleaned up by the Dispose method.
			// Therefore, you should call GC.SuppressFinalize to
			// take this object off the finalization queue
			// and prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}

		~Project()
		{
			Dispose(false);
		}

		[System.Security.SecurityCritical]
		public override object InitializeLifetimeService()
		{
			// Returning null gives a remoting lease that never expires, so the object stays
			// reachable across app domains as long as the process lives.
			return null;
		}

		protected override void InnerDelete()
		{
			// Base deletion is not available for this type. Use Delete, which closes the project
			// and removes its folder.
			throw new NotSupportedException();
		}
	}
}
