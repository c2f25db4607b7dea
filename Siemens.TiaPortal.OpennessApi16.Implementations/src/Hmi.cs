/*
 * Wraps one HMI device item from the engineering object model behind the IHmi contract: reading
 * its name and type, opening the device editor, compiling, upgrading firmware, listing screens,
 * tags, scripts, lists, connections and cycles, and importing them from files. Most operations
 * start from the stored device item. They either climb its Parent chain to the owning Device or
 * ask the item for its software container and work on the HMI software found there. The stored
 * HmiType picks the branch: Comfort gets the working code, while the other kind either logs an
 * error and returns an empty or null result, or throws NotSupportedException. Most public methods
 * convert failures into OpennessAccessException, usually logging it first, so callers mostly see
 * one exception type.
 */
namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security;
    using log4net;
    using Siemens.Engineering;
    using Siemens.Engineering.Compiler;
    using Siemens.Engineering.HW;
    using Siemens.Engineering.HW.Features;
    using Siemens.Engineering.Hmi;
    using Siemens.Engineering.Hmi.Communication;
    using Siemens.Engineering.Hmi.Cycle;
    using Siemens.Engineering.Hmi.RuntimeScripting;
    using Siemens.Engineering.Hmi.Screen;
    using Siemens.Engineering.Hmi.Tag;
    using Siemens.Engineering.Hmi.TextGraphicList;
    using Siemens.Engineering.HmiUnified.HmiConnections;
    using Siemens.TiaPortal.OpennessContracts;
    using Siemens.TiaPortal.OpennessContracts.Enums;
    using Siemens.TiaPortal.OpennessContracts.Interfaces;

    /// <summary>
    /// A HMI object that provides device information as well as methods to change settings and access child elements.
    /// </summary>
    public sealed class Hmi : BaseScripting, IHmi
    {
        /// <summary>
        /// Device item this wrapper was built for. Every climb to the owning Device and every
        /// software-container lookup starts from here. The attribute only hides the field from
        /// debugger variable windows.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DeviceItem _hmi;

        /// <summary>
        /// Taken as given by the constructor and never re-derived from the device. Every
        /// Comfort-or-other branch in this class reads it, so a wrong value sends calls down the
        /// unsupported path even when Comfort software is present.
        /// </summary>
        private readonly HmiType _hmiType;

        /// <summary>
        /// Declared with new, so it hides a base member of the same name. Code in this class logs
        /// under the Hmi logger through this field, while code in the base class keeps using its
        /// own member.
        /// </summary>
        private new ILog _log = LogManager.GetLogger(typeof(Hmi));

        /// <summary>
        /// Both the base and this field receive the same device item. A null item makes the body
        /// throw ArgumentNullException; the type is stored without any check against the device.
        /// </summary>
        internal Hmi(DeviceItem hmi, HmiType type)
            : base(hmi, LogManager.GetLogger(typeof(Hmi)))
        {
            _hmiType = type;
            _hmi = hmi ?? throw new ArgumentNullException(nameof(hmi));
        }

        /// <inheritdoc />
        [SecurityCritical]
        public override object? InitializeLifetimeService()
        {
            // Returning null from this remoting lifetime hook gives the object an infinite lease,
            // so a remote proxy to it is not disconnected when the default lease period runs out.
            return null;
        }

        /// <inheritdoc />
        public string GetName()
        {
            // Prefers the name of the first direct item under the owning Device that has a valid
            // order number. For example, with items [rack, panel] where only panel passes, the
            // result is panel's name. With no such item it logs a warning and falls back to the
            // wrapped item's own name instead of failing.
            try
            {
                var deviceItems = GetDeviceItemsWithValidOrderNumbers();
                if (deviceItems.Count <= 0)
                {
                    _log.Warn($"Type identifier for the HMI: {_hmi.Name} could not be found");
                    return _hmi.Name;
                }

                return deviceItems[0].Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only engineering exceptions are caught. The message is trimmed, logged under an
                // empty text and rethrown as OpennessAccessException; any other exception passes
                // through unchanged.
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public string GetHmiType()
        {
            try
            {
                // Yields the enum member name. For example, HmiType.Comfort becomes "Comfort". The
                // value is whatever the constructor received.
                return _hmiType.ToString();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public void OpenDeviceEditor()
        {
            try
            {
                // Climbs through Parent until a Device is reached, because the editor is opened on
                // the whole device rather than on this item. The loop relies on such an ancestor
                // existing.
                IEngineeringObject parent = this._hmi;
                while (!(parent is Device))
                {
                    parent = parent.Parent;
                }

                (parent as Device).ShowInEditor(View.Topology);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Unlike most methods here, this path rethrows without writing a log entry.
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <inheritdoc />
        public bool CompileHardware()
        {
            // Same climb to the owning Device. The compile service is requested from the Device
            // itself, not from the HMI software target that CompileSoftware uses.
            IEngineeringObject parent = this._hmi;
            var logErrors = new List<string>();
            // The final result is read from this same helper after GetCompilerMessages has run on
            // it, so the instance must stay the same for the whole method.
            var helper = new CompilerHelper();
            while (!(parent is Device))
            {
                parent = parent.Parent;
            }

            _log.Info("Compile the HMI. Result:");
            var compilerPlcService = (parent as Device).GetService<ICompilable>();
            CompilerResult result;

            // HMI compile reports warnings and errors by exception message
            try
            {
                // Any exception from Compile, not only engineering ones, is logged with its full
                // text and turned into false. The method therefore reports a failed compile by its
                // return value rather than by throwing.
                result = compilerPlcService.Compile();
            }
            catch (Exception ex)
            {
                _log.Error($"ERROR: Compile failed with the following message: {ex.ToString()}");
                return false;
            }

            // log warnings before errors to stay consistent with the
            // output of TIA Portal
            if (result.Messages != null && result.Messages.Count > 0)
            {
                // Messages are gathered by category, in the order warnings, errors, successes.
                // Distinct then keeps only the first copy of each text. For example, [W1, E1, W1]
                // becomes [W1, E1].
                var warnings = helper.GetCompilerMessages(result, "Warning");
                var errs = helper.GetCompilerMessages(result, "Error");
                var successes = helper.GetCompilerMessages(result, "Success");
                logErrors.AddRange(warnings);
                logErrors.AddRange(errs);
                logErrors.AddRange(successes);
                logErrors = logErrors.Distinct().ToList();
            }

            // Every gathered line, errors included, is written at info level. The log shows the
            // details, but only the return value marks failure.
            foreach (var error in logErrors)
            {
                _log.Info(error ?? string.Empty);
            }

            // The return value is the negation of what the helper's IsCompileFailed reports after
            // GetCompilerMessages has run on it. When the result carries no messages, the helper
            // was never given the result.
            return !helper.IsCompileFailed();
        }

        /// <inheritdoc />
        public bool CompileSoftware()
        {
            try
            {
                // Compiles the HMI software of the owning Device rather than the device as a
                // whole. The climb to the Device mirrors CompileHardware.
                IEngineeringObject parent = this._hmi;
                while (!(parent is Device))
                {
                    parent = parent.Parent;
                }

                var hmiTarget = this.GetHmiTarget(parent as Device);
                // When no software target is found, the method warns and drops through to return
                // false without compiling anything.
                if (hmiTarget != null)
                {
                    return this.CompileHmiTarget(hmiTarget);
                }
                else
                {
                    _log.Warn($" Device {_hmi.Name} has not compiler service available");
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only engineering exceptions from the lookup are rethrown here, without logging.
                // Exceptions from the compile call itself are already turned into false inside
                // CompileHmiTarget.
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return false;
        }

        /// <inheritdoc />
        public void UpgradeHardware(bool full)
        {
            // Uses the same filtered list as GetName, but every item in it is upgraded, not just
            // the first.
            var deviceItems = GetDeviceItemsWithValidOrderNumbers();

            // Returns after a warning, so a caller cannot tell this case from a successful upgrade
            // except through the log.
            if (deviceItems.Count <= 0)
            {
                _log.Warn($"Type identifier for the HMI: {_hmi.Name} could not be found, Upgrade not possible");
                return;
            }

            var upgrader = new HwUpgrader();
            foreach (var deviceItem in deviceItems)
            {
                // full selects UpgradeHardwareFirmwareAndDeviceVersion, otherwise
                // UpgradeHardwareFirmwareOnly. The same choice is applied to every item in the
                // loop.
                if (full)
                {
                    upgrader.UpgradeHardwareFirmwareAndDeviceVersion(deviceItem);
                }
                else
                {
                    upgrader.UpgradeHardwareFirmwareOnly(deviceItem);
                }
            }
        }

        /// <summary>
        /// Returns the entries of the owning Device's DeviceItems collection that pass
        /// HasValidOrderNumber, in collection order. It does not descend into each item's own
        /// items. Engineering exceptions become OpennessAccessException without logging.
        /// </summary>
        private List<DeviceItem> GetDeviceItemsWithValidOrderNumbers()
        {
            var deviceItems = new List<DeviceItem>();
            try
            {
                IEngineeringObject parent = this._hmi;
                while (!(parent is Device))
                {
                    parent = parent.Parent;
                }

                var dev = parent as Device;
                foreach (DeviceItem deviceItem in (dev as HardwareObject).DeviceItems)
                {
                    if (deviceItem.HasValidOrderNumber())
                    {
                        deviceItems.Add(deviceItem);
                    }
                }

                return deviceItems;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Scans the device's items in order and stops at the first one that offers a
        /// SoftwareContainer. If that container holds software of another kind, the as-cast yields
        /// null and later items are not tried. For example, items [A with other software, B with an
        /// HmiTarget] give null.
        /// </summary>
        private HmiTarget GetHmiTarget(Device device)
        {
            foreach (DeviceItem item in (device as HardwareObject).DeviceItems)
            {
                var container = item.GetService<SoftwareContainer>();
                if (container != null)
                {
                    return container.Software as HmiTarget;
                }
            }

            return null;
        }

        /// <summary>
        /// Works like CompileHardware but on the software target. Any exception from the compile
        /// becomes false. Messages are gathered warnings first, deduplicated and logged at info,
        /// and the helper's failure flag decides the result. A null target returns false at once.
        /// </summary>
        private bool CompileHmiTarget(HmiTarget hmiTarget)
        {
            if (hmiTarget != null)
            {
                _log.Info("Compile the HMI Target. Result:");
                var logErrors = new List<string>();
                var helper = new CompilerHelper();
                var compiler = hmiTarget.GetService<ICompilable>();
                CompilerResult result;

                // HMI compile reports warnings and errors by exception message
                try
                {
                    result = compiler.Compile();
                }
                catch (Exception ex)
                {
                    _log.Error($"ERROR: Compile failed with the following message: {ex.ToString()}");
                    return false;
                }

                // log warnings before errors to stay consistent with the
                // output of TIA Portal
                if (result.Messages != null && result.Messages.Count > 0)
                {
                    var warnings = helper.GetCompilerMessages(result, "Warning");
                    var errs = helper.GetCompilerMessages(result, "Error");
                    var successes = helper.GetCompilerMessages(result, "Success");
                    logErrors.AddRange(warnings);
                    logErrors.AddRange(errs);
                    logErrors.AddRange(successes);
                    logErrors = logErrors.Distinct().ToList();
                }

                foreach (var error in logErrors)
                {
                    _log.Info(error ?? string.Empty);
                }

                return !helper.IsCompileFailed();
            }

            return false;
        }

        /// <summary>
        /// Looks only at the wrapped device item itself, not at its siblings. It returns the item's
        /// software when that is a Comfort HmiTarget and null otherwise. Every Comfort getter and
        /// importer treats null as nothing to read or import.
        /// </summary>
        private HmiTarget CheckHmiComfortSoftware(DeviceItem plcItem)
        {
            var container = plcItem.GetService<SoftwareContainer>();
            if (container != null && container.Software != null && container.Software is HmiTarget)
            {
                return container.Software as HmiTarget;
            }

            return null;
        }

        /// <summary>
        /// Same test for the Unified software type. Here only GetHmiUnifiedConnections calls it.
        /// </summary>
        private Siemens.Engineering.HmiUnified.HmiSoftware CheckHmiUnifiedSoftware(DeviceItem hmiItem)
        {
            var container = hmiItem.GetService<SoftwareContainer>();
            if (container != null && container.Software != null && container.Software is Siemens.Engineering.HmiUnified.HmiSoftware)
            {
                return container.Software as Siemens.Engineering.HmiUnified.HmiSoftware;
            }

            return null;
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiTagTable> GetHmiTagTables([Optional] string folderPath)
        {
            try
            {
                // Any type other than Comfort takes the Unified path, which throws
                // NotSupportedException. The catch below wraps that exception, like every other
                // one, in OpennessAccessException.
                return _hmiType == HmiType.Comfort ? GetHmiComfortTagTables(folderPath) : GetHmiUnifiedTagTables(folderPath);
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiScreen> GetScreens([Optional] string folderPath)
        {
            try
            {
                // For Comfort, the result joins ordinary, popup and template screens in that
                // order. The same folderPath is resolved separately in each of the three trees, so
                // each tree contributes only what its own copy of that path holds.
                if (this._hmiType == HmiType.Comfort)
                {
                    var screens = new List<IHmiScreen>();
                    screens.AddRange(this.GetComfortScreens(folderPath));
                    screens.AddRange(this.GetPopupScreens(folderPath));
                    screens.AddRange(this.GetTemplateScreens(folderPath));

                    return screens;
                }

                // This path always throws NotSupportedException, which reaches the caller wrapped.
                return this.GetHmiUnifiedScreens(folderPath);
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                this._log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiScreen> GetSlideInScreens([Optional] string slideinName)
        {
            // Without a name, every slide-in screen is returned. With a name, it must match a
            // SlideinType member name exactly, because Enum.IsDefined with a string compares
            // case-sensitively. For example, a name that differs only in letter case gives an
            // empty list rather than an error.
            if (this._hmiType == HmiType.Comfort)
            {
                try
                {
                    var hmiTarget = this.CheckHmiComfortSoftware(this._hmi);
                    var screens = new List<HmiScreen>();
                    if (hmiTarget != null)
                    {
                        if (slideinName != null)
                        {
                            if (Enum.IsDefined(typeof(SlideinType), slideinName))
                            {
                                var slidein = hmiTarget.ScreenSlideinFolder.ScreenSlideins.Find((SlideinType)Enum.Parse(
                                    typeof(SlideinType),
                                    slideinName));
                                screens.Add(new HmiScreen(slidein));
                            }
                        }
                        else
                        {
                            foreach (var screen in hmiTarget.ScreenSlideinFolder.ScreenSlideins)
                            {
                                screens.Add(new HmiScreen(screen));
                            }
                        }
                    }

                    return screens;
                }
                catch (Exception ex)
                {
                    var openEx = new OpennessAccessException(ex.Message?.Trim());
                    this._log.Error(string.Empty, openEx);
                    throw openEx;
                }
            }

            // The non-Comfort path logs at error level but still returns an empty list instead of
            // throwing.
            _log.Error("Slide in screens are not available at Unified HMI");
            return new List<HmiScreen>();
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiTextList> GetTextLists()
        {
            try
            {
                // Unified text lists throw NotSupportedException, which reaches the caller as
                // OpennessAccessException.
                return _hmiType == HmiType.Comfort ? GetComfortTextLists() : GetUnifiedTextLists();
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiGraphicList> GetGraphicLists()
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    return GetComfortGraphicLists();
                }

                // Graphic lists have no Unified branch, so the call gives an empty list plus an
                // error log instead of an exception.
                _log.Error("Graphic Lists are not available at Unified HMI");
                return new List<HmiGraphicList>();
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiConnection> GetConnections()
        {
            try
            {
                // Both HMI kinds are served here. Among the collection getters in this class,
                // connections are the only one whose non-Comfort path returns data.
                return _hmiType == HmiType.Comfort ? GetHmiComfortConnections() : GetHmiUnifiedConnections();
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiCycle> GetCycles()
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    return GetComfortCycles();
                }

                // Same pattern as graphic lists: an error log and an empty list for the
                // non-Comfort kind.
                _log.Error("Cycles are not available at Unified HMI");
                return new List<HmiCycle>();
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiAlarm> GetAlarms()
        {
            // Thrown outside any try/catch, so callers receive NotSupportedException itself, for
            // every HMI type, rather than OpennessAccessException.
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiAlarmClass> GetAlarmClasses()
        {
            // Same as GetAlarms: a bare NotSupportedException whatever the type.
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <inheritdoc />
        public IReadOnlyList<IHmiScript> GetScripts([Optional] string folderPath)
        {
            try
            {
                // The Unified path ignores folderPath and throws NotSupportedException, which the
                // catch wraps.
                return _hmiType == HmiType.Comfort ? GetComfortScripts(folderPath) : GetUnifiedScripts();
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public IHmiScreen GetGlobalScreenElements()
        {
            // There is no try/catch here, so exceptions from the object model reach the caller
            // unwrapped. Null is returned both for the non-Comfort type and for a Comfort item
            // that carries no HmiTarget.
            if (_hmiType == HmiType.Comfort)
            {
                var hmiTarget = this.CheckHmiComfortSoftware(this._hmi);
                HmiScreen screen = null;
                if (hmiTarget != null)
                {
                    screen = new HmiScreen(hmiTarget.ScreenGlobalElements);
                }

                return screen;
            }

            _log.Error("Global Screen elements is not available at Unified HMI");
            return null;
        }

        /// <inheritdoc />
        public IHmiScreen GetScreenOverview()
        {
            // Same null cases and lack of exception wrapping as GetGlobalScreenElements.
            if (_hmiType == HmiType.Comfort)
            {
                var hmiTarget = this.CheckHmiComfortSoftware(this._hmi);
                HmiScreen screen = null;
                if (hmiTarget != null)
                {
                    screen = new HmiScreen(hmiTarget.ScreenOverview);
                }

                return screen;
            }

            _log.Error("Screen Overview is not available at Unified HMI");
            return null;
        }

        /// <summary>
        /// Collects screens from the Comfort screen tree. With an empty folder structure it takes
        /// the root's own screens and then every user folder below. With a structure it resolves
        /// that path one level at a time and takes only the matched folder and its descendants,
        /// skipping the root's own screens.
        /// </summary>
        private IReadOnlyList<IHmiScreen> GetComfortScreens([Optional] string folderPath)
        {
            var hmiTarget = this.CheckHmiComfortSoftware(this._hmi);
            var screens = new List<HmiScreen>();
            if (hmiTarget != null)
            {
                // Compositions are gathered first and expanded into wrappers afterwards. The
                // capacity of 16 only presizes the collections and does not limit them.
                List<ScreenComposition> screenCompositions = new List<ScreenComposition>(16);
                Stack<ScreenUserFolder> folders = new Stack<ScreenUserFolder>(16);
                var folderStrucure = BasicHelper.GetFolderStructure(folderPath);
                if (folderStrucure.Count <= 0)
                {
                    screenCompositions.Add(hmiTarget.ScreenFolder.Screens);
                    foreach (var usrf in hmiTarget.ScreenFolder.Folders)
                    {
                        folders.Push(usrf);
                    }
                }
                else
                {
                    var index = 0;
                    // Worked path: for segments ["A", "B"], index 0 finds A among the root user
                    // folders and index becomes 1. The loop then finds B inside A, index becomes
                    // 2, which equals Count, and the loop ends. A lookup that yields null also
                    // ends it early.
                    ScreenUserFolder hmiUserFolder = hmiTarget.ScreenFolder.Folders.Find(folderStrucure[index++]);
                    while (hmiUserFolder != null && index < folderStrucure.Count)
                    {
                        hmiUserFolder = hmiUserFolder.Folders.Find(folderStrucure[index++]);
                    }

                    folders.Push(hmiUserFolder);
                }

                // Depth-first walk with an explicit stack. Each popped folder adds its screens and
                // pushes its children, so the child pushed last is visited first. For example,
                // root folders [X, Y] are popped as Y then X, and all of Y's subfolders are
                // finished before X.
                while (folders.Count > 0)
                {
                    ScreenUserFolder hmiUserFolder = folders.Pop();
                    screenCompositions.Add(hmiUserFolder.Screens);
                    foreach (ScreenUserFolder childFolder in hmiUserFolder.Folders)
                    {
                        folders.Push(childFolder);
                    }
                }

                // Expands each composition in the order it was gathered, so when no path is given
                // the root's screens come first.
                foreach (var compositions in screenCompositions)
                {
                    foreach (var screen in compositions)
                    {
                        screens.Add(new HmiScreen(screen));
                    }
                }
            }

            return screens;
        }

        /// <summary>
        /// Same path resolution and walk as GetComfortScreens, over the popup screen tree. A path
        /// that resolves to null is not pushed, so the stack stays empty and the list comes back
        /// empty.
        /// </summary>
        private IReadOnlyList<IHmiScreen> GetPopupScreens([Optional] string folderPath)
        {
            var hmiTarget = CheckHmiComfortSoftware(this._hmi);
            var screens = new List<HmiScreen>();
            if (hmiTarget != null)
            {
                List<ScreenPopupComposition> screenCompositions = new List<ScreenPopupComposition>(16);
                Stack<ScreenPopupUserFolder> folders = new Stack<ScreenPopupUserFolder>(16);
                var folderStrucure = BasicHelper.GetFolderStructure(folderPath);
                if (folderStrucure.Count <= 0)
                {
                    screenCompositions.Add(hmiTarget.ScreenPopupFolder.ScreenPopups);
                    foreach (var usrf in hmiTarget.ScreenPopupFolder.Folders)
                    {
                        folders.Push(usrf);
                    }
                }
                else
                {
                    var index = 0;
                    ScreenPopupUserFolder hmiUserFolder = hmiTarget.ScreenPopupFolder.Folders.Find(folderStrucure[index++]);
                    while (hmiUserFolder != null && index < folderStrucure.Count)
                    {
                        hmiUserFolder = hmiUserFolder.Folders.Find(folderStrucure[index++]);
                    }

                    if (hmiUserFolder != null)
                    {
                        folders.Push(hmiUserFolder);
                    }
                }

                while (folders.Count > 0)
                {
                    ScreenPopupUserFolder hmiUserFolder = folders.Pop();
                    screenCompositions.Add(hmiUserFolder.ScreenPopups);
                    foreach (ScreenPopupUserFolder childFolder in hmiUserFolder.Folders)
                    {
                        folders.Push(childFolder);
                    }
                }

                foreach (var compositions in screenCompositions)
                {
                    foreach (var screen in compositions)
                    {
                        screens.Add(new HmiScreen(screen));
                    }
                }
            }

            return screens;
        }

        /// <summary>
        /// Same resolution and depth-first walk as GetComfortScreens, over the template screen tree
        /// and its template compositions.
        /// </summary>
        private IReadOnlyList<IHmiScreen> GetTemplateScreens([Optional] string folderPath)
        {
            var hmiTarget = this.CheckHmiComfortSoftware(this._hmi);
            var screens = new List<HmiScreen>();
            if (hmiTarget != null)
            {
                List<ScreenTemplateComposition> screenCompositions = new List<ScreenTemplateComposition>(16);
                Stack<ScreenTemplateUserFolder> folders = new Stack<ScreenTemplateUserFolder>(16);
                var folderStrucure = BasicHelper.GetFolderStructure(folderPath);
                if (folderStrucure.Count <= 0)
                {
                    screenCompositions.Add(hmiTarget.ScreenTemplateFolder.ScreenTemplates);
                    foreach (var usrf in hmiTarget.ScreenTemplateFolder.Folders)
                    {
                        folders.Push(usrf);
                    }
                }
                else
                {
                    var index = 0;
                    ScreenTemplateUserFolder hmiUserFolder = hmiTarget.ScreenTemplateFolder.Folders.Find(folderStrucure[index++]);
                    while (hmiUserFolder != null && index < folderStrucure.Count)
                    {
                        hmiUserFolder = hmiUserFolder.Folders.Find(folderStrucure[index++]);
                    }

                    folders.Push(hmiUserFolder);
                }

                while (folders.Count > 0)
                {
                    ScreenTemplateUserFolder hmiUserFolder = folders.Pop();
                    screenCompositions.Add(hmiUserFolder.ScreenTemplates);
                    foreach (ScreenTemplateUserFolder childFolder in hmiUserFolder.Folders)
                    {
                        folders.Push(childFolder);
                    }
                }

                foreach (var compositions in screenCompositions)
                {
                    foreach (var screen in compositions)
                    {
                        screens.Add(new HmiScreen(screen));
                    }
                }
            }

            return screens;
        }

        /// <summary>
        /// Wraps each Comfort connection. With no HmiTarget the list is empty.
        /// </summary>
        private IReadOnlyList<IHmiConnection> GetHmiComfortConnections()
        {
            var hmiTarget = this.CheckHmiComfortSoftware(this._hmi);
            var connections = new List<HmiConnection>();
            if (hmiTarget != null)
            {
                foreach (var conn in hmiTarget.Connections)
                {
                    connections.Add(new HmiConnection(conn));
                }
            }

            return connections;
        }

        /// <summary>
        /// Public, and also called by GetCycles. Called directly it has no exception translation,
        /// so errors from the object model reach the caller unchanged.
        /// </summary>
        public IReadOnlyList<IHmiCycle> GetComfortCycles()
        {
            var hmiTarget = this.CheckHmiComfortSoftware(this._hmi);
            var cycels = new List<HmiCycle>();
            if (hmiTarget != null)
            {
                foreach (var cycle in hmiTarget.Cycles)
                {
                    cycels.Add(new HmiCycle(cycle));
                }
            }

            return cycels;
        }

        /// <summary>
        /// VB scripts are gathered with the same path resolution and depth-first walk as the screen
        /// getters, then wrapped as HmiScript objects.
        /// </summary>
        private IReadOnlyList<IHmiScript> GetComfortScripts([Optional] string folderPath)
        {
            var hmiTarget = this.CheckHmiComfortSoftware(this._hmi);
            var scripts = new List<HmiScript>();
            if (hmiTarget != null)
            {
                List<VBScriptComposition> vbScriptCompositions = new List<VBScriptComposition>(16);
                Stack<VBScriptUserFolder> folders = new Stack<VBScriptUserFolder>(16);
                var folderStrucure = BasicHelper.GetFolderStructure(folderPath);
                if (folderStrucure.Count <= 0)
                {
                    vbScriptCompositions.Add(hmiTarget.VBScriptFolder.VBScripts);
                    foreach (var usrf in hmiTarget.VBScriptFolder.Folders)
                    {
                        folders.Push(usrf);
                    }
                }
                else
                {
                    var index = 0;
                    VBScriptUserFolder scriptUserFolder = hmiTarget.VBScriptFolder.Folders.Find(folderStrucure[index++]);
                    while (scriptUserFolder != null && index < folderStrucure.Count)
                    {
                        scriptUserFolder = scriptUserFolder.Folders.Find(folderStrucure[index++]);
                    }

                    folders.Push(scriptUserFolder);
                }

                while (folders.Count > 0)
                {
                    VBScriptUserFolder scriptUserFolder = folders.Pop();
                    vbScriptCompositions.Add(scriptUserFolder.VBScripts);
                    foreach (VBScriptUserFolder childFolder in scriptUserFolder.Folders)
                    {
                        folders.Push(childFolder);
                    }
                }

                foreach (var compositions in vbScriptCompositions)
                {
                    foreach (var script in compositions)
                    {
                        scripts.Add(new HmiScript(script));
                    }
                }
            }

            return scripts;
        }

        /// <summary>
        /// Flat collection with no folder levels. Each graphic list is wrapped, and an empty list
        /// is returned when there is no HmiTarget.
        /// </summary>
        private IReadOnlyList<IHmiGraphicList> GetComfortGraphicLists()
        {
            var hmiTarget = this.CheckHmiComfortSoftware(this._hmi);
            var gfxLists = new List<HmiGraphicList>();
            if (hmiTarget != null)
            {
                foreach (var list in hmiTarget.GraphicLists)
                {
                    gfxLists.Add(new HmiGraphicList(list));
                }
            }

            return gfxLists;
        }

        /// <summary>
        /// Flat collection like the graphic lists, wrapping each text list.
        /// </summary>
        private IReadOnlyList<IHmiTextList> GetComfortTextLists()
        {
            var hmiTarget = this.CheckHmiComfortSoftware(this._hmi);
            var textLists = new List<HmiTextList>();
            if (hmiTarget != null)
            {
                foreach (var list in hmiTarget.TextLists)
                {
                    textLists.Add(new HmiTextList(list));
                }
            }

            return textLists;
        }

        /// <summary>
        /// Tag tables follow the same rules. An empty structure means the root tables plus every
        /// user folder below. A path means only the matched folder's subtree.
        /// </summary>
        private IReadOnlyList<IHmiTagTable> GetHmiComfortTagTables([Optional] string folderPath)
        {
            var hmiTarget = this.CheckHmiComfortSoftware(this._hmi);
            var tagTables = new List<HmiTagTable>();
            if (hmiTarget != null)
            {
                List<TagTableComposition> tagTableCompositions = new List<TagTableComposition>(16);
                Stack<TagUserFolder> folders = new Stack<TagUserFolder>(16);
                var folderStrucure = BasicHelper.GetFolderStructure(folderPath);
                if (folderStrucure.Count <= 0)
                {
                    tagTableCompositions.Add(hmiTarget.TagFolder.TagTables);
                    foreach (var usrf in hmiTarget.TagFolder.Folders)
                    {
                        folders.Push(usrf);
                    }
                }
                else
                {
                    var index = 0;
                    TagUserFolder tagUserFoler = hmiTarget.TagFolder.Folders.Find(folderStrucure[index++]);
                    while (tagUserFoler != null && index < folderStrucure.Count)
                    {
                        tagUserFoler = tagUserFoler.Folders.Find(folderStrucure[index++]);
                    }

                    folders.Push(tagUserFoler);
                }

                while (folders.Count > 0)
                {
                    TagUserFolder tagUserFoler = folders.Pop();
                    tagTableCompositions.Add(tagUserFoler.TagTables);
                    foreach (TagUserFolder childFolder in tagUserFoler.Folders)
                    {
                        folders.Push(childFolder);
                    }
                }

                foreach (var compositions in tagTableCompositions)
                {
                    foreach (var tagtable in compositions)
                    {
                        tagTables.Add(new HmiTagTable(tagtable));
                    }
                }
            }

            return tagTables;
        }

        /// <summary>
        /// This and the other Unified collection helpers below, except connections, always throw
        /// NotSupportedException. The public getters wrap it.
        /// </summary>
        private IReadOnlyList<IHmiScreen> GetHmiUnifiedScreens([Optional] string folderPath)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <summary>
        /// Reads connections from the Unified software of the wrapped item. With no such software
        /// the list is empty.
        /// </summary>
        private IReadOnlyList<IHmiConnection> GetHmiUnifiedConnections()
        {
            var hmiTargetUnified = this.CheckHmiUnifiedSoftware(this._hmi);
            var connections = new List<HmiConnection>();
            if (hmiTargetUnified != null)
            {
                foreach (var conn in hmiTargetUnified.Connections)
                {
                    connections.Add(new HmiConnection(conn));
                }
            }

            return connections;
        }

        private IReadOnlyList<IHmiScript> GetUnifiedScripts()
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        private IReadOnlyList<IHmiTextList> GetUnifiedTextLists()
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        private IReadOnlyList<IHmiTagTable> GetHmiUnifiedTagTables([Optional] string folderPath)
        {
            throw new NotSupportedException("The method is not supported in this API version.");
        }

        /// <inheritdoc />
        public void ImportHmiTags(string importRootDirectory, string targetFolderPath)
        {
            try
            {
                // Imports tag tables into the Comfort tag tree. A non-empty target path is
                // resolved or built through ImportHelper. If that returns null, the import goes
                // into the root tag folder instead, so files still land somewhere.
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiTarget = CheckHmiComfortSoftware(_hmi);
                    if (hmiTarget != null)
                    {
                        var folderStrucure = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                        TagFolder tagFolder = hmiTarget.TagFolder;
                        if (folderStrucure.Count > 0)
                        {
                            var newFolder = ImportHelper.CreateOrGetComfortHmiTagGroupStructure(hmiTarget.TagFolder, folderStrucure);
                            if (newFolder != null)
                            {
                                tagFolder = newFolder;
                            }
                        }

                        ImportHelper.CreateHmiComfortTagTableGroupAndImportFiles(tagFolder, importRootDirectory);
                    }

                    _log.Info("Successfully imported hmi tag tables");
                }
                else
                {
                    // Thrown inside the try, so the catch below turns it into
                    // OpennessAccessException carrying this message.
                    throw new NotSupportedException("The method is not supported in this API version.");
                }
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public void ImportHmiConnections(string importRootDirectory)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiTarget = CheckHmiComfortSoftware(_hmi);
                    if (hmiTarget != null)
                    {
                        // Directory.GetFiles with no pattern lists only the files directly in the
                        // folder, in no guaranteed order. Each file is imported with Override, so
                        // existing objects are overwritten. An exception stops the loop and leaves
                        // earlier imports in place.
                        string[] hmiConnectionFiles = Directory.GetFiles(importRootDirectory);
                        foreach (var hmiConnection in hmiConnectionFiles)
                        {
                            var targetName = Path.GetFileNameWithoutExtension(hmiConnection);
                            hmiTarget.Connections.Import(
                                new FileInfo(hmiConnection),
                                ImportOptions.Override);
                            _log.Info($"Successfully imported connection: {targetName}");
                        }
                    }
                }
                else
                {
                    // The non-Comfort path only logs an error; the caller sees no exception.
                    _log.Error($"Import of connections not possible on unified HMI {_hmi.Name}");
                }
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public void ImportHmiCycles(string importRootDirectory)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiTarget = CheckHmiComfortSoftware(_hmi);
                    if (hmiTarget != null)
                    {
                        // Same per-file import loop as for connections, but into the cycle
                        // collection.
                        string[] hmiConnectionFiles = Directory.GetFiles(importRootDirectory);
                        foreach (var hmiConnection in hmiConnectionFiles)
                        {
                            var targetName = Path.GetFileNameWithoutExtension(hmiConnection);
                            hmiTarget.Cycles.Import(
                            new FileInfo(hmiConnection),
                            ImportOptions.Override);
                            _log.Info($"Successfully imported cycle: {targetName} ");
                        }
                    }
                }
                else
                {
                    _log.Error($"Import of cycles not possible on unified HMI {_hmi.Name}");
                }
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public void ImportHmiGraphicLists(string importRootDirectory)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiTarget = CheckHmiComfortSoftware(_hmi);
                    if (hmiTarget != null)
                    {
                        // Same per-file import loop, into the graphic list collection.
                        string[] hmiConnectionFiles = Directory.GetFiles(importRootDirectory);
                        foreach (var hmiConnection in hmiConnectionFiles)
                        {
                            var targetName = Path.GetFileNameWithoutExtension(hmiConnection);
                            hmiTarget.GraphicLists.Import(
                            new FileInfo(hmiConnection),
                            ImportOptions.Override);
                            _log.Info($"Successfully imported graphic list: {targetName} ");
                        }
                    }
                }
                else
                {
                    _log.Error($"Import of graphic lists not possible on unified HMI {_hmi.Name}");
                }
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public void ImportHmiScripts(string importRootDirectory, string targetFolderPath)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiTarget = CheckHmiComfortSoftware(_hmi);
                    if (hmiTarget != null)
                    {
                        // Resolves the script target folder the same way the tag import does,
                        // falling back to the root VB script folder when no folder comes back.
                        var folderStrucure = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                        VBScriptFolder vbScriptFolder = hmiTarget.VBScriptFolder;
                        if (folderStrucure.Count > 0)
                        {
                            var newFolder = ImportHelper.CreateOrGetScriptStructure(hmiTarget.VBScriptFolder, folderStrucure);
                            if (newFolder != null)
                            {
                                vbScriptFolder = newFolder;
                            }
                        }

                        // ImportHelper receives the resolved folder and the directory. The success
                        // line is written only when an HmiTarget was present.
                        ImportHelper.CreateHmiComfortVbScriptsGroupAndImportFiles(vbScriptFolder, importRootDirectory);
                        _log.Info("Successfully imported vb scripts");
                    }
                }
                else
                {
                    throw new NotSupportedException("The method is not supported in this API version.");
                }
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public void ImportHmiTextLists(string importRootDirectory)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiTarget = CheckHmiComfortSoftware(_hmi);
                    if (hmiTarget != null)
                    {
                        // Same per-file import loop, into the text list collection.
                        string[] hmiConnectionFiles = Directory.GetFiles(importRootDirectory);
                        foreach (var hmiConnection in hmiConnectionFiles)
                        {
                            var targetName = Path.GetFileNameWithoutExtension(hmiConnection);
                            hmiTarget.TextLists.Import(
                            new FileInfo(hmiConnection),
                            ImportOptions.Override);
                            _log.Info($"Successfully imported text list: {targetName} ");
                        }
                    }
                }
                else
                {
                    // As with tags and scripts, the non-Comfort path throws, and the catch below
                    // wraps it.
                    throw new NotSupportedException("The method is not supported in this API version.");
                }
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public void ImportHmiScreens(string importRootDirectory, string targetFolderPath)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiTarget = CheckHmiComfortSoftware(_hmi);
                    if (hmiTarget != null)
                    {
                        // Resolves or builds the target screen folder through ImportHelper,
                        // keeping the root screen folder when no folder comes back.
                        var folderStrucure = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                        ScreenFolder tagFolder = hmiTarget.ScreenFolder;
                        if (folderStrucure.Count > 0)
                        {
                            var newFolder = ImportHelper.CreateOrGetScreenStructure(hmiTarget.ScreenFolder, folderStrucure);
                            if (newFolder != null)
                            {
                                tagFolder = newFolder;
                            }
                        }

                        ImportHelper.CreateHmiComfortScreenGroupAndImportFiles(tagFolder, importRootDirectory);
                    }
                }
                else
                {
                    _log.Error($"Import of Screens not possible on unified HMI {_hmi.Name}");
                }
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public void ImportHmiPopupScreens(string importRootDirectory, string targetFolderPath)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiTarget = CheckHmiComfortSoftware(_hmi);
                    if (hmiTarget != null)
                    {
                        // Same resolution for popup screens, falling back to the root popup
                        // folder.
                        var folderStrucure = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                        ScreenPopupFolder popupFolder = hmiTarget.ScreenPopupFolder;
                        if (folderStrucure.Count > 0)
                        {
                            var newFolder = ImportHelper.CreateOrGetPopupScreenStructure(hmiTarget.ScreenPopupFolder, folderStrucure);
                            if (newFolder != null)
                            {
                                popupFolder = newFolder;
                            }
                        }

                        ImportHelper.CreateHmiComfortPopupScreenGroupAndImportFiles(popupFolder, importRootDirectory);
                    }
                }
                else
                {
                    _log.Error($"Import of Popup Screens not possible on unified HMI {_hmi.Name}");
                }
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public void ImportHmiTemplateScreens(string importRootDirectory, string targetFolderPath)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiTarget = CheckHmiComfortSoftware(_hmi);
                    if (hmiTarget != null)
                    {
                        // Same resolution for template screens, falling back to the root template
                        // folder.
                        var folderStrucure = BasicHelper.GetFolderStructure(targetFolderPath).ToList();
                        ScreenTemplateFolder popupFolder = hmiTarget.ScreenTemplateFolder;
                        if (folderStrucure.Count > 0)
                        {
                            var newFolder = ImportHelper.CreateOrGetTemplateScreenStructure(hmiTarget.ScreenTemplateFolder, folderStrucure);
                            if (newFolder != null)
                            {
                                popupFolder = newFolder;
                            }
                        }

                        ImportHelper.CreateHmiComfortTemplateScreenGroupAndImportFiles(popupFolder, importRootDirectory);
                    }
                }
                else
                {
                    _log.Error($"Import of Template Screens not possible on unified HMI {_hmi.Name}");
                }
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public void ImportHmiSlideInScreens(string importRootDirectory)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiTarget = CheckHmiComfortSoftware(_hmi);
                    if (hmiTarget != null)
                    {
                        // Every file goes into the single slide-in collection with Override. There
                        // is no target path and no per-file log, only one line after all files
                        // have been imported.
                        string[] hmiConnectionFiles = Directory.GetFiles(importRootDirectory);
                        foreach (var hmiConnection in hmiConnectionFiles)
                        {
                            hmiTarget.ScreenSlideinFolder.ScreenSlideins.Import(
                                new FileInfo(hmiConnection),
                                ImportOptions.Override);
                        }
                        _log.Info("Successfully slide in screens");
                    }
                }
                else
                {
                    _log.Error($"Import of Slide in Screens not possible on unified HMI {_hmi.Name}");
                }
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public void ImportGlobalElements(string file)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiTarget = CheckHmiComfortSoftware(_hmi);
                    if (hmiTarget != null)
                    {
                        // Imports one file as the global screen elements, with Override replacing
                        // what is there.
                        hmiTarget.ImportScreenGlobalElements(
                            new FileInfo(file),
                            ImportOptions.Override);
                    }

                    _log.Info("Successfully imported Screen global elements");
                }
                else
                {
                    _log.Error($"Import of Screen global elements not possible on unified HMI {_hmi.Name}");
                }
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }

        /// <inheritdoc />
        public void ImportScreenOverview(string file)
        {
            try
            {
                if (_hmiType == HmiType.Comfort)
                {
                    var hmiTarget = CheckHmiComfortSoftware(_hmi);
                    if (hmiTarget != null)
                    {
                        // Imports one file as the screen overview, with the same Override
                        // behaviour as the global elements import.
                        hmiTarget.ImportScreenOverview(
                            new FileInfo(file),
                            ImportOptions.Override);
                    }

                    _log.Info("Successfully imported Screen Overview");
                }
                else
                {
                    _log.Error($"Import of ScreenOverview not possible on unified HMI {_hmi.Name}");
                }
            }
            catch (Exception ex)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(string.Empty, openEx);
                throw openEx;
            }
        }
    }
}
