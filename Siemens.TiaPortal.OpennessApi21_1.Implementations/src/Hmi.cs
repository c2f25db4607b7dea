/*
 * Wraps one TIA Portal Openness HMI device item and exposes read, import and compile operations
 * for both Comfort and Unified HMI software, choosing the branch from the HmiType fixed at
 * construction. Each public getter logs, dispatches to a private Comfort or Unified helper, and
 * turns failures into OpennessAccessException. Every helper looks up the software again through
 * CheckHmiComfortSoftware or CheckHmiUnifiedSoftware, which read the SoftwareContainer service of
 * _hmi and yield null when the software is missing or of the other kind; the helpers then return
 * empty lists. Folder-aware helpers split a path with BasicHelper.GetFolderStructure, descend to
 * the named folder and walk it with a stack. Operations that a given HMI kind lacks log an error
 * and return an empty list, null or nothing instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.Communication;
using Siemens.Engineering.Hmi.Cycle;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.Tag;
using Siemens.Engineering.Hmi.TextGraphicList;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.HmiAlarm;
using Siemens.Engineering.HmiUnified.HmiConnections;
using Siemens.Engineering.HmiUnified.HmiTags;
using Siemens.Engineering.HmiUnified.Scripts;
using Siemens.Engineering.HmiUnified.TextGraphicList;
using Siemens.Engineering.HmiUnified.UI.Base;
using Siemens.Engineering.HmiUnified.UI.ScreenGroup;
using Siemens.Engineering.HmiUnified.UI.Screens;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using HmiSoftware = Siemens.Engineering.HmiUnified.HmiSoftware;
using HmiTextList = Siemens.Engineering.HmiUnified.TextGraphicList.HmiTextList;
using HmiUnifiedScriptModule = Siemens.Engineering.HmiUnified.Scripts.HmiScriptModule;
using HmiUnifiedTagTable = Siemens.Engineering.HmiUnified.HmiTags.HmiTagTable;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    ///     HMI implementation which contains the actual functionality of the interface.
    ///     This is the generic version of the interface which supports the V21 runtime with both Comfort and Unified HMI
    /// </summary>
    public sealed class Hmi : BaseScripting, IHmi
    {
        /// <summary>
        /// The wrapped Openness device item; all lookups start from it, either through its
        /// SoftwareContainer service or by climbing its parents to the owning Device.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] //prevent debugger from enumerating the entire structure when starting debugging
        private readonly DeviceItem _hmi;

        /// <summary>
        /// Set once in the constructor. Every branch in this class tests only for HmiType.Comfort,
        /// so any other value, not just Unified, takes the Unified path.
        /// </summary>
        private readonly HmiType _hmiType;

        /// <summary>
        /// Logger used by every member of this class; it is created separately from the logger
        /// handed to the base constructor, though both are named after this type.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(Hmi));

        /// <summary>
        ///     Constructor of the hmi class
        /// </summary>
        /// <param name="hmi">Device Item from openness</param>
        /// <param name="type">Type of hmi (Comfort/Unified)</param>
        internal Hmi(DeviceItem hmi, HmiType type) : base(hmi,
            LogManager.GetLogger(typeof(Hmi)))
        {
            // A null device item is rejected here, so the members below dereference _hmi without
            // further checks.
            _hmiType = type;
            _hmi = hmi ?? throw new ArgumentNullException(nameof(hmi));
        }

        /// <summary>
        ///     Return null to make an object last indefinite time.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Deleting an HMI through this wrapper is not supported.
        /// </summary>
        protected override void InnerDelete()
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public string GetName()
        {
            // The name is not the wrapped item's own name when possible: it is taken from the
            // first device item under the owning Device that has a valid order number, and only
            // falls back to _hmi.Name when there is none.
            _log.Info("Retrieving name for HMI '" + _hmi.Name + "'");

            string hmiName;
            try
            {
                // The list order follows the owning Device's DeviceItems enumeration, so index 0
                // is the first qualifying item in that order. Example: items [rack without order
                // number, "HMI_1" with one, "Display" with one] give "HMI_1".
                var hmiList = GetDeviceItemsWithValidOrderNumbers();
                if (hmiList.Count > 0)
                {
                    hmiName = hmiList[0].Name;
                }
                else
                {
                    _log.Warn("Type identifier for the HMI: " + _hmi.Name + " could not be found");
                    // Fallback keeps the method from failing on devices without a typed item; the
                    // warning records that the returned name is only the wrapped item's name.
                    hmiName = _hmi.Name;
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only the trimmed message of the engineering exception is carried over; the inner
                // exception is not attached, so its stack trace is kept only in the log entry
                // written on the next line.
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }

            _log.Debug("Resolved HMI name: '" + hmiName + "'");
            return hmiName;
        }

        /// <inheritdoc />
        public string GetHmiType()
        {
            _log.Info("Retrieving HMI type for '" + _hmi.Name + "'");

            try
            {
                // The string comes from nameof, so it always equals an enum member name: "Comfort"
                // for Comfort and "Unified" for every other value. No Openness call is made, so
                // the catch below is not reached by this expression.
                var type = _hmiType == HmiType.Comfort ? nameof(HmiType.Comfort) : nameof(HmiType.Unified);
                _log.Debug("HMI type resolved: '" + type + "'");
                return type;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public void OpenDeviceEditor()
        {
            _log.Info("Opening device editor for HMI '" + _hmi.Name + "'");

            try
            {
                {
                    // Climbs from the device item through its parents until a Device is reached,
                    // because the device editor is opened on the whole device, not on the item.
                    IEngineeringObject obj = _hmi;
                    while (!(obj is Siemens.Engineering.HW.Device))
                    {
                        // Each step assumes the current object is an IEngineeringInstance; the
                        // cast throws InvalidCastException otherwise, which the catch filter does
                        // not handle.
                        obj = ((IEngineeringInstance)obj).Parent;
                    }

                    (obj as Siemens.Engineering.HW.Device)?.ShowInEditor();
                }
                _log.Debug("Device editor opened successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Unlike most wrappers in this class, this catch rethrows without writing an error
                // log entry first.
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <inheritdoc />
        public IExecutionResult CompileHardware()
        {
            /*
             * Compiling the hmi hardware is not possible and returns always an error
             * Maybe in the future this is possible so keeping this stub is intended
             */

            _log.Warn("Compiling HMI hardware is not possible");
            // No compile service is requested; the caller receives a fresh ExecutionResult with
            // whatever its default constructor sets, and the project is not touched.
            return new ExecutionResult();
        }

        public IExecutionResult CompileSoftware()
        {
            // Comfort compiles the HmiTarget software itself, while Unified compiles through the
            // ICompilable service of the whole enclosing Device, found by
            // BasicHelper.GetParentObjectByType.
            _log.Info("Compiling HMI software for '" + _hmi.Name + "'");

            IExecutionResult executionResult = new ExecutionResult();
            ICompilable compileService = null;

            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    // The ICompilable service is taken from the Comfort software object returned
                    // by CheckHmiComfortSoftware, not from the hardware.
                    compileService = CheckHmiComfortSoftware(_hmi).GetService<ICompilable>();
                }
                else
                {
                    // The enclosing Device is cast to HardwareObject to reach GetService;
                    // compilation therefore covers the device as a unit.
                    compileService = ((HardwareObject)BasicHelper.GetParentObjectByType<Siemens.Engineering.HW.Device>(_hmi)).GetService<ICompilable>();
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                // On an access failure the default result is returned and compilation is skipped;
                // the error is only visible in the log, not as an exception to the caller.
                return executionResult;
            }

            // Runs outside the try block, so exceptions raised during the compile itself are not
            // converted here; BasicHelper.Compile receives the logger to report on the run.
            executionResult = BasicHelper.Compile(compileService, _log);
            _log.Info("Software compilation complete");

            return executionResult;
        }

        /// <inheritdoc />
        public void UpgradeHardware(bool full)
        {
            // Upgrades every device item with a valid order number under the owning Device; full
            // chooses between a firmware-only upgrade and a firmware plus device-version upgrade.
            _log.Info($"Upgrading HMI hardware for '{_hmi.Name}' (full={full})");

            // Not wrapped in a try block: the helper already converts engineering failures to
            // OpennessAccessException, and HwUpgrader failures propagate unchanged, leaving
            // earlier items upgraded and later ones untouched.
            var hwItemsToUpgrade = GetDeviceItemsWithValidOrderNumbers();
            if (hwItemsToUpgrade.Count <= 0)
            {
                _log.Warn("Type identifier for the HMI: " + _hmi.Name + " could not be found, Upgrade not possible");
                _log.Debug("HMI hardware upgrade finished without changes for '" + _hmi.Name + "'");
                // Returning early with only a warning means callers cannot tell from the call
                // alone that nothing was upgraded.
                return;
            }

            // A single upgrader instance serves all items in the loop.
            var hwUpdate = new HwUpgrader();
            foreach (var deviceItem in hwItemsToUpgrade)
            {
                _log.Debug("Upgrading device item '" + deviceItem.Name + "'");
                // Example: full=true calls UpgradeHardwareFirmwareAndDeviceVersion for each item,
                // full=false calls UpgradeHardwareFirmwareOnly; the same choice applies to every
                // item in the list.
                if (full)
                {
                    hwUpdate.UpgradeHardwareFirmwareAndDeviceVersion(deviceItem);
                }
                else
                {
                    hwUpdate.UpgradeHardwareFirmwareOnly(deviceItem);
                }
            }

            _log.Debug("HMI hardware upgrade completed for '" + _hmi.Name + "'");
        }

        /// <summary>
        ///     Retrieves all device items with valid order numbers from a HMI device
        /// </summary>
        private List<DeviceItem> GetDeviceItemsWithValidOrderNumbers()
        {
            // Shared by GetName and UpgradeHardware; both rely on the list order matching the
            // Device's DeviceItems enumeration.
            var hmiList = new List<DeviceItem>();

            try
            {
                IEngineeringObject hmiDevice = _hmi;
                // Same parent climb as in OpenDeviceEditor: the loop ends only when a Device
                // ancestor is reached.
                while (!(hmiDevice is Siemens.Engineering.HW.Device))
                {
                    hmiDevice = ((IEngineeringInstance)hmiDevice).Parent;
                }

                // Only the items in the Device's own DeviceItems collection are examined; items
                // nested below them are not visited by this loop.
                foreach (var item in (hmiDevice as Siemens.Engineering.HW.Device).DeviceItems)
                {
                    // HasValidOrderNumber alone decides inclusion; an empty result is legal and is
                    // handled by the callers as "type identifier not found".
                    if (item.HasValidOrderNumber())
                    {
                        _log.Debug("Found device item with valid order number: '" + item.Name + "'");
                        hmiList.Add(item);
                    }
                }

                // Returns a new list on every call, so callers may keep or change it without
                // affecting later calls.
                return hmiList;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Engineering failures become OpennessAccessException with the trimmed message;
                // this catch does not log.
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Returns the Comfort HmiTarget behind a device item, or null when the item has no
        /// SoftwareContainer service, the container has no software, or the software is of another
        /// kind. Callers treat null as "no Comfort software" and return empty results. The
        /// parameter receives _hmi in every call in this class.
        /// </summary>
        private HmiTarget CheckHmiComfortSoftware(DeviceItem plcItem)
        {
            var hmiContainer = plcItem.GetService<SoftwareContainer>();

            if (hmiContainer != null && hmiContainer.Software != null && hmiContainer.Software is HmiTarget)
            {
                // The as-cast cannot yield null here because the is-check on the same property has
                // just succeeded.
                return hmiContainer.Software as HmiTarget;
            }

            return null;
        }

        /// <summary>
        /// Unified counterpart of CheckHmiComfortSoftware: yields the HmiSoftware behind the device
        /// item or null in the same three cases, and callers again treat null as empty.
        /// </summary>
        private Engineering.HmiUnified.HmiSoftware CheckHmiUnifiedSoftware(DeviceItem hmiItem)
        {
            var hmiContainer = hmiItem.GetService<SoftwareContainer>();

            if (hmiContainer != null && hmiContainer.Software != null && hmiContainer.Software is Engineering.HmiUnified.HmiSoftware)
            {
                return hmiContainer.Software as Engineering.HmiUnified.HmiSoftware;
            }

            return null;
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiTagTable> GetHmiTagTables(string folderPath = null)
        {
            // Unlike GetName, this catch takes every exception type, so any failure from either
            // helper, including a null reference, reaches the caller as OpennessAccessException.
            _log.Info("Retrieving HMI tag tables for '" + _hmi.Name + "' (folderPath='" + folderPath + "')");

            try
            {
                IReadOnlyList<IHmiTagTable> tagTables;
                // folderPath is honoured on both branches; each helper resolves it against its own
                // tree of tag folders or tag table groups.
                if (_hmiType == HmiType.Comfort)
                {
                    tagTables = GetHmiComfortTagTables(folderPath);
                }
                else
                {
                    tagTables = GetHmiUnifiedTagTables(folderPath);
                }

                _log.Debug($"Retrieved {tagTables.Count} HMI tag tables");
                return tagTables;
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiScreen> GetScreens(string folderPath = null)
        {
            // Comfort results combine three separate trees, each filtered by the same folderPath;
            // Unified returns only screens from its screen groups.
            _log.Info("Retrieving HMI screens for '" + _hmi.Name + "' (folderPath='" + folderPath + "')");

            try
            {
                IReadOnlyList<IHmiScreen> screens;
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiScreens = new List<IHmiScreen>();

                    // The list order is ordinary screens, then popup screens, then template
                    // screens. A folder named in folderPath must exist in each tree on its own; a
                    // tree lacking it adds nothing while the others still contribute.
                    hmiScreens.AddRange(GetComfortScreens(folderPath));
                    hmiScreens.AddRange(GetPopupScreens(folderPath));
                    hmiScreens.AddRange(GetTemplateScreens(folderPath));

                    screens = hmiScreens;
                }
                else
                {
                    screens = GetHmiUnifiedScreens(folderPath);
                }

                _log.Debug($"Retrieved {screens.Count} HMI screens");
                return screens;
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiScreen> GetSlideInScreens(string slideinName = null)
        {
            // Slide-ins are Comfort-only. A null slideinName returns every slide-in; a non-null
            // one must match a SlideinType member name exactly, because Enum.IsDefined on a string
            // is case-sensitive.
            _log.Info("Retrieving slide-in screens for '" + _hmi.Name + "' (slideinName='" + slideinName + "')");

            if (_hmiType == HmiType.Comfort)
            {
                //slideIn screens listing file names are returned even if there are no slideIn templates in hmi

                try
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);

                    var screens = new List<HmiScreen>();

                    if (targetHmi != null)
                    {
                        // A name that is not a SlideinType member produces an empty list, not an
                        // exception.
                        if (slideinName != null)
                        {
                            if (Enum.IsDefined(typeof(SlideinType), slideinName))
                            {
                                // Enum.Parse converts the already validated name to the enum value
                                // used as the lookup key in the slide-in composition.
                                var screenSlidein = targetHmi.ScreenSlideinFolder.ScreenSlideins.Find((SlideinType)Enum.Parse(typeof(SlideinType), slideinName));
                                screens.Add(new HmiScreen(screenSlidein));
                            }
                        }
                        else
                        {
                            foreach (var screenSlidein in targetHmi.ScreenSlideinFolder.ScreenSlideins)
                            {
                                screens.Add(new HmiScreen(screenSlidein));
                            }
                        }
                    }

                    _log.Debug($"Retrieved {screens.Count} slide-in screens");
                    return screens;
                }
                catch (Exception ex)
                {
                    var exception = new OpennessAccessException(ex.Message?.Trim());
                    _log.Error("", exception);
                    throw exception;
                }
            }

            // Unified devices get an empty list and an error log entry, not an exception.
            _log.Error("Slide in screens are not available at Unified HMI");
            return new List<HmiScreen>();
        }

        /// <summary>
        /// Collects every discrete alarm of the Unified software as an HmiAlarm wrapper; empty when
        /// the software is missing.
        /// </summary>
        private IReadOnlyList<IHmiAlarm> GetUnifiedDiscreteAlarms()
        {
            var targetHmi = CheckHmiUnifiedSoftware(_hmi);

            var alarms = new List<HmiAlarm>();

            if (targetHmi != null)
            {
                // Alarms are read from the flat DiscreteAlarms collection; no folder filter
                // applies to them.
                foreach (var alarm in targetHmi.DiscreteAlarms)
                {
                    _log.Debug("Found discrete alarm: '" + alarm.Name + "'");
                    alarms.Add(new HmiAlarm(alarm));
                }
            }

            return alarms;
        }

        /// <summary>
        /// Same pattern as the discrete variant, over the AnalogAlarms collection.
        /// </summary>
        private IReadOnlyList<IHmiAlarm> GetUnifiedAnalogAlarms()
        {
            var targetHmi = CheckHmiUnifiedSoftware(_hmi);

            var alarms = new List<HmiAlarm>();

            if (targetHmi != null)
            {
                foreach (var alarm in targetHmi.AnalogAlarms)
                {
                    _log.Debug("Found analog alarm: '" + alarm.Name + "'");
                    alarms.Add(new HmiAlarm(alarm));
                }
            }

            return alarms;
        }

        /// <summary>
        /// Wraps each Unified alarm class; used only by GetAlarmClasses, which also handles its
        /// exceptions.
        /// </summary>
        private IReadOnlyList<IHmiAlarmClass> GetUnifiedAlarmClasses()
        {
            var targetHmi = CheckHmiUnifiedSoftware(_hmi);

            var alarmClasses = new List<HmiAlarmClass>();

            if (targetHmi != null)
            {
                foreach (var alarmClass in targetHmi.AlarmClasses)
                {
                    _log.Debug("Found alarm class: '" + alarmClass.Name + "'");
                    alarmClasses.Add(new HmiAlarmClass(alarmClass));
                }
            }

            return alarmClasses;
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiTextList> GetTextLists()
        {
            // Neither branch takes a folder path; all text lists of the software are returned.
            _log.Info("Retrieving text lists for '" + _hmi.Name + "'");

            try
            {
                IReadOnlyList<IHmiTextList> textLists;
                if (_hmiType == HmiType.Comfort)
                {
                    textLists = GetComfortTextLists();
                }
                else
                {
                    textLists = GetUnifiedTextLists();
                }

                _log.Debug($"Retrieved {textLists.Count} text lists");
                return textLists;
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiGraphicList> GetGraphicLists()
        {
            _log.Info("Retrieving graphic lists for '" + _hmi.Name + "'");

            // Graphic lists are Comfort-only; only the Comfort branch is inside a try block, since
            // the Unified branch makes no Openness calls.
            if (_hmiType == HmiType.Comfort)
            {
                try
                {
                    var graphicLists = GetComfortGraphicLists();
                    _log.Debug($"Retrieved {graphicLists.Count} graphic lists");
                    return graphicLists;
                }
                catch (Exception ex)
                {
                    var exception = new OpennessAccessException(ex.Message?.Trim());
                    _log.Error("", exception);
                    throw exception;
                }
            }

            _log.Error("Graphic Lists are not available at Unified HMI");
            // Unified returns an empty list with an error log entry rather than throwing.
            return new List<HmiGraphicList>();
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiConnection> GetConnections()
        {
            // Both branches return every connection of the software as HmiConnection wrappers
            // built from their type-specific sources.
            _log.Info("Retrieving connections for '" + _hmi.Name + "'");

            try
            {
                IReadOnlyList<IHmiConnection> connections;
                if (_hmiType == HmiType.Comfort)
                {
                    connections = GetHmiComfortConnections();
                }
                else
                {
                    connections = GetHmiUnifiedConnections();
                }

                _log.Debug($"Retrieved {connections.Count} connections");
                return connections;
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiCycle> GetCycles()
        {
            _log.Info("Retrieving cycles for '" + _hmi.Name + "'");

            // Cycles are Comfort-only; Unified callers receive an empty list and an error log
            // entry.
            if (_hmiType == HmiType.Comfort)
            {
                try
                {
                    var cycles = GetComfortCycles();
                    _log.Debug($"Retrieved {cycles.Count} cycles");
                    return cycles;
                }
                catch (Exception ex)
                {
                    var exception = new OpennessAccessException(ex.Message?.Trim());
                    _log.Error("", exception);
                    throw exception;
                }
            }

            _log.Error("Cycles are not available at Unified HMI");
            return new List<HmiCycle>();
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiAlarm> GetAlarms()
        {
            // Alarms are Unified-only; a Comfort device yields an empty list after logging an
            // error.
            _log.Info("Retrieving alarms for '" + _hmi.Name + "'");

            try
            {
                var alarms = new List<IHmiAlarm>();
                if (_hmiType == HmiType.Comfort)
                {
                    _log.Error("Hmi alarms are not available at Comfort HMI");
                }
                else
                {
                    // Analog alarms are added before discrete ones, so that is the order of the
                    // returned list.
                    alarms.AddRange(GetUnifiedAnalogAlarms());
                    alarms.AddRange(GetUnifiedDiscreteAlarms());
                }

                _log.Debug($"Retrieved {alarms.Count} alarms");
                return alarms;
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiAlarmClass> GetAlarmClasses()
        {
            // Alarm classes are Unified-only; the Comfort branch logs and leaves the list empty.
            _log.Info("Retrieving alarm classes for '" + _hmi.Name + "'");

            try
            {
                var alarmClasses = new List<IHmiAlarmClass>();
                if (_hmiType == HmiType.Comfort)
                {
                    _log.Error("Hmi alarms class are not available at Comfort HMI");
                }
                else
                {
                    alarmClasses.AddRange(GetUnifiedAlarmClasses());
                }

                _log.Debug($"Retrieved {alarmClasses.Count} alarm classes");
                return alarmClasses;
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiScript> GetScripts(string folderPath = null)
        {
            // folderPath is used only on the Comfort branch; Unified returns all scripts of the
            // software and ignores the path.
            _log.Info("Retrieving scripts for '" + _hmi.Name + "' (folderPath='" + folderPath + "')");

            try
            {
                IReadOnlyList<IHmiScript> scripts;
                if (_hmiType == HmiType.Comfort)
                {
                    scripts = GetComfortScripts(folderPath);
                }
                else
                {
                    // Unified scripts come from the flat Scripts collection, so there is no folder
                    // to resolve.
                    scripts = GetUnifiedScripts();
                }

                _log.Debug($"Retrieved {scripts.Count} scripts");
                return scripts;
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public IHmiScreen GetGlobalScreenElements()
        {
            // Comfort-only and not wrapped in a try block, so Openness failures propagate
            // unchanged. Returns null both for Unified devices and when the Comfort software is
            // missing.
            _log.Info("Retrieving global screen elements for '" + _hmi.Name + "'");

            if (_hmiType == HmiType.Comfort)
            {
                var targetHmi = CheckHmiComfortSoftware(_hmi);
                HmiScreen screen = null;

                if (targetHmi != null)
                {
                    // Global screen elements are a single object on the HmiTarget, wrapped in the
                    // same HmiScreen type as ordinary screens.
                    screen = new HmiScreen(targetHmi.ScreenGlobalElements);
                }

                _log.Debug("Retrieved global screen elements for '" + _hmi.Name + "'");
                return screen;
            }

            _log.Error("Global Screen elements is not available at Unified HMI");
            return null;
        }

        /// <inheritdoc />
        public IHmiScreen GetScreenOverview()
        {
            // Same shape as GetGlobalScreenElements, for the single screen overview object: null
            // for Unified or missing software, no exception conversion.
            _log.Info("Retrieving screen overview for '" + _hmi.Name + "'");

            if (_hmiType == HmiType.Comfort)
            {
                var targetHmi = CheckHmiComfortSoftware(_hmi);
                HmiScreen screen = null;

                if (targetHmi != null)
                {
                    screen = new HmiScreen(targetHmi.ScreenOverview);
                }

                _log.Debug("Retrieved screen overview for '" + _hmi.Name + "'");
                return screen;
            }

            _log.Error("Screen Overview is not available at Unified HMI");
            return null;
        }

        /// <summary>
        /// Collects Comfort screens from the whole screen tree, or from one folder subtree when
        /// folderPath names a folder. Example: segments ["A","B"] find folder A among the root
        /// folders, then B inside A, and return every screen in B and all folders below it; screens
        /// directly under the root are then excluded.
        /// </summary>
        private IReadOnlyList<IHmiScreen> GetComfortScreens(string folderPath = null)
        {
            var targetHmi = CheckHmiComfortSoftware(_hmi);

            var screens = new List<HmiScreen>();

            if (targetHmi != null)
            {
                // The capacity of 16 is only an initial size; the list grows as more folders are
                // visited.
                var screenCompositions = new List<ScreenComposition>(16);

                var folderStack = new Stack<ScreenUserFolder>(16);
                // An empty or null path yields no segments, which selects the whole tree below.
                var folderStructure = BasicHelper.GetFolderStructure(folderPath);

                // Whole-tree case: root-level screens are queued directly and every top-level
                // folder is pushed, so the walk below covers all folders.
                if (folderStructure.Count <= 0)
                {
                    // Add all scene items from root
                    screenCompositions.Add(targetHmi.ScreenFolder.Screens);

                    // Add the root folders
                    foreach (var folder in targetHmi.ScreenFolder.Folders)
                    {
                        folderStack.Push(folder);
                    }
                }
                else
                {
                    int i = 0;

                    // Reads segment 0 and advances i, so the loop below starts at the second
                    // segment.
                    var searchFolder = targetHmi.ScreenFolder.Folders.Find(folderStructure[i++]);
                    // The descent stops at the first segment that is not found; a tree
                    // without that folder adds nothing.
                    while (searchFolder != null && i < folderStructure.Count)
                    {
                        searchFolder = searchFolder.Folders.Find(folderStructure[i++]);
                    }
                    if (searchFolder != null)
                    {
                        folderStack.Push(searchFolder);
                    }
                }

                // Walk the folder structure
                while (folderStack.Count > 0)
                {
                    // Get next folder from stack
                    var folder = folderStack.Pop();

                    // Add all scene items from folder
                    screenCompositions.Add(folder.Screens);

                    // Add all folders from folder
                    foreach (var sub in folder.Folders)
                    {
                        // Stack order makes the walk depth-first and reverses sibling order: with
                        // root folders [F1, F2], F2 and its subtree are collected before F1.
                        folderStack.Push(sub);
                    }
                }

                // Walk the scene items
                foreach (var screenComposition in screenCompositions)
                {
                    // Compositions are gathered first and enumerated afterwards; one HmiScreen
                    // wrapper is created per screen found.
                    foreach (var screen in screenComposition)
                    {
                        _log.Debug("Found comfort screen: '" + screen.Name + "'");
                        screens.Add(new HmiScreen(screen));
                    }
                }
            }

            return screens;
        }

        /// <summary>
        /// Same folder resolution and depth-first walk as GetComfortScreens, applied to the
        /// separate popup tree under ScreenPopupFolder.
        /// </summary>
        private IReadOnlyList<IHmiScreen> GetPopupScreens(string folderPath = null)
        {
            var targetHmi = CheckHmiComfortSoftware(_hmi);

            var screens = new List<HmiScreen>();

            if (targetHmi != null)
            {
                var screenPopupCompositions = new List<ScreenPopupComposition>(16);

                var folderStack = new Stack<ScreenPopupUserFolder>(16);
                var folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    // Add all scene items from root
                    screenPopupCompositions.Add(targetHmi.ScreenPopupFolder.ScreenPopups);

                    // Add the root folders
                    foreach (var folder in targetHmi.ScreenPopupFolder.Folders)
                    {
                        folderStack.Push(folder);
                    }
                }
                else
                {
                    int i = 0;

                    // A path that exists in the screen tree but not in the popup tree stops here
                    // with null, and this method returns an empty list.
                    var searchFolder = targetHmi.ScreenPopupFolder.Folders.Find(folderStructure[i++]);
                    while (searchFolder != null && i < folderStructure.Count)
                    {
                        searchFolder = searchFolder.Folders.Find(folderStructure[i++]);
                    }
                    if (searchFolder != null)
                    {
                        folderStack.Push(searchFolder);
                    }
                }

                // Walk the folder structure
                while (folderStack.Count > 0)
                {
                    // Get next folder from stack
                    var folder = folderStack.Pop();

                    // Add all scene items from folder
                    screenPopupCompositions.Add(folder.ScreenPopups);

                    // Add all folders from folder
                    foreach (var sub in folder.Folders)
                    {
                        folderStack.Push(sub);
                    }
                }

                // Walk the scene items
                foreach (var popupScreenComposition in screenPopupCompositions)
                {
                    foreach (var popupScreen in popupScreenComposition)
                    {
                        _log.Debug("Found popup screen: '" + popupScreen.Name + "'");
                        screens.Add(new HmiScreen(popupScreen));
                    }
                }
            }

            return screens;
        }

        /// <summary>
        /// Same algorithm again over the template tree under ScreenTemplateFolder; each template
        /// screen is wrapped as an HmiScreen.
        /// </summary>
        private IReadOnlyList<IHmiScreen> GetTemplateScreens(string folderPath = null)
        {
            var targetHmi = CheckHmiComfortSoftware(_hmi);

            var screens = new List<HmiScreen>();

            if (targetHmi != null)
            {
                var screenTemplateCompositions = new List<ScreenTemplateComposition>(16);

                var folderStack = new Stack<ScreenTemplateUserFolder>(16);
                var folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    // Add all scene items from root
                    screenTemplateCompositions.Add(targetHmi.ScreenTemplateFolder.ScreenTemplates);

                    // Add the root folders
                    foreach (var folder in targetHmi.ScreenTemplateFolder.Folders)
                    {
                        folderStack.Push(folder);
                    }
                }
                else
                {
                    int i = 0;

                    // The first path segment is looked up among the template root folders,
                    // independently of the other two screen trees.
                    var searchFolder = targetHmi.ScreenTemplateFolder.Folders.Find(folderStructure[i++]);
                    while (searchFolder != null && i < folderStructure.Count)
                    {
                        searchFolder = searchFolder.Folders.Find(folderStructure[i++]);
                    }
                    if (searchFolder != null)
                    {
                        folderStack.Push(searchFolder);
                    }
                }

                // Walk the folder structure
                while (folderStack.Count > 0)
                {
                    // Get next folder from stack
                    var folder = folderStack.Pop();

                    // Add all scene items from folder
                    screenTemplateCompositions.Add(folder.ScreenTemplates);

                    // Add all folders from folder
                    foreach (var sub in folder.Folders)
                    {
                        folderStack.Push(sub);
                    }
                }

                // Walk the scene items
                foreach (var screenTemplateComposition in screenTemplateCompositions)
                {
                    foreach (var templateScreen in screenTemplateComposition)
                    {
                        _log.Debug("Found template screen: '" + templateScreen.Name + "'");
                        screens.Add(new HmiScreen(templateScreen));
                    }
                }
            }

            return screens;
        }

        /// <summary>
        /// Reads every Comfort connection; returns an empty list when the Comfort software is
        /// missing.
        /// </summary>
        private IReadOnlyList<IHmiConnection> GetHmiComfortConnections()
        {
            var targetHmi = CheckHmiComfortSoftware(_hmi);

            var connections = new List<HmiConnection>();

            if (targetHmi != null)
            {
                foreach (var connection in targetHmi.Connections)
                {
                    _log.Debug("Found comfort connection: '" + connection.Name + "'");
                    connections.Add(new HmiConnection(connection));
                }
            }

            return connections;
        }

        /// <summary>
        /// Public, unlike the sibling helpers, so a direct call bypasses the logging and exception
        /// conversion done in GetCycles.
        /// </summary>
        public IReadOnlyList<IHmiCycle> GetComfortCycles()
        {
            var targetHmi = CheckHmiComfortSoftware(_hmi);

            var cycles = new List<HmiCycle>();

            if (targetHmi != null)
            {
                foreach (var cycle in targetHmi.Cycles)
                {
                    _log.Debug("Found cycle: '" + cycle.Name + "'");
                    cycles.Add(new HmiCycle(cycle));
                }
            }

            return cycles;
        }

        /// <summary>
        /// Same folder resolution and depth-first walk as the screen helpers, over the VB script
        /// tree under VBScriptFolder; each script is wrapped as an HmiScript.
        /// </summary>
        private IReadOnlyList<IHmiScript> GetComfortScripts(string folderPath = null)
        {
            var targetHmi = CheckHmiComfortSoftware(_hmi);

            var scripts = new List<HmiScript>();

            if (targetHmi != null)
            {
                var scriptCompositions = new List<VBScriptComposition>(16);

                var folderStack = new Stack<VBScriptUserFolder>(16);
                var folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    // Add all scene items from root
                    scriptCompositions.Add(targetHmi.VBScriptFolder.VBScripts);

                    // Add the root folders
                    foreach (var folder in targetHmi.VBScriptFolder.Folders)
                    {
                        folderStack.Push(folder);
                    }
                }
                else
                {
                    int i = 0;

                    // The first segment is searched among the top-level VB script folders; a
                    // missing segment leaves the result empty.
                    var searchFolder = targetHmi.VBScriptFolder.Folders.Find(folderStructure[i++]);
                    while (searchFolder != null && i < folderStructure.Count)
                    {
                        searchFolder = searchFolder.Folders.Find(folderStructure[i++]);
                    }
                    if (searchFolder != null)
                    {
                        folderStack.Push(searchFolder);
                    }
                }

                // Walk the folder structure
                while (folderStack.Count > 0)
                {
                    // Get next folder from stack
                    var folder = folderStack.Pop();

                    // Add all scene items from folder
                    scriptCompositions.Add(folder.VBScripts);

                    // Add all folders from folder
                    foreach (var sub in folder.Folders)
                    {
                        folderStack.Push(sub);
                    }
                }

                // Walk the scene items
                foreach (var scriptComposition in scriptCompositions)
                {
                    foreach (var script in scriptComposition)
                    {
                        _log.Debug("Found VB script: '" + script.Name + "'");
                        scripts.Add(new HmiScript(script));
                    }
                }
            }

            return scripts;
        }

        /// <summary>
        /// Wraps every Comfort graphic list; the collection is flat, so no folder handling is
        /// needed.
        /// </summary>
        private IReadOnlyList<IHmiGraphicList> GetComfortGraphicLists()
        {
            var targetHmi = CheckHmiComfortSoftware(_hmi);
            var list = new List<HmiGraphicList>();

            if (targetHmi != null)
            {
                foreach (var graphicList in targetHmi.GraphicLists)
                {
                    _log.Debug("Found graphic list: '" + graphicList.Name + "'");
                    list.Add(new HmiGraphicList(graphicList));
                }
            }

            return list;
        }

        /// <summary>
        /// Wraps every Comfort text list from the flat TextLists collection.
        /// </summary>
        private IReadOnlyList<IHmiTextList> GetComfortTextLists()
        {
            var targetHmi = CheckHmiComfortSoftware(_hmi);
            var list = new List<HmiTextList>();

            if (targetHmi != null)
            {
                foreach (var textList in targetHmi.TextLists)
                {
                    _log.Debug("Found text list: '" + textList.Name + "'");
                    list.Add(new HmiTextList(textList));
                }
            }

            return list;
        }

        /// <summary>
        /// Same folder resolution and depth-first walk as the screen helpers, over the Comfort tag
        /// folder tree; tag tables in the root folder are included only when no path is given.
        /// </summary>
        private IReadOnlyList<IHmiTagTable> GetHmiComfortTagTables(string folderPath = null)
        {
            var targetHmi = CheckHmiComfortSoftware(_hmi);
            var list = new List<HmiTagTable>();

            if (targetHmi != null)
            {
                var tagCompositions = new List<TagTableComposition>(16);

                var folderStack = new Stack<TagUserFolder>(16);
                var folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    // Add all scene items from root
                    tagCompositions.Add(targetHmi.TagFolder.TagTables);

                    // Add the root folders
                    foreach (var folder in targetHmi.TagFolder.Folders)
                    {
                        folderStack.Push(folder);
                    }
                }
                else
                {
                    int i = 0;

                    // Lookup of the first segment among the top-level tag folders; later segments
                    // are resolved one level deeper each.
                    var searchFolder = targetHmi.TagFolder.Folders.Find(folderStructure[i++]);
                    while (searchFolder != null && i < folderStructure.Count)
                    {
                        searchFolder = searchFolder.Folders.Find(folderStructure[i++]);
                    }
                    if (searchFolder != null)
                    {
                        folderStack.Push(searchFolder);
                    }
                }

                // Walk the folder structure
                while (folderStack.Count > 0)
                {
                    // Get next folder from stack
                    var folder = folderStack.Pop();

                    // Add all scene items from folder
                    tagCompositions.Add(folder.TagTables);

                    // Add all folders from folder
                    foreach (var sub in folder.Folders)
                    {
                        folderStack.Push(sub);
                    }
                }

                // Walk the scene items
                foreach (var tagTableComposition in tagCompositions)
                {
                    foreach (var tagTable in tagTableComposition)
                    {
                        _log.Debug("Found comfort tag table: '" + tagTable.Name + "'");
                        list.Add(new HmiTagTable(tagTable));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Unified counterpart of GetComfortScreens: screen groups play the role of folders, with
        /// root groups in ScreenGroups and nested ones in each group's Groups collection.
        /// </summary>
        private IReadOnlyList<IHmiScreen> GetHmiUnifiedScreens(string folderPath = null)
        {
            var targetHmi = CheckHmiUnifiedSoftware(_hmi);

            var screens = new List<HmiScreen>();

            if (targetHmi != null)
            {
                var screenCompositions = new List<HmiScreenComposition>(16);

                var folderStack = new Stack<HmiScreenGroup>(16);
                var folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    // Add all scene items from root
                    screenCompositions.Add(targetHmi.Screens);

                    // Add the root folders
                    foreach (var folder in targetHmi.ScreenGroups)
                    {
                        folderStack.Push(folder);
                    }
                }
                else
                {
                    int i = 0;

                    // The first segment is searched in the root ScreenGroups, later segments in
                    // the Groups of the group just found.
                    var searchFolder = targetHmi.ScreenGroups.Find(folderStructure[i++]);
                    while (searchFolder != null && i < folderStructure.Count)
                    {
                        searchFolder = searchFolder.Groups.Find(folderStructure[i++]);
                    }
                    if (searchFolder != null)
                    {
                        folderStack.Push(searchFolder);
                    }
                }

                // Walk the folder structure
                while (folderStack.Count > 0)
                {
                    // Get next folder from stack
                    var folder = folderStack.Pop();

                    // Add all scene items from folder
                    screenCompositions.Add(folder.Screens);

                    // Add all folders from folder
                    foreach (var sub in folder.Groups)
                    {
                        // Nested groups are pushed and walked depth-first in the same way as the
                        // Comfort folders.
                        folderStack.Push(sub);
                    }
                }

                // Walk the scene items
                foreach (var screenComposition in screenCompositions)
                {
                    foreach (var screen in screenComposition)
                    {
                        _log.Debug("Found unified screen: '" + screen.Name + "'");
                        screens.Add(new HmiScreen(screen));
                    }
                }
            }

            return screens;
        }

        /// <summary>
        /// Wraps every Unified connection; the same HmiConnection type serves both HMI kinds.
        /// </summary>
        private IReadOnlyList<IHmiConnection> GetHmiUnifiedConnections()
        {
            var targetHmi = CheckHmiUnifiedSoftware(_hmi);

            var connections = new List<HmiConnection>();

            if (targetHmi != null)
            {
                foreach (var connection in targetHmi.Connections)
                {
                    _log.Debug("Found unified connection: '" + connection.Name + "'");
                    connections.Add(new HmiConnection(connection));
                }
            }

            return connections;
        }

        /// <summary>
        /// Unified scripts are listed from the flat Scripts collection without folder handling.
        /// </summary>
        private IReadOnlyList<IHmiScript> GetUnifiedScripts()
        {
            var targetHmi = CheckHmiUnifiedSoftware(_hmi);

            var scripts = new List<HmiScript>();

            if (targetHmi != null)
            {
                foreach (var unifiedScript in targetHmi.Scripts)
                {
                    _log.Debug("Found unified script: '" + unifiedScript.Name + "'");
                    scripts.Add(new HmiScript(unifiedScript));
                }
            }

            return scripts;
        }

        /// <summary>
        /// Wraps every Unified text list from HmiTextLists as the same HmiTextList type used for
        /// Comfort.
        /// </summary>
        private IReadOnlyList<IHmiTextList> GetUnifiedTextLists()
        {
            var targetHmi = CheckHmiUnifiedSoftware(_hmi);

            var textLists = new List<HmiTextList>();

            if (targetHmi != null)
            {
                foreach (var unifiedTextList in targetHmi.HmiTextLists)
                {
                    _log.Debug("Found unified text list: '" + unifiedTextList.Name + "'");
                    textLists.Add(new HmiTextList(unifiedTextList));
                }
            }

            return textLists;
        }

        /// <summary>
        /// Unified tag tables are organised in tag table groups; resolution and walk match the
        /// other folder helpers, except that an unresolved path returns at once.
        /// </summary>
        private IReadOnlyList<IHmiTagTable> GetHmiUnifiedTagTables(string folderPath = null)
        {
            var targetHmi = CheckHmiUnifiedSoftware(_hmi);

            var tagTables = new List<HmiTagTable>();

            if (targetHmi != null)
            {
                var tagCompositions = new List<HmiTagTableComposition>(16);

                var folderStack = new Stack<HmiTagTableGroup>(16);
                var folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    // Add all scene items from root
                    tagCompositions.Add(targetHmi.TagTables);

                    // Add the root folders
                    foreach (var folder in targetHmi.TagTableGroups)
                    {
                        folderStack.Push(folder);
                    }
                }
                else
                {
                    var i = 0;

                    // First segment against the root TagTableGroups, later ones against each found
                    // group's Groups.
                    var searchFolder = targetHmi.TagTableGroups.Find(folderStructure[i++]);
                    while (searchFolder != null && i < folderStructure.Count)
                    {
                        searchFolder = searchFolder.Groups.Find(folderStructure[i++]);
                    }

                    // Returning early gives the same empty result the other helpers reach by
                    // skipping the walk.
                    if (searchFolder == null)
                    {
                        //no folder found --> break
                        return tagTables;
                    }
                    folderStack.Push(searchFolder);
                }

                // Walk the folder structure
                while (folderStack.Count > 0)
                {
                    // Get next folder from stack
                    var folder = folderStack.Pop();

                    // Add all scene items from folder
                    tagCompositions.Add(folder.TagTables);

                    // Add all folders from folder
                    foreach (var sub in folder.Groups)
                    {
                        folderStack.Push(sub);
                    }
                }

                // Walk the scene items
                foreach (var tagTableComposition in tagCompositions)
                {
                    foreach (var tagTable in tagTableComposition)
                    {
                        _log.Debug("Found unified tag table: '" + tagTable.Name + "'");
                        tagTables.Add(new HmiTagTable(tagTable));
                    }
                }
            }

            return tagTables;
        }

        /// <inheritdoc />
        public void ImportHmiTags(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions)
        {
            // Imports tag files into a target folder that is created when missing; Comfort and
            // Unified use different ImportHelper routines, and the Unified one does not receive
            // importOptions.
            try
            {
                _log.Info("Importing HMI tags from '" + importRootDirectory + "'");

                int tagCount = 0;

                if (_hmiType == HmiType.Comfort)
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);

                    if (targetHmi != null)
                    {
                        // ToList gives the helpers a list of the path segments; an empty list
                        // means import at the root.
                        var folderStructure = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                        var targetFolder = targetHmi.TagFolder;

                        if (folderStructure.Count > 0)
                        {
                            //Search or Create all needed Subfolders
                            var subFolder = ImportHelper.CreateOrGetComfortHmiTagGroupStructure(targetHmi.TagFolder, folderStructure);

                            // For Comfort, a null result from the folder helper falls back to the
                            // root TagFolder, so files still get imported at the root.
                            if (subFolder != null)
                            {
                                targetFolder = subFolder;
                            }
                        }

                        // The helper returns the count used only for the log entry below.
                        tagCount = ImportHelper.CreateHmiComfortTagTableGroupAndImportFiles(targetFolder, importRootDirectory, importOptions, _log);
                    }
                }
                else
                {
                    var unifiedHmiTarget = CheckHmiUnifiedSoftware(_hmi);

                    if (unifiedHmiTarget != null)
                    {
                        var folderStructure = BasicHelper.GetFolderStructure(targetFolderPath).ToList();

                        // For Unified, a path is resolved to a tag table group first; a null
                        // result skips the import, so nothing is imported and the count stays 0.
                        if (folderStructure.Count > 0)
                        {
                            //Search or Create all needed Subfolders
                            var targetFolder = ImportHelper.CreateOrGetHmiUnifiedTagGroupStructure(unifiedHmiTarget.TagTableGroups, folderStructure);

                            if (targetFolder != null)
                            {
                                tagCount = ImportHelper.CreateHmiUnifiedTagTableGroupAndImportFiles(targetFolder, importRootDirectory, _log);
                            }
                        }
                        else
                        {
                            //create a dummy folder because theres always a default tag table available and the import would fail
                            tagCount = ImportHelper.CreateHmiUnifiedTagTableGroupsOnAndImportFilesOnRoot(unifiedHmiTarget, importRootDirectory, _log);
                        }
                    }
                }

                // Logged for both branches; 0 also appears when the software was missing and
                // nothing was attempted.
                _log.Debug($"Imported {tagCount} HMI tag files from '{importRootDirectory}'");
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Comfort-only import of every file in the directory into the Connections collection;
        /// Unified devices only get an error log entry and no exception.
        /// </summary>
        public void ImportHmiConnections(string importRootDirectory, GeneralImportOptions importOptions)
        {
            try
            {
                _log.Info("Importing HMI connections from '" + importRootDirectory + "'");

                //comfort
                if (_hmiType == HmiType.Comfort)
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);
                    if (targetHmi != null)
                    {
                        // Directory.GetFiles returns the files directly in the directory, not in
                        // subdirectories; a missing directory throws, and the catch below turns
                        // that into OpennessAccessException.
                        var importFiles = Directory.GetFiles(importRootDirectory);
                        var importCount = 0;
                        foreach (var file in importFiles)
                        {
                            _log.Debug("Importing connection file: " + file);
                            // Files are imported one at a time; a failure stops the loop and
                            // earlier files stay imported. The options are parsed again for each
                            // file.
                            targetHmi.Connections.Import(new FileInfo(file), BasicHelper.ParseImportOptions(importOptions));
                            importCount++;
                        }

                        _log.Debug($"Imported {importCount} HMI connection files");
                    }
                }
                else
                {
                    _log.Error("Import of connections not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Same per-file Comfort import as connections, into the Cycles collection; Unified only
        /// logs an error.
        /// </summary>
        public void ImportHmiCycles(string importRootDirectory, GeneralImportOptions importOptions)
        {
            try
            {
                _log.Info("Importing HMI cycles from '" + importRootDirectory + "'");

                //comfort
                if (_hmiType == HmiType.Comfort)
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);
                    if (targetHmi != null)
                    {
                        var importFiles = Directory.GetFiles(importRootDirectory);
                        var importCount = 0;
                        foreach (var file in importFiles)
                        {
                            _log.Debug("Importing cycle file: " + file);
                            // Each file in the directory is handed to the cycle import whatever
                            // its extension.
                            targetHmi.Cycles.Import(new FileInfo(file), BasicHelper.ParseImportOptions(importOptions));
                            importCount++;
                        }

                        _log.Debug($"Imported {importCount} HMI cycle files");
                    }
                }
                else
                {
                    _log.Error("Import of cycles not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Same per-file Comfort import pattern, into GraphicLists; Unified only logs an error.
        /// </summary>
        public void ImportHmiGraphicLists(string importRootDirectory, GeneralImportOptions importOptions)
        {
            try
            {
                _log.Info("Importing HMI graphic lists from '" + importRootDirectory + "'");

                //comfort
                if (_hmiType == HmiType.Comfort)
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);
                    if (targetHmi != null)
                    {
                        var importFiles = Directory.GetFiles(importRootDirectory);
                        var importCount = 0;
                        foreach (var file in importFiles)
                        {
                            _log.Debug("Importing graphic list file: " + file);
                            targetHmi.GraphicLists.Import(new FileInfo(file), BasicHelper.ParseImportOptions(importOptions));
                            importCount++;
                        }

                        _log.Debug($"Imported {importCount} HMI graphic list files");
                    }
                }
                else
                {
                    _log.Error("Import of graphic lists not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Comfort imports into a VB script folder resolved or created from targetFolderPath;
        /// Unified imports the whole directory in a single call and ignores targetFolderPath.
        /// </summary>
        public void ImportHmiScripts(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions)
        {
            try
            {
                _log.Info("Importing HMI scripts from '" + importRootDirectory + "'");

                int scriptCount = 0;

                // comfort
                if (_hmiType == HmiType.Comfort)
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);
                    if (targetHmi != null)
                    {
                        var folderStructure = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                        var targetFolder = targetHmi.VBScriptFolder;

                        if (folderStructure.Count > 0)
                        {
                            //Search or Create all needed Subfolders
                            var subFolder = ImportHelper.CreateOrGetScriptStructure(targetHmi.VBScriptFolder, folderStructure);
                            // As with tags, a null subfolder falls back to the root
                            // VBScriptFolder.
                            if (subFolder != null)
                            {
                                targetFolder = subFolder;
                            }
                        }

                        scriptCount = ImportHelper.CreateHmiComfortVbScriptsGroupAndImportFiles(targetFolder, importRootDirectory, importOptions, _log);
                    }
                }
                else
                {
                    var targetUnifiedHmi = CheckHmiUnifiedSoftware(_hmi);

                    if (targetUnifiedHmi != null)
                    {
                        // there is no possibility to specifically create script groups
                        _log.Debug($"Importing unified JS scripts from directory: {importRootDirectory}");
                        // One directory-level import; importOptions are not passed on this branch.
                        targetUnifiedHmi.Scripts.Import(new DirectoryInfo(importRootDirectory));

                        // The logged count is the number of files directly in the directory, not a
                        // count reported by the import.
                        var importedFiles = Directory.GetFiles(importRootDirectory);
                        scriptCount = importedFiles.Length;
                    }
                }

                _log.Debug($"Imported {scriptCount} HMI script files");
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Comfort imports each file with the parsed options; Unified imports each file by name
        /// from the directory and does not use importOptions.
        /// </summary>
        public void ImportHmiTextLists(string importRootDirectory, GeneralImportOptions importOptions)
        {
            try
            {
                _log.Info("Importing HMI text lists from '" + importRootDirectory + "'");

                int textListsCount = 0;

                // comfort
                if (_hmiType == HmiType.Comfort)
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);
                    if (targetHmi != null)
                    {
                        var importFiles = Directory.GetFiles(importRootDirectory);
                        foreach (var file in importFiles)
                        {
                            _log.Debug("Importing comfort text list file: " + file);
                            targetHmi.TextLists.Import(new FileInfo(file), BasicHelper.ParseImportOptions(importOptions));
                            textListsCount++;
                        }
                    }
                }
                else // unified
                {
                    var targetUnifiedHmi = CheckHmiUnifiedSoftware(_hmi);

                    if (targetUnifiedHmi != null)
                    {
                        var importFiles = Directory.GetFiles(importRootDirectory);
                        foreach (var file in importFiles)
                        {
                            // Files ending with this suffix are skipped, so they are never passed
                            // on as text list names; the comparison is case-sensitive.
                            if (file.EndsWith(".TextLibrary.hmi.yml"))
                            {
                                continue;
                            }

                            // there is no possibility to specifically create list groups
                            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(file);

                            // GetFileNameWithoutExtension drops only the last extension, so
                            // "Colors.hmi.yml" is imported under the name "Colors.hmi".
                            _log.Debug("Importing unified text list: " + fileNameWithoutExtension);
                            // Each call passes the whole directory plus one name, so the import is
                            // repeated once per remaining file.
                            targetUnifiedHmi.HmiTextLists.Import(new DirectoryInfo(importRootDirectory), fileNameWithoutExtension);
                            textListsCount++;
                        }
                    }
                }

                _log.Debug($"Imported {textListsCount} HMI text list files");
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Comfort-only: screens go into a folder under ScreenFolder resolved or created from
        /// targetFolderPath; Unified devices only log an error and the logged count stays 0.
        /// </summary>
        public void ImportHmiScreens(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions)
        {
            try
            {
                _log.Info("Importing HMI screens from '" + importRootDirectory + "'");

                var screensCount = 0;

                if (_hmiType == HmiType.Comfort)
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);

                    if (targetHmi != null)
                    {
                        var folderStructure = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                        var targetFolder = targetHmi.ScreenFolder;

                        if (folderStructure.Count > 0)
                        {
                            //Search or Create all needed Subfolders
                            var subFolder = ImportHelper.CreateOrGetScreenStructure(targetHmi.ScreenFolder, folderStructure);

                            // A null subfolder leaves the target at the root ScreenFolder, so
                            // files are imported at the root.
                            if (subFolder != null)
                            {
                                targetFolder = subFolder;
                            }
                        }

                        screensCount = ImportHelper.CreateHmiComfortScreenGroupAndImportFiles(targetFolder, importRootDirectory, importOptions, _log);
                    }
                }
                else
                {
                    _log.Error("Import of Screens not possible on unified HMI " + _hmi.Name);
                }

                _log.Debug($"Imported {screensCount} HMI screen files");
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Same flow as ImportHmiScreens, using the popup folder tree and the popup-specific
        /// ImportHelper routines.
        /// </summary>
        public void ImportHmiPopupScreens(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions)
        {
            try
            {
                _log.Info("Importing HMI popup screens from '" + importRootDirectory + "'");

                var screensCount = 0;

                if (_hmiType == HmiType.Comfort)
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);

                    if (targetHmi != null)
                    {
                        var folderStructure = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                        var targetFolder = targetHmi.ScreenPopupFolder;

                        if (folderStructure.Count > 0)
                        {
                            //Search or Create all needed Subfolders
                            var subFolder = ImportHelper.CreateOrGetPopupScreenStructure(targetHmi.ScreenPopupFolder, folderStructure);

                            if (subFolder != null)
                            {
                                targetFolder = subFolder;
                            }
                        }

                        screensCount = ImportHelper.CreateHmiComfortPopupScreenGroupAndImportFiles(targetFolder, importRootDirectory, importOptions, _log);
                    }
                }
                else
                {
                    _log.Error("Import of Popup Screens not possible on unified HMI " + _hmi.Name);
                }

                _log.Debug($"Imported {screensCount} HMI popup screen files");
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Same flow for template screens; the count variable holds the number of template screen
        /// files returned by the helper.
        /// </summary>
        public void ImportHmiTemplateScreens(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions)
        {
            try
            {
                _log.Info("Importing HMI template screens from '" + importRootDirectory + "'");

                var scriptsCount = 0;


                if (_hmiType == HmiType.Comfort)
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);

                    if (targetHmi != null)
                    {
                        var folderStructure = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                        var targetFolder = targetHmi.ScreenTemplateFolder;

                        if (folderStructure.Count > 0)
                        {
                            //Search or Create all needed Subfolders
                            var subFolder = ImportHelper.CreateOrGetTemplateScreenStructure(targetHmi.ScreenTemplateFolder, folderStructure);

                            if (subFolder != null)
                            {
                                targetFolder = subFolder;
                            }
                        }

                        scriptsCount = ImportHelper.CreateHmiComfortTemplateScreenGroupAndImportFiles(targetFolder, importRootDirectory, importOptions, _log);
                    }
                }
                else
                {
                    _log.Error("Import of Template Screens not possible on unified HMI " + _hmi.Name);
                }

                _log.Debug($"Imported {scriptsCount} HMI template screen files");
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Comfort-only: every file in the directory is imported into the slide-in collection one
        /// by one; Unified only logs an error.
        /// </summary>
        public void ImportHmiSlideInScreens(string importRootDirectory, GeneralImportOptions importOptions)
        {
            try
            {
                _log.Info("Importing HMI slide-in screens from '" + importRootDirectory + "'");

                //comfort
                if (_hmiType == HmiType.Comfort)
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);
                    if (targetHmi != null)
                    {
                        var importFiles = Directory.GetFiles(importRootDirectory);
                        var importCount = 0;
                        foreach (var file in importFiles)
                        {
                            _log.Debug("Importing slide-in screen file: " + file);
                            // Each file goes through the same collection import with freshly
                            // parsed options; a failure stops the remaining files.
                            targetHmi.ScreenSlideinFolder.ScreenSlideins.Import(new FileInfo(file), BasicHelper.ParseImportOptions(importOptions));
                            importCount++;
                        }

                        _log.Debug($"Imported {importCount} HMI slide-in screen files");
                    }
                }
                else
                {
                    _log.Error("Import of Slide in Screens not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Imports one file as the Comfort global screen elements; Unified only logs an error.
        /// </summary>
        public void ImportGlobalElements(string file, GeneralImportOptions importOptions)
        {
            try
            {
                _log.Info("Importing screen global elements from '" + file + "'");

                //comfort
                if (_hmiType == HmiType.Comfort)
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);
                    if (targetHmi != null)
                    {
                        targetHmi.ImportScreenGlobalElements(new FileInfo(file), BasicHelper.ParseImportOptions(importOptions));
                    }

                    // The success entry is written even when the Comfort software was missing and
                    // nothing was imported.
                    _log.Debug("Screen global elements imported successfully");
                }
                else
                {
                    _log.Error("Import of Screen global elements not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Imports one file as the Comfort screen overview, in the same way as global elements;
        /// Unified only logs an error.
        /// </summary>
        public void ImportScreenOverview(string file, GeneralImportOptions importOptions)
        {
            try
            {
                _log.Info("Importing screen overview from '" + file + "'");

                //comfort
                if (_hmiType == HmiType.Comfort)
                {
                    var targetHmi = CheckHmiComfortSoftware(_hmi);
                    if (targetHmi != null)
                    {
                        targetHmi.ImportScreenOverview(new FileInfo(file), BasicHelper.ParseImportOptions(importOptions));
                    }

                    // As above, this entry is also written when no Comfort software was found and
                    // the import was skipped.
                    _log.Debug("Screen overview imported successfully");
                }
                else
                {
                    _log.Error("Import of ScreenOverview not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception ex)
            {
                var exception = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }
    }
}
