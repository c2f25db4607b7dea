/*
 * Wraps one TIA Portal HMI device item behind the IHmi contract and serves both Comfort and
 * Unified panels. The HmiType given to the constructor decides which Openness object model each
 * query or import uses, and any value other than Comfort takes the Unified path. Device-level work
 * (naming, compiling, upgrading, opening the editor) climbs from the stored item to its owning
 * Device. Software-level work reads the HmiTarget or HmiSoftware held in the item's own
 * SoftwareContainer. Folder-based queries split an optional path, walk down the named subfolders,
 * collect the chosen folder and every folder below it with an explicit stack, then wrap each
 * Openness object in a contract type. Most public methods turn failures into a logged
 * OpennessAccessException, and a feature the panel type lacks is logged as an error and answered
 * with an empty list, null or no action.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Permissions;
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
using Siemens.Engineering.HmiUnified.UI.ScreenGroup;
using Siemens.Engineering.HmiUnified.UI.Screens;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.TiaPortal.OpennessApi21.Helper;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using HmiTarget = Siemens.Engineering.Hmi.HmiTarget;
using HmiAlarmClassUnified = Siemens.Engineering.HmiUnified.HmiAlarm.HmiAlarmClass;
using HmiTagTableGroup = Siemens.Engineering.HmiUnified.HmiTags.HmiTagTableGroup;
using HmiScreenGroup = Siemens.Engineering.HmiUnified.UI.ScreenGroup.HmiScreenGroup;
using HmiSoftware = Siemens.Engineering.HmiUnified.HmiSoftware;

namespace Siemens.TiaPortal.OpennessApi21.Implementations
{
    public sealed partial class Hmi : BaseScripting, IHmi
    {
        /// <summary>
        /// The device item this wrapper stands for, and the starting point of every lookup. It is
        /// hidden from the debugger's variable view. It is never null after construction because
        /// the constructor throws on null.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly DeviceItem _hmi;
        /// <summary>
        /// Decides between Comfort and Unified behaviour in every type-dependent method. It is only
        /// ever compared with HmiType.Comfort, so any other value is handled as Unified.
        /// </summary>
        private readonly HmiType _hmiType;
        /// <summary>
        /// Logger for this class's own messages. The base class is handed a separate logger for the
        /// same type in the constructor, so both write under the Hmi logger name.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(Hmi));

        /// <summary>
        /// Initializes a new instance of an HMI device
        /// </summary>
        internal Hmi(DeviceItem hmi, HmiType type) : base(hmi, LogManager.GetLogger(typeof(Hmi)))
        {
            _hmiType = type;
            // Rejecting null here lets every member dereference _hmi without further checks. The
            // type needs no validation and is stored as given.
            _hmi = hmi ?? throw new ArgumentNullException(nameof(hmi));
        }

        /// <summary>
        /// Returning null from the remoting lifetime hook gives this object an unlimited lease, so
        /// a remote caller's proxy is not disconnected by lease expiry while the process keeps the
        /// object.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Gets the HMI Name
        /// </summary>
        /// <returns></returns>
        public string GetName()
        {
            try
            {
                // The name comes from the first qualifying child of the owning Device, not from
                // _hmi itself, so it can differ from the item the wrapper was built on. Failures
                // in the lookup arrive here already converted to OpennessAccessException, which
                // the filter below does not catch again.
                var devItems = GetDeviceItemsWithValidOrderNumbers();
                             
                if (devItems.Count > 0)
                {
                    return devItems[0].Name;
                }

                // With no item carrying a valid order number, the stored item's own name is
                // returned after a warning instead of failing.
                _log.Warn($"Type identifier for the HMI: {_hmi.Name} could not be found");
                return _hmi.Name;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // Only Openness exceptions are converted here. The new exception carries just the
                // trimmed message, not the original exception, and it is logged before it is
                // thrown.
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }
        /// <summary>
        ///     Gets the HMI type
        /// </summary>
        /// <returns></returns>
        public string GetHmiType()
        {
            try
            {
                // Returns the enum member name of the type given at construction, for example
                // "Comfort" for HmiType.Comfort.
                return _hmiType.ToString();
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        /// Opens the device editor for the HMI
        /// </summary>
        public void OpenDeviceEditor()
        {
            try
            {
                // The stored item may sit below its Device, so parents are followed until a Device
                // is reached, and the editor is opened for that whole device rather than for the
                // item.
                IEngineeringObject io = _hmi;

                while (!(io is Device))
                {
                    io = io.Parent;
                }

                ((io as Device)!).ShowInEditor();
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // Unlike GetName, this converted exception is thrown without being logged.
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        /// <summary>
        /// Compiles the HMI device
        /// </summary>
        /// <returns></returns>
        public bool CompileHardware()
        {
            // Compilation targets the ICompilable service of the owning Device, which is found by
            // the same parent walk as in the other device-level methods.
            IEngineeringObject io = _hmi;
            var compileResultMsgs = new List<string>();
            // The helper's state after the message queries below decides the return value, so a
            // fresh one is made for each call and never shared between compiles.
            var compiler = new CompilerHelper();

            while (!(io is Device))
            {
                io = io.Parent;
            }

            _log.Info("Compile the HMI. Result:");
            var hmiCompile = ((io as Device)!).GetService<ICompilable>();

            CompilerResult res;
            try
            {
                // Any exception during compile is logged and reported as true, a failed compile,
                // instead of being rethrown. This differs from the other methods, which wrap
                // Openness errors in OpennessAccessException.
                res = hmiCompile.Compile();
            }
            catch (Exception e)
            {
                _log.Error("ERROR: Compile failed with the following message: " + e);

                return true;
            }

            // Messages are gathered as warnings, then errors, then success entries, and Distinct
            // drops repeats while keeping each first occurrence. For example, warnings ["w1","w1"]
            // and errors ["e1"] end as ["w1","e1"]. With a null or empty message list the result
            // list stays empty and nothing is logged.
            if (res.Messages != null && res.Messages.Count > 0)
            {
                var warnings = compiler.GetCompilerMessages(res, "Warning");
                var errors = compiler.GetCompilerMessages(res, "Error");
                var success = compiler.GetCompilerMessages(res, "Success");

                compileResultMsgs.AddRange(warnings);
                compileResultMsgs.AddRange(errors);
                compileResultMsgs.AddRange(success);

                compileResultMsgs = compileResultMsgs.Distinct().ToList();
            }
           
            foreach (var comfortLog in compileResultMsgs)
            {
                // Null entries are logged as empty strings rather than handed to the logger as
                // null.
                _log.Info(comfortLog ?? "");
            }

            // The result comes from CompilerHelper's own state after the message queries, not from
            // res directly. True means the compile failed, as in Plc and CompileHmiTarget.
            return compiler.IsCompileFailed();
        }

        /// <summary>
        /// Compiles the software of the HMI device
        /// </summary>
        /// <returns></returns>
        public bool CompileSoftware()
        {
            try
            {
                // The software compile needs the Device and not the stored item, because
                // GetHmiTarget searches the Device's children for a SoftwareContainer.
                IEngineeringObject io = _hmi;

                while (!(io is Device))
                {
                    io = io.Parent;
                }

                var hmiTarget = GetHmiTarget(io as Device);

                if (hmiTarget != null)
                {
                    // Returns true when compilation failed, following the convention of
                    // CompileHmiTarget.
                    return CompileHmiTarget(hmiTarget);
                }

                // Without an HmiTarget the method warns and falls through to return false, the
                // same value that a compile without failure returns.
                _log.Warn($" Device {_hmi.Name} has not compiler service available");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }

            return false;
        }

        /// <summary>
        /// Upgrade the hmi hardware to the latest version available (including firmware upgrade)
        /// </summary>
        /// <param name="full">full upgrade including version</param>
        public void UpgradeHardware(bool full)
        {
            // Uses the same set of qualifying device items as GetName. If the lookup throws, the
            // exception arrives already wrapped as OpennessAccessException, because this method
            // has no handler of its own.
            var devItems = GetDeviceItemsWithValidOrderNumbers();
           
            if (devItems.Count <= 0)
            {
                _log.Warn($"Type identifier for the HMI: {_hmi.Name} could not be found, Upgrade not possible");
                return;
            }

            // One upgrader serves all items. Depending on full, each item goes either to
            // HwUpgrader's firmware-and-device-version routine or to its firmware-only routine, in
            // the order of the Device's item collection.
            var upgrader = new HwUpgrader();
            foreach (var devItem in devItems)
            {
                if (full)
                {
                    upgrader.UpgradeHardwareFirmwareAndDeviceVersion(devItem);
                }
                else
                {
                    upgrader.UpgradeHardwareFirmwareOnly(devItem);
                }
            }
        }

        #region find components
        /// <summary>
        /// Checks the device items for a valid order number 
        /// </summary>
        private List<DeviceItem> GetDeviceItemsWithValidOrderNumbers()
        {
            // Only the entries of the Device's DeviceItems collection are tested, not items nested
            // below them. The list keeps that collection's order, which is why index 0 in GetName
            // is the first qualifying entry.
            List<DeviceItem> devItems = new List<DeviceItem>();
            try
            {
                IEngineeringObject io = _hmi;

                while (!(io is Device))
                {
                    io = io.Parent;
                }

                foreach (DeviceItem devItem in ((io as Device)!).DeviceItems)
                {
                    if (devItem.HasValidOrderNumber())
                    {
                        devItems.Add(devItem);
                    }
                }

                return devItems;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        /// <summary>
        /// Gets the HMI target
        /// </summary>
        /// <param name="device">device item of HMI</param>
        /// <returns></returns>
        private HmiTarget GetHmiTarget(Device device)
        {
            // Returns the software of the first device item that offers a SoftwareContainer. If
            // that software is not an HmiTarget the 'as' cast gives null, and later items are not
            // examined.
            foreach (DeviceItem devItem in device.DeviceItems)
            {
                var softwareContainer = devItem.GetService<SoftwareContainer>();

                if (softwareContainer != null)
                {
                    return softwareContainer.Software as HmiTarget;
                }
            }

            return null;
        }
        #endregion find components

        #region main methods
        /// <summary>
        /// Checks the HMI software and gets the compiler service of the HMI target
        /// </summary>
        /// <param name="hmiTarget">HMI target</param>
        /// <returns></returns>
        private bool CompileHmiTarget(HmiTarget hmiTarget)
        {
            // A null target returns false, meaning "not failed", without any log entry.
            if (hmiTarget != null)
            {
                _log.Info("Compile the HMI Target. Result:");
                var compileResultMsgs = new List<string>();
                var compiler = new CompilerHelper();

                // Unlike CompileHardware, the compile service comes from the software object
                // itself, so this compiles the HMI software rather than the whole device.
                var hmiCompile = hmiTarget.GetService<ICompilable>();

                CompilerResult result;
                try
                {
                    result = hmiCompile.Compile();
                }
                catch (Exception e)
                {
                    // As in CompileHardware, any exception during the compile ends in a logged
                    // error and a return value of true.
                    _log.Error("ERROR: Compile failed with the following message: " + e);

                    return true;
                }

               
                // Uses the same grouping, de-duplication and logging as CompileHardware, and the
                // result again comes from the helper's state rather than from the CompilerResult.
                if (result.Messages != null && result.Messages.Count > 0)
                {
                    var warnings = compiler.GetCompilerMessages(result, "Warning");
                    var errors = compiler.GetCompilerMessages(result, "Error");
                    var success = compiler.GetCompilerMessages(result, "Success");

                    compileResultMsgs.AddRange(warnings);
                    compileResultMsgs.AddRange(errors);
                    compileResultMsgs.AddRange(success);

                    compileResultMsgs = compileResultMsgs.Distinct().ToList();
                }

                foreach (var comfortLog in compileResultMsgs)
                {
                    _log.Info(comfortLog ?? "");
                }

                return compiler.IsCompileFailed();
            }

            return false;
        }

        /// <summary>
        /// Gets the Hmi software
        /// </summary>
        /// <param name="plcItem">plc device</param>
        /// <returns></returns>
        private Engineering.Hmi.HmiTarget CheckHmiComfortSoftware(DeviceItem plcItem)
        {
            // Looks only at the given item's own SoftwareContainer, not at its children. It
            // returns null when there is no container, no software, or software of another kind,
            // and every Comfort method treats null as nothing to read or import.
            var softwareContainer = plcItem.GetService<SoftwareContainer>();

            if (softwareContainer != null &&  softwareContainer.Software != null &&
                softwareContainer.Software is HmiTarget target)
            {
                return target;
            }

            return null;
        }

        /// <summary>
        /// Gets the Hmi unified software
        /// </summary>
        /// <param name="hmiItem">hmi device item</param>
        /// <returns></returns>
        private Engineering.HmiUnified.HmiSoftware CheckHmiUnifiedSoftware(DeviceItem hmiItem)
        {
            // Unified counterpart of the check above. It gives null when the item holds no Unified
            // HmiSoftware, and the Unified getters turn that into empty lists.
            var softwareContainer = hmiItem.GetService<SoftwareContainer>();

            if (softwareContainer != null &&  softwareContainer.Software != null &&
                softwareContainer.Software is Engineering.HmiUnified.HmiSoftware unifiedTarget)
            {
                return unifiedTarget;
            }

            return null;
        }
        #endregion main methods

        #region get all elements
        /// <summary>
        ///     Gets all hmi tag tables
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        public IReadOnlyList<IHmiTagTable> GetHmiTagTables(string folderPath = null)
        {
            try
            {
                // Comfort reads the TagFolder tree of user folders and every other type reads the
                // Unified tag table groups. Both accept the same folder path pattern, and null
                // means the whole tree.
                if (_hmiType == HmiType.Comfort)
                {
                    return GetHmiComfortTagTables(folderPath);
                }

                return GetHmiUnifiedTagTables(folderPath);
            }
            catch (Exception e)
            {
                // Every exception type is wrapped here, not only Openness ones, so errors raised
                // inside the helpers also reach callers as a logged OpennessAccessException.
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///     Gets all hmi screens
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        public IReadOnlyList<IHmiScreen> GetScreens(string folderPath = null)
        {
            try
            {
                // Comfort screens live in three separate trees. The result lists regular screens,
                // then popups, then templates, each filtered by the same folderPath, so a tree
                // contributes only where that path exists in it.
                if (_hmiType == HmiType.Comfort)
                {
                    var screens = new List<IHmiScreen>();
                    screens.AddRange(GetComfortScreens(folderPath));
                    screens.AddRange(GetPopupScreens(folderPath));
                    screens.AddRange(GetTemplateScreens(folderPath));

                    return screens;
                }

                // Unified panels have a single tree of screens and screen groups, handled by one
                // getter.
                return GetHmiUnifiedScreens(folderPath);
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        /// Gets the slide in screens
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IHmiScreen> GetSlideInScreens(string slideinName = null)
        {
            // Slide-in screens exist only in Comfort software. A Unified panel gets an error log
            // and an empty list, and the try block covers just the Comfort branch.
            if (_hmiType == HmiType.Comfort)
            {
                try
                {
                    var target = CheckHmiComfortSoftware(_hmi);
                    var hmiScreens = new List<HmiScreen>();

                    if (target != null)
                    {
                        // A null name returns every slide-in. A name must exactly match a
                        // SlideinType member name, because Enum.IsDefined on a string is
                        // case-sensitive and does not accept numbers. An unknown name produces an
                        // empty list rather than an error.
                        if (slideinName != null)
                        {
                            if (Enum.IsDefined(typeof(SlideinType), slideinName))
                            {
                                // The name is converted with Enum.Parse and looked up with Find,
                                // so at most one screen is added for a given name.
                                var slideIn = target.ScreenSlideinFolder.ScreenSlideins.Find((SlideinType) Enum.Parse(typeof(SlideinType), slideinName));
                                hmiScreens.Add(new HmiScreen(slideIn));
                            }
                        }
                        else 
                        {
                            // add all slide in screens
                            foreach (var screenSlidein in target.ScreenSlideinFolder.ScreenSlideins)
                            {
                                hmiScreens.Add(new HmiScreen(screenSlidein));
                            }
                        }
                    }

                    return hmiScreens;
                }
                catch (Exception e)
                {
                    var cause = new OpennessAccessException(e.Message?.Trim());
                    _log.Error("", cause);

                    throw cause;
                }
            }

            _log.Error("Slide in screens are not available at Unified HMI");
            return new List<HmiScreen>();
        }


        /// <summary>
        ///     Gets all hmi unified discrete alarms
        /// </summary>
        /// <returns></returns>
        private IReadOnlyList<IHmiAlarm> GetUnifiedDiscreteAlarms()
        {
            // Wraps each Unified discrete alarm in a contract HmiAlarm. An item without
            // HmiSoftware yields an empty list, and there is no exception handling here because
            // GetAlarms wraps failures.
            var hmiSoftware = CheckHmiUnifiedSoftware(_hmi);
            var hmiAlarms = new List<HmiAlarm>();

            if (hmiSoftware != null)
            {
                foreach (HmiDiscreteAlarm alarm in hmiSoftware.DiscreteAlarms)
                {
                    hmiAlarms.Add(new HmiAlarm(alarm));
                }
            }
            return hmiAlarms;
        }

        /// <summary>
        /// Same pattern for analog alarms, sharing the HmiAlarm contract type with the discrete
        /// alarms.
        /// </summary>
        private IReadOnlyList<IHmiAlarm> GetUnifiedAnalogAlarms()
        {
            var hmiSoftware = CheckHmiUnifiedSoftware(_hmi);
            var hmiAlarms = new List<HmiAlarm>();

            if (hmiSoftware != null)
            {
                foreach (HmiAnalogAlarm alarm in hmiSoftware.AnalogAlarms)
                {
                    hmiAlarms.Add(new HmiAlarm(alarm));
                }
            }
            return hmiAlarms;
        }

        /// <summary>
        /// Wraps each alarm class of the Unified software, read through the aliased Openness type
        /// so it does not clash with the contract HmiAlarmClass.
        /// </summary>
        private IReadOnlyList<IHmiAlarmClass> GetUnifiedAlarmClasses()
        {
            var hmiSoftware = CheckHmiUnifiedSoftware(_hmi);
            var hmiAlarmClasses = new List<HmiAlarmClass>();

            if (hmiSoftware != null)
            {
                foreach (HmiAlarmClassUnified alarmClass in hmiSoftware.AlarmClasses)
                {
                    hmiAlarmClasses.Add(new HmiAlarmClass(alarmClass));
                }
            }
            return hmiAlarmClasses;
        }

        /// <summary>
        ///     Gets all hmi text lists
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IHmiTextList> GetTextLists()
        {
            try
            {
                // Comfort and Unified text lists come from different Openness collections but are
                // wrapped in the same contract type.
                if (_hmiType == HmiType.Comfort)
                {
                    return GetComfortTextLists();
                }

                return GetUnifiedTextLists();
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///     Gets all hmi graphic lists
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IHmiGraphicList> GetGraphicLists()
        {
            try
            {
                // Graphic lists are read only from Comfort software. Unified panels get an error
                // log and an empty list.
                if (_hmiType == HmiType.Comfort)
                {
                    return GetComfortGraphicLists();
                }

                _log.Error("Graphic Lists are not available at Unified HMI");
                return new List<HmiGraphicList>();
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///     Gets all hmi connections
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IHmiConnection> GetConnections()
        {
            try
            {
                // Connections are read from whichever software type the panel has, and neither
                // path takes a folder filter.
                if (_hmiType == HmiType.Comfort)
                {
                    return GetHmiComfortConnections();
                }

                return GetHmiUnifiedConnections();
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///     Gets all hmi cycles
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IHmiCycle> GetCycles()
        {
            try
            {
                // Cycles are read only from Comfort software. Unified panels get an error log and
                // an empty list.
                if (_hmiType == HmiType.Comfort)
                {
                    return GetComfortCycles();
                }

                _log.Error("Cycles are not available at Unified HMI");
                return new List<HmiCycle>();
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///     Gets all hmi alarms
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IHmiAlarm> GetAlarms()
        {
            try
            {
                // Comfort answers with an empty list after an error log. Unified returns analog
                // alarms first and discrete alarms after them, in one list.
                var alarms = new List<IHmiAlarm>();

                if (_hmiType == HmiType.Comfort)
                {
                    _log.Error("Hmi alarms are not available at Comfort HMI");
                    return alarms;
                }

                alarms.AddRange(GetUnifiedAnalogAlarms());
                alarms.AddRange(GetUnifiedDiscreteAlarms());

                return alarms;
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        public IReadOnlyList<IHmiAlarmClass> GetAlarmClasses()
        {
            try
            {
                // Alarm classes exist here only for Unified software. Comfort gets an error log
                // and an empty list.
                List<IHmiAlarmClass> alarmClasses = new List<IHmiAlarmClass>();

                if (_hmiType == HmiType.Comfort)
                {
                    _log.Error("Hmi alarms class are not available at Comfort HMI");
                    return alarmClasses;
                }

                alarmClasses.AddRange(GetUnifiedAlarmClasses());

                return alarmClasses;
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///     Gets all hmi scripts
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        public IReadOnlyList<IHmiScript> GetScripts(string folderPath = null)
        {
            try
            {
                // folderPath filters only the Comfort VB scripts. Unified scripts are returned in
                // full and the path is ignored.
                if (_hmiType == HmiType.Comfort)
                {
                    return GetComfortScripts(folderPath);
                }

                return GetUnifiedScripts();
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        #endregion get all elements

        #region Get Elements

        /// <summary>
        ///   Gets the elements of the global screen
        /// </summary>
        /// <returns></returns>
        public IHmiScreen GetGlobalScreenElements()
        {
            // Comfort only. Null is returned both for Unified panels and for a Comfort item
            // without an HmiTarget. There is no try block, so exceptions from Openness propagate
            // unwrapped.
            if (_hmiType == HmiType.Comfort)
            {
                var target = CheckHmiComfortSoftware(_hmi);
                HmiScreen hmiScreens = null; 

                if (target != null)
                {
                    hmiScreens = new HmiScreen(target.ScreenGlobalElements);
                }

                return hmiScreens;
            }

            _log.Error("Global Screen elements is not available at Unified HMI");
            return null;
        }

        /// <summary>
        ///     Gets the elements of the screen overview
        /// </summary>
        /// <returns></returns>
        public IHmiScreen GetScreenOverview()
        {
            // Same rules as GetGlobalScreenElements, applied to the screen overview object.
            if (_hmiType == HmiType.Comfort)
            {
                var target = CheckHmiComfortSoftware(_hmi);
                HmiScreen hmiScreens = null;

                if (target != null)
                {
                    hmiScreens = new HmiScreen(target.ScreenOverview);
                }

                return hmiScreens;
            }

            _log.Error("Screen Overview is not available at Unified HMI");
            return null;
        }
        #endregion Get Elements

        #region Get methods
        #region Comfort
        /// <summary>
        ///     Gets the hmi comfort screens from a given directory
        ///     Path pattern example: userFolder/userFolder/userFolder ...
        /// </summary>
        private IReadOnlyList<IHmiScreen> GetComfortScreens(string folderPath = null)
        {
            var target = CheckHmiComfortSoftware(_hmi);
            var hmiScreens = new List<HmiScreen>();

            if (target != null)
            {
                // Screen collections are gathered first and flattened at the end. The 16 is only
                // an initial capacity, not a limit on depth or count.
                var screenCompositions = new List<ScreenComposition>(16);
                var folders = new Stack<ScreenUserFolder>(16);

                // An empty folder structure, as for a null path, selects the whole tree. Otherwise
                // the parts name the chain of subfolders to start from.
                ReadOnlyCollection<string> folderStructure =  BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    // In the whole-tree case the root folder's own screens come first, followed by
                    // the collections of all user folders found by the stack walk.
                    screenCompositions.Add(target.ScreenFolder.Screens);

                    
                    foreach (var screenUserFolder in target.ScreenFolder.Folders)
                    {
                        folders.Push(screenUserFolder);
                    }

                    // The tree is walked depth-first with an explicit stack instead of recursion:
                    // each popped folder adds its screens and pushes its children. For root
                    // folders A and B, where A holds A1, the collection order is root, B, A, A1,
                    // because the last child pushed is popped first.
                    while (folders.Count > 0)
                    {
                        ScreenUserFolder currScreenFolder = folders.Pop();

                        screenCompositions.Add(currScreenFolder.Screens);

                        foreach (var userFolder in currScreenFolder.Folders)
                        {
                            folders.Push(userFolder);
                        }
                    }
                }
                else
                {
                    // In the path case with parts ["Line1","Motors"], Line1 is found among the
                    // root's user folders and Motors inside Line1. A missing part makes the folder
                    // null and ends the descent. The root folder's own screens are never included
                    // on this branch.
                    int iterator = 0;
                    ScreenUserFolder userFolder = target.ScreenFolder.Folders.Find(folderStructure[iterator++]);
                    while (userFolder != null && iterator < folderStructure.Count)
                    {
                        userFolder = userFolder.Folders.Find(folderStructure[iterator++]);
                    }

                    // Nothing is pushed when the path does not resolve, so the method returns an
                    // empty list rather than throwing.
                    if (userFolder != null)
                    {
                        folders.Push(userFolder);
                    }

                    // From the resolved folder, the same stack walk collects that folder and every
                    // folder beneath it.
                    while (folders.Count > 0)
                    {
                        ScreenUserFolder currScreenFolder = folders.Pop();

                        screenCompositions.Add(currScreenFolder.Screens);

                        foreach (var userFolder2 in currScreenFolder.Folders)
                        {
                            folders.Push(userFolder2);
                        }
                    }

                }

                // Each Openness screen is wrapped in the contract HmiScreen, keeping the
                // collection order built above.
                foreach (ScreenComposition screens in screenCompositions)
                {
                    foreach (Screen screen in screens)
                    {
                        hmiScreens.Add(new HmiScreen(screen));
                    }
                }
               
            }

            return hmiScreens;
        }

        /// <summary>
        ///   Gets the hmi comfort popup screens
        ///   Path pattern example: userFolder/userFolder/userFolder ...
        /// </summary>
        private IReadOnlyList<IHmiScreen> GetPopupScreens(string folderPath = null)
        {
            // Same path resolution and stack walk as GetComfortScreens, applied to the popup
            // screen folder tree and its popup compositions.
            var target = CheckHmiComfortSoftware(_hmi);
            var hmiScreens = new List<HmiScreen>();

            if (target != null)
            {
                var screenCompositions = new List<ScreenPopupComposition>(16);
                var folders = new Stack<ScreenPopupUserFolder>(16);

                ReadOnlyCollection<string> folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    screenCompositions.Add(target.ScreenPopupFolder.ScreenPopups);
                    foreach (var screenUserFolder in target.ScreenPopupFolder.Folders)
                    {
                        folders.Push(screenUserFolder);
                    }

                    while (folders.Count > 0)
                    {
                        var currScreenFolder = folders.Pop();

                        screenCompositions.Add(currScreenFolder.ScreenPopups);

                        foreach (var userFolder in currScreenFolder.Folders)
                        {
                            folders.Push(userFolder);
                        }
                    }
                }
                else
                {
                    int iterator = 0;
                    ScreenPopupUserFolder userFolder = target.ScreenPopupFolder.Folders.Find(folderStructure[iterator++]);
                    while (userFolder != null && iterator < folderStructure.Count)
                    {
                        userFolder = userFolder.Folders.Find(folderStructure[iterator++]);
                    }

                    if (userFolder != null)
                    {
                        folders.Push(userFolder);
                    }

                    while (folders.Count > 0)
                    {
                        ScreenPopupUserFolder currScreenFolder = folders.Pop();

                        screenCompositions.Add(currScreenFolder.ScreenPopups);

                        foreach (var userFolder2 in currScreenFolder.Folders)
                        {
                            folders.Push(userFolder2);
                        }
                    }
                }

                foreach (ScreenPopupComposition screens in screenCompositions)
                {
                    foreach (ScreenPopup screen in screens)
                    {
                        hmiScreens.Add(new HmiScreen(screen));
                    }
                }
            }

            return hmiScreens;
        }

        /// <summary>
        ///   Gets the hmi comfort template screens
        ///   Path pattern example: userFolder/userFolder/userFolder ...
        /// </summary>
        private IReadOnlyList<IHmiScreen> GetTemplateScreens(string folderPath = null)
        {
            // Same path resolution and stack walk as GetComfortScreens, applied to the template
            // screen folder tree.
            var target = CheckHmiComfortSoftware(_hmi);
            var hmiScreens = new List<HmiScreen>();

            if (target != null)
            {
                var screenCompositions = new List<ScreenTemplateComposition>(16);
                var folders = new Stack<ScreenTemplateUserFolder>(16);

                ReadOnlyCollection<string> folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    screenCompositions.Add(target.ScreenTemplateFolder.ScreenTemplates);
                    foreach (var screenUserFolder in target.ScreenTemplateFolder.Folders)
                    {
                        folders.Push(screenUserFolder);
                    }

                    while (folders.Count > 0)
                    {
                        var currScreenFolder = folders.Pop();

                        screenCompositions.Add(currScreenFolder.ScreenTemplates);

                        foreach (var userFolder in currScreenFolder.Folders)
                        {
                            folders.Push(userFolder);
                        }
                    }
                }
                else
                {
                    int iterator = 0;
                    ScreenTemplateUserFolder userFolder =
                        target.ScreenTemplateFolder.Folders.Find(folderStructure[iterator++]);
                    while (userFolder != null && iterator < folderStructure.Count)
                    {
                        userFolder = userFolder.Folders.Find(folderStructure[iterator++]);
                    }

                    if (userFolder != null)
                    {
                        folders.Push(userFolder);
                    }

                    while (folders.Count > 0)
                    {
                        ScreenTemplateUserFolder currScreenFolder = folders.Pop();

                        screenCompositions.Add(currScreenFolder.ScreenTemplates);

                        foreach (var userFolder2 in currScreenFolder.Folders)
                        {
                            folders.Push(userFolder2);
                        }
                    }
                }

                foreach (ScreenTemplateComposition screens in screenCompositions)
                {
                    foreach (ScreenTemplate screen in screens)
                    {
                        hmiScreens.Add(new HmiScreen(screen));
                    }
                }
            }

            return hmiScreens;
        }

        /// <summary>
        ///     Gets all hmi comfort connections
        /// </summary>
        /// <returns></returns>
        private IReadOnlyList<IHmiConnection> GetHmiComfortConnections()
        {
            // A flat list of the target's connections. No folder structure applies.
            var target = CheckHmiComfortSoftware(_hmi);
            var hmiConnections = new List<HmiConnection>();

            if (target != null)
            {
                foreach (Connection hmiConnection in target.Connections)
                {
                    hmiConnections.Add(new HmiConnection(hmiConnection));
                }
            }
            
            return hmiConnections;
        }

        /// <summary>
        ///     Gets all hmi comfort cycles
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IHmiCycle> GetComfortCycles()
        {
            // Public, but without the exception wrapping and logging that GetCycles adds around
            // it, so direct callers see raw Openness exceptions.
            var target = CheckHmiComfortSoftware(_hmi);
            var hmiCycles = new List<HmiCycle>();

            if (target != null)
            {
                foreach (Cycle cycle in target.Cycles)
                {
                    hmiCycles.Add(new HmiCycle(cycle));
                }
            }

            return hmiCycles;
        }

        /// <summary>
        ///     Gets all hmi scripts in the target folder directory
        ///     Path pattern example: userFolder/userFolder/userFolder...
        /// </summary>
        /// <returns></returns>
        private IReadOnlyList<IHmiScript> GetComfortScripts(string folderPath = null)
        {
            // Same path resolution and stack walk as the screen getters, applied to VB script
            // folders. Each VBScript is wrapped in HmiScript.
            var target = CheckHmiComfortSoftware(_hmi);
            var hmiScripts = new List<HmiScript>();

            if (target != null)
            {
                var scriptCompositions = new List<VBScriptComposition>(16);
                var folders = new Stack<VBScriptUserFolder>(16);

                ReadOnlyCollection<string> folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    scriptCompositions.Add(target.VBScriptFolder.VBScripts);
                    foreach (var screenUserFolder in target.VBScriptFolder.Folders)
                    {
                        folders.Push(screenUserFolder);
                    }

                    while (folders.Count > 0)
                    {
                        var currScreenFolder = folders.Pop();

                        scriptCompositions.Add(currScreenFolder.VBScripts);

                        foreach (var userFolder in currScreenFolder.Folders)
                        {
                            folders.Push(userFolder);
                        }
                    }
                }
                else
                {
                    int iterator = 0;
                    VBScriptUserFolder userFolder = target.VBScriptFolder.Folders.Find(folderStructure[iterator++]);
                    while (userFolder != null && iterator < folderStructure.Count)
                    {
                        userFolder = userFolder.Folders.Find(folderStructure[iterator++]);
                    }

                    if (userFolder != null)
                    {
                        folders.Push(userFolder);
                    }

                    while (folders.Count > 0)
                    {
                        VBScriptUserFolder currScreenFolder = folders.Pop();

                        scriptCompositions.Add(currScreenFolder.VBScripts);

                        foreach (var userFolder2 in currScreenFolder.Folders)
                        {
                            folders.Push(userFolder2);
                        }
                    }
                }

                foreach (VBScriptComposition scripts in scriptCompositions)
                {
                    foreach (VBScript script in scripts)
                    {
                        hmiScripts.Add(new HmiScript(script));
                    }
                }
            }

            return hmiScripts;
        }

        /// <summary>
        ///     Gets all hmi comfort graphic lists
        /// </summary>
        /// <returns></returns>
        private IReadOnlyList<IHmiGraphicList> GetComfortGraphicLists()
        {
            // Graphic lists form a flat collection, so there is no folder walk. A missing target
            // yields an empty list.
            var target = CheckHmiComfortSoftware(_hmi);
            var hmiGraphicLists = new List<HmiGraphicList>();

            if (target != null)
            {
                foreach (GraphicList graphicList in target.GraphicLists)
                {
                    hmiGraphicLists.Add(new HmiGraphicList(graphicList));
                }
            }

            return hmiGraphicLists;
        }

        /// <summary>
        ///     Gets all hmi comfort text lists
        /// </summary>
        /// <returns></returns>
        private IReadOnlyList<IHmiTextList> GetComfortTextLists()
        {
            // Text lists form a flat collection in Comfort software. A missing target yields an
            // empty list.
            var target = CheckHmiComfortSoftware(_hmi);
            var hmiTextLists = new List<HmiTextList>();

            if (target != null)
            {
                foreach (TextList textList in target.TextLists)
                {
                    hmiTextLists.Add(new HmiTextList(textList));
                }
            }

            return hmiTextLists;
        }

        /// <summary>
        ///     Gets all hmi comfort tag tables
        ///     Path pattern example: userFolder/userFolder/userFolder...
        /// </summary>
        /// <returns></returns>
        private IReadOnlyList<IHmiTagTable> GetHmiComfortTagTables(string folderPath = null)
        {
            // Same walk over the tag folder tree. In the whole-tree case, the tag tables of the
            // root TagFolder come before those of its user folders.
            var target = CheckHmiComfortSoftware(_hmi);
            var hmiTagTables = new List<HmiTagTable>();

            if (target != null)
            {
                var tagCompositions = new List<TagTableComposition>(16);
                var folders = new Stack<TagUserFolder>(16);

                ReadOnlyCollection<string> folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    tagCompositions.Add(target.TagFolder.TagTables);
                    foreach (var screenUserFolder in target.TagFolder.Folders)
                    {
                        folders.Push(screenUserFolder);
                    }

                    while (folders.Count > 0)
                    {
                        var currScreenFolder = folders.Pop();

                        tagCompositions.Add(currScreenFolder.TagTables);
                        foreach (var userFolder in currScreenFolder.Folders)
                        {
                            folders.Push(userFolder);
                        }
                    }
                }
                else
                {
                    int iterator = 0;
                    TagUserFolder userFolder =
                        target.TagFolder.Folders.Find(folderStructure[iterator++]);
                    while (userFolder != null && iterator < folderStructure.Count)
                    {
                        userFolder = userFolder.Folders.Find(folderStructure[iterator++]);
                    }

                    if (userFolder != null)
                    {
                        folders.Push(userFolder);
                    }

                    while (folders.Count > 0)
                    {
                        var currScreenFolder = folders.Pop();

                        tagCompositions.Add(currScreenFolder.TagTables);

                        foreach (var userFolder2 in currScreenFolder.Folders)
                        {
                            folders.Push(userFolder2);
                        }
                    }
                }

                foreach (TagTableComposition tags in tagCompositions)
                {
                    foreach (TagTable tag in tags)
                    {
                        hmiTagTables.Add(new HmiTagTable(tag));
                    }
                }
            }

            return hmiTagTables;
        }
        #endregion Comfort

        #region Unified
        /// <summary>
        ///     Gets the unified HMI screens
        ///     Path pattern example: userFolder/userFolder/userFolder ...
        /// </summary>
        private IReadOnlyList<IHmiScreen> GetHmiUnifiedScreens(string folderPath = null)
        {
            // Same walk over Unified screen groups. The software's top-level Screens take the root
            // folder's place, and each group's Groups are its subfolders.
            var hmiSoftware = CheckHmiUnifiedSoftware(_hmi);
            var hmiScreens = new List<HmiScreen>();

            if (hmiSoftware != null)
            {
                var screenCompositions = new List<HmiScreenComposition>(16);
                var folders = new Stack<HmiScreenGroup>(16);

                ReadOnlyCollection<string> folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    screenCompositions.Add(hmiSoftware.Screens);

                    
                    foreach (HmiScreenGroup hmiScreenGroup in hmiSoftware.ScreenGroups)
                    {
                        folders.Push(hmiScreenGroup);
                    }

                    while (folders.Count > 0)
                    {
                        HmiScreenGroup currScreenGroup = folders.Pop();

                        screenCompositions.Add(currScreenGroup.Screens);

                        foreach (HmiScreenGroup hmiScreenGroup in currScreenGroup.Groups)
                        {
                            folders.Push(hmiScreenGroup);
                        }
                    }
                }
                else
                {
                    int iterator = 0;
                    // At each level the path part is matched against group names with Find. The
                    // first missing name stops the descent with null.
                    HmiScreenGroup userFolder = hmiSoftware.ScreenGroups.Find(folderStructure[iterator++]);
                    while (userFolder != null && iterator < folderStructure.Count)
                    {
                        userFolder = userFolder.Groups.Find(folderStructure[iterator++]);
                    }

                    if (userFolder != null)
                    {
                        folders.Push(userFolder);
                    }

                    while (folders.Count > 0)
                    {
                        HmiScreenGroup currScreenFolder = folders.Pop();

                        screenCompositions.Add(currScreenFolder.Screens);

                        foreach (HmiScreenGroup userFolder2 in currScreenFolder.Groups)
                        {
                            folders.Push(userFolder2);
                        }
                    }

                }

                // Unified screens are wrapped in the same contract HmiScreen as Comfort screens,
                // so callers get one type for both.
                foreach (HmiScreenComposition screens in screenCompositions)
                {
                    foreach (Engineering.HmiUnified.UI.Screens.HmiScreen screen in screens)
                    {
                        hmiScreens.Add(new HmiScreen(screen));
                    }
                }
               
            }
            
            return hmiScreens;

        }

        /// <summary>
        ///     Gets all hmi unified connections
        /// </summary>
        /// <returns></returns>
        private IReadOnlyList<IHmiConnection> GetHmiUnifiedConnections()
        {
            // Unified connections are read flat from the software, without folders.
            var hmiSoftware = CheckHmiUnifiedSoftware(_hmi);
            var hmiConnections = new List<HmiConnection>();

            if (hmiSoftware != null)
            {
                foreach (var hmiConnection in hmiSoftware.Connections)
                {
                    hmiConnections.Add(new HmiConnection(hmiConnection));
                }
            }

            return hmiConnections;
        }

        /// <summary>
        ///     Gets all hmi unified scripts
        /// </summary>
        /// <returns></returns>
        private IReadOnlyList<IHmiScript> GetUnifiedScripts()
        {
            // Returns all Unified scripts. This getter has no folder parameter at all.
            var hmiSoftware = CheckHmiUnifiedSoftware(_hmi);
            var hmiScripts = new List<HmiScript>();

            if (hmiSoftware != null)
            {
                foreach (var hmiScript in hmiSoftware.Scripts)
                {
                    hmiScripts.Add(new HmiScript(hmiScript));
                }
            }

            return hmiScripts;
        }

        /// <summary>
        ///     Gets all hmi unified text lists
        /// </summary>
        /// <returns></returns>
        private IReadOnlyList<IHmiTextList> GetUnifiedTextLists()
        {
            // Reads the software's HmiTextLists collection. An item without HmiSoftware yields an
            // empty list.
            var hmiSoftware = CheckHmiUnifiedSoftware(_hmi);
            var hmiTextLists = new List<HmiTextList>();

            if (hmiSoftware != null)
            {
                foreach (var textList in hmiSoftware.HmiTextLists)
                {
                    hmiTextLists.Add(new HmiTextList(textList));
                }
            }

            return hmiTextLists;
        }

        /// <summary>
        ///     Gets all hmi unified tag tables
        ///             Path pattern example: userFolder/userFolder/userFolder...
        /// </summary>
        /// <returns></returns>
        private IReadOnlyList<IHmiTagTable> GetHmiUnifiedTagTables(string folderPath = null)
        {
            // Same walk over Unified tag table groups, with the software's top-level TagTables
            // playing the root's part.
            var hmiSoftware = CheckHmiUnifiedSoftware(_hmi);
            var hmiTagTables = new List<HmiTagTable>();

            if (hmiSoftware != null)
            {
                var tagCompositions = new List<HmiTagTableComposition>(16);
                var folders = new Stack<HmiTagTableGroup>(16);

                ReadOnlyCollection<string> folderStructure = BasicHelper.GetFolderStructure(folderPath);

                if (folderStructure.Count <= 0)
                {
                    tagCompositions.Add(hmiSoftware.TagTables);
                    foreach (var screenUserFolder in hmiSoftware.TagTableGroups)
                    {
                        folders.Push(screenUserFolder);
                    }

                    while (folders.Count > 0)
                    {
                        var currScreenFolder = folders.Pop();

                        tagCompositions.Add(currScreenFolder.TagTables);

                        foreach (var userFolder in currScreenFolder.Groups)
                        {
                            folders.Push(userFolder);
                        }
                    }
                }
                else
                {
                    int iterator = 0;
                    HmiTagTableGroup userFolder =
                        hmiSoftware.TagTableGroups.Find(folderStructure[iterator++]);
                    while (userFolder != null && iterator < folderStructure.Count)
                    {
                        userFolder = userFolder.Groups.Find(folderStructure[iterator++]);
                    }

                    if (userFolder != null)
                    {
                        folders.Push(userFolder);

                        // The do-while runs at least once, which holds because the resolved group
                        // was just pushed. It collects the same set as the while loops in the
                        // other getters.
                        do
                        {
                            var currScreenFolder = folders.Pop();

                            tagCompositions.Add(currScreenFolder.TagTables);

                            foreach (var userFolder2 in currScreenFolder.Groups)
                            {
                                folders.Push(userFolder2);
                            }
                        } while (folders.Count > 0);
                    }
                }

                foreach (var tagCompositions2 in tagCompositions)
                {
                    foreach (var tag in tagCompositions2)
                    {
                        hmiTagTables.Add(new HmiTagTable(tag));
                    }
                }
            }

            return hmiTagTables;
        }
        #endregion Unified
        #endregion Get methods

        #region Import methods
        #region Common

        /// <summary>
        ///     Imports all hmi tag tables
        /// </summary>
        /// <param name="importRootDirectory"></param>
        /// <param name="targetFolderPath"></param>
        public void ImportHmiTags(string importRootDirectory, string targetFolderPath)
        {
            try
            {
                // For Comfort, an empty target path imports into the root TagFolder. A non-empty
                // path is created or fetched through ImportHelper, and a null result from the
                // helper falls back to the root.
                if (_hmiType == HmiType.Comfort)
                {
                    var target = CheckHmiComfortSoftware(_hmi);

                    if (target != null)
                    {
                        // The folder parts are copied into a List because the ImportHelper methods
                        // take a List.
                        List<string> folderStructure =  BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                        TagFolder folder = target.TagFolder;
                        if (folderStructure.Count > 0)
                        {
                            var newfolder = ImportHelper.CreateOrGetComfortHmiTagGroupStructure(target.TagFolder, folderStructure);

                            if (newfolder != null)
                            {
                                folder = newfolder;
                            }
                        }
                        // How the files under importRootDirectory map onto tag tables and
                        // subfolders is decided by ImportHelper, not here.
                        ImportHelper.CreateHmiComfortTagTableGroupAndImportFiles(folder, importRootDirectory);
                    }

                    _log.Info("Successfully imported hmi tag tables");
                }
                else
                {
                    var hmiSoftware = CheckHmiUnifiedSoftware(_hmi);

                    if (hmiSoftware != null)
                    {
                        List<string> folderStructure =  BasicHelper.GetFolderStructure(targetFolderPath).ToList();

                        // Unified differs from Comfort here: when a non-empty path yields no group
                        // from the helper, nothing is imported. An empty path uses a separate
                        // root-level helper that receives the whole software object.
                        if (folderStructure.Count > 0)
                        {
                            var folder = ImportHelper.CreateOrGetHmiUnifiedTagGroupStructure(hmiSoftware.TagTableGroups, folderStructure);

                            if (folder != null)
                            {
                                ImportHelper.CreateHmiUnifiedTagTableGroupAndImportFiles(folder, importRootDirectory);
                            }
                        }
                        else
                        {
                            ImportHelper.CreateHmiUnifiedTagTableGroupsOnAndImportFilesOnRoot(hmiSoftware, importRootDirectory);
                        }
                    }
                  
                    _log.Info("Successfully imported hmi tag tables");
                }
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///     Imports all hmi connections
        /// </summary>
        /// <param name="importRootDirectory"></param>
        public void ImportHmiConnections(string importRootDirectory)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var target = CheckHmiComfortSoftware(_hmi);

                    if (target != null)
                    {
                        // Every file directly in importRootDirectory is imported as a connection,
                        // and subdirectories are not searched. Override replaces existing objects
                        // with the same name. The first failing file stops the loop, and earlier
                        // imports stay in the project.
                        string[] files = Directory.GetFiles(importRootDirectory);

                        foreach (var file in files)
                        {
                            // The name serves only the log message. For "PLC_1.xml" it logs as
                            // PLC_1.
                            var name = Path.GetFileNameWithoutExtension(file);

                            target.Connections.Import(new FileInfo(file), ImportOptions.Override);

                            _log.Info("Successfully imported connection: " + name);
                        }
                    }
                }
                else
                {
                    // Unified connections are not imported. The call logs an error and returns
                    // normally without throwing.
                    _log.Error("Import of connections not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        #region Comfort
        /// <summary>
        ///     Imports all hmi comfort cycles
        /// </summary>
        /// <param name="importRootDirectory"></param>
        public void ImportHmiCycles(string importRootDirectory)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var target = CheckHmiComfortSoftware(_hmi);

                    if (target != null)
                    {
                        // Same per-file import with Override as for connections, into the Comfort
                        // cycle collection.
                        string[] files = Directory.GetFiles(importRootDirectory);

                        foreach (var file in files)
                        {
                            var name = Path.GetFileNameWithoutExtension(file);

                            target.Cycles.Import(new FileInfo(file), ImportOptions.Override);

                            _log.Info("Successfully imported cycle: " + name + " ");
                        }
                    }
                }
                else
                {
                    _log.Error("Import of cycles not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///     Imports all hmi comfort graphic lists
        /// </summary>
        /// <param name="importRootDirectory"></param>
        public void ImportHmiGraphicLists(string importRootDirectory)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var target = CheckHmiComfortSoftware(_hmi);

                    if (target != null)
                    {
                        // Same per-file import with Override, into the Comfort graphic list
                        // collection. Unified panels only get an error log.
                        string[] files = Directory.GetFiles(importRootDirectory);

                        foreach (var file in files)
                        {
                            var name = Path.GetFileNameWithoutExtension(file);

                            target.GraphicLists.Import(new FileInfo(file), ImportOptions.Override);

                            _log.Info("Successfully imported graphic list: " + name + " ");
                        }
                    }
                }
                else
                {
                    _log.Error("Import of graphic lists not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }
        #endregion Comfort

        /// <summary>
        ///     Imports all hmi scripts
        /// </summary>
        /// <param name="importRootDirectory"></param>
        /// <param name="targetFolderPath"></param>
        public void ImportHmiScripts(string importRootDirectory, string targetFolderPath)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var target = CheckHmiComfortSoftware(_hmi);

                    if (target != null)
                    {
                        List<string> folderStructure =  BasicHelper.GetFolderStructure(targetFolderPath).ToList();

                        // The script target folder follows the same rule as tag import: root when
                        // the path is empty, otherwise the helper's folder, with a fallback to the
                        // root on null.
                        VBScriptFolder folder = target.VBScriptFolder;

                        if (folderStructure.Count > 0)
                        {
                            var newfolder = ImportHelper.CreateOrGetScriptStructure(target.VBScriptFolder, folderStructure);
                            
                            if (newfolder != null)
                            {
                                folder = newfolder;
                            }
                        }

                        ImportHelper.CreateHmiComfortVbScriptsGroupAndImportFiles(folder, importRootDirectory);
                        _log.Info("Successfully imported vb scripts");
                    }
                }
                else
                {
                    var hmiSoftware = CheckHmiUnifiedSoftware(_hmi);

                    if (hmiSoftware != null)
                    {
                      
                        // For Unified, the whole directory goes to a single Scripts.Import call,
                        // and targetFolderPath is not used.
                        hmiSoftware.Scripts.Import(new DirectoryInfo(importRootDirectory));

                        _log.Info("Successfully imported js scripts");
                    }
                }
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///     Imports all hmi text lists
        /// </summary>
        /// <param name="importRootDirectory"></param>
        public void ImportHmiTextLists(string importRootDirectory)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var target = CheckHmiComfortSoftware(_hmi);

                    if (target != null)
                    {
                        // Comfort text lists are imported one file at a time from the top level of
                        // the directory, with Override.
                        string[] files = Directory.GetFiles(importRootDirectory);

                        foreach (var file in files)
                        {
                            var name = Path.GetFileNameWithoutExtension(file);

                            target.TextLists.Import(new FileInfo(file), ImportOptions.Override);

                            _log.Info("Successfully imported text list: " + name + " ");
                        }
                    }
                }
                else
                {
                    var hmiSoftware = CheckHmiUnifiedSoftware(_hmi);

                    if (hmiSoftware != null)
                    {
                        string[] files = Directory.GetFiles(importRootDirectory);

                        foreach (var file in files)
                        {
                            var name = Path.GetFileNameWithoutExtension(file);

                            // Unified text lists are imported by name from the directory, one call
                            // per file, skipping names that end in ".TextLibrary.hmi.yml"
                            // (case-sensitive). GetFileNameWithoutExtension removes only the last
                            // extension, so for "Alarms.hmi.yml" the name passed is "Alarms.hmi".
                            if (!file.EndsWith(".TextLibrary.hmi.yml"))
                            {
                                hmiSoftware.HmiTextLists.Import(new DirectoryInfo(importRootDirectory), name);
                                _log.Info("Successfully imported text list: " + name + " ");
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }
        #region Comfort

        /// <summary>
        ///     Imports all hmi screens
        /// </summary>
        /// <param name="importRootDirectory"></param>
        /// <param name="targetFolderPath"></param>
        public void ImportHmiScreens(string importRootDirectory, string targetFolderPath)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var target = CheckHmiComfortSoftware(_hmi);

                    if (target != null)
                    {
                        List<string> folderStructure =  BasicHelper.GetFolderStructure(targetFolderPath).ToList();

                        // Screens go into the root ScreenFolder unless the path yields a folder
                        // through ImportHelper. A null from the helper keeps the root.
                        ScreenFolder folder = target.ScreenFolder;

                        if (folderStructure.Count > 0)
                        {
                            var newfolder = ImportHelper.CreateOrGetScreenStructure(target.ScreenFolder, folderStructure);
                            if (newfolder != null)
                            {
                                folder = newfolder;
                            }
                        }

                        ImportHelper.CreateHmiComfortScreenGroupAndImportFiles(folder, importRootDirectory);
                    }
                }
                else
                {
                    _log.Error("Import of Screens not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///     Imports all hmi popup screens
        /// </summary>
        /// <param name="importRootDirectory"></param>
        /// <param name="targetFolderPath"></param>
        public void ImportHmiPopupScreens(string importRootDirectory, string targetFolderPath)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var target = CheckHmiComfortSoftware(_hmi);

                    if (target != null)
                    {
                        List<string> folderStructure =  BasicHelper.GetFolderStructure(targetFolderPath).ToList();

                        // Same folder choice as screen import, for the popup screen tree and its
                        // helper.
                        ScreenPopupFolder folder = target.ScreenPopupFolder;
                        if (folderStructure.Count > 0)
                        {
                            var newfolder = ImportHelper.CreateOrGetPopupScreenStructure(target.ScreenPopupFolder, folderStructure);
                            if (newfolder != null)
                            {
                                folder = newfolder;
                            }
                        }

                        ImportHelper.CreateHmiComfortPopupScreenGroupAndImportFiles(folder, importRootDirectory);
                    }
                }
                else
                {
                    _log.Error("Import of Popup Screens not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///     Imports all hmi template screens
        /// </summary>
        /// <param name="importRootDirectory"></param>
        /// <param name="targetFolderPath"></param>
        public void ImportHmiTemplateScreens(string importRootDirectory, string targetFolderPath)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var target = CheckHmiComfortSoftware(_hmi);

                    if (target != null)
                    {
                        List<string> folderStructure =  BasicHelper.GetFolderStructure(targetFolderPath).ToList();

                        // Same folder choice as screen import, for the template screen tree and
                        // its helper.
                        ScreenTemplateFolder folder = target.ScreenTemplateFolder;

                        if (folderStructure.Count > 0)
                        {
                            var newfolder = ImportHelper.CreateOrGetTemplateScreenStructure(target.ScreenTemplateFolder, folderStructure);
                            if (newfolder != null)
                            {
                                folder = newfolder;
                            }
                        }

                        ImportHelper.CreateHmiComfortTemplateScreenGroupAndImportFiles(folder, importRootDirectory);
                    }
                }
                else
                {
                    _log.Error("Import of Template Screens not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///   Imports all slideIn screens
        /// </summary>
        public void ImportHmiSlideInScreens(string importRootDirectory)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var target = CheckHmiComfortSoftware(_hmi);

                    if (target != null)
                    {
                        // Each top-level file is imported into the slide-in collection with
                        // Override. One summary line is logged after the loop instead of one per
                        // file.
                        string[] files = Directory.GetFiles(importRootDirectory);

                        foreach (var file in files)
                        {
                            target.ScreenSlideinFolder.ScreenSlideins.Import(new FileInfo(file), ImportOptions.Override);
                        }

                        _log.Info("Successfully slide in screens");
                    }
                }
                else
                {
                    _log.Error("Import of Slide in Screens not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }
       
        /// <summary>
        ///   Imports the global elements screen
        /// </summary>
        public void ImportGlobalElements(string file)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var target = CheckHmiComfortSoftware(_hmi);

                    if (target != null)
                    {
                        // Imports one file as the global elements screen, replacing the existing
                        // one through Override. Here the argument is a file path, not a directory.
                        target.ImportScreenGlobalElements(new FileInfo(file), ImportOptions.Override);
                    }

                    _log.Info("Successfully imported Screen global elements");
                }
                else
                {
                    _log.Error("Import of Screen global elements not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        /// <summary>
        ///   Imports the screen overview screen
        /// </summary>
        public void ImportScreenOverview(string file)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var target = CheckHmiComfortSoftware(_hmi);

                    if (target != null)
                    {
                        // Imports one file as the screen overview, replacing the existing one
                        // through Override. The argument is a single file path.
                        target.ImportScreenOverview(new FileInfo(file), ImportOptions.Override);
                    }

                    _log.Info("Successfully imported Screen Overview");
                }
                else
                {
                    _log.Error("Import of ScreenOverview not possible on unified HMI " + _hmi.Name);
                }
            }
            catch (Exception e)
            {
                var cause = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", cause);

                throw cause;
            }
        }

        #endregion Comfort
        #endregion Import methods
        #endregion Methods
    }
}
