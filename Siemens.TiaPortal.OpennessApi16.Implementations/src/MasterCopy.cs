/*
 * Wraps a library master copy behind IMasterCopy, exposing its metadata and creating project
 * objects from it. The getters read the name, author, creation date and the first content
 * description's name and type. Each getter logs the value and turns EngineeringException and
 * NonRecoverableException into OpennessAccessException. Instantiate resolves the owning project,
 * the target device's software container and a folder list. It then routes on the content type
 * string: devices go into the project or a device group, and other content goes into the PLC or
 * HMI collection that matches both the software kind and the type. Unsupported combinations log a
 * warning and return without creating anything.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.SW.Units;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// Holds no state besides the wrapped master copy and its logger, so every getter reads live
    /// values from the library object.
    /// </summary>
    public class MasterCopy : BaseScripting, IMasterCopy
    {
        private ILog _log = LogManager.GetLogger(typeof(MasterCopy));

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.MasterCopies.MasterCopy _masterCopy;

        /// <summary>
        /// The base constructor receives masterCopy before the null check below runs.
        /// </summary>
        internal MasterCopy(Siemens.Engineering.Library.MasterCopies.MasterCopy masterCopy) : base(masterCopy, LogManager.GetLogger(typeof(MasterCopy)))
        {
            _masterCopy = masterCopy ?? throw new ArgumentNullException(nameof(masterCopy));
        }

        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so its proxy is not dropped
        /// while idle.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Deletes the library master copy itself; nothing is marked disposed and nothing is logged
        /// here.
        /// </summary>
        protected override void InnerDelete()
        {
            _masterCopy.Delete();
        }

        /// <summary>
        /// Logs at Info before the read and at Debug after it; the other getters follow the same
        /// pattern.
        /// </summary>
        public string GetName()
        {
            _log.Info("Retrieving name for master copy...");
            string name;
            try
            {
                name = _masterCopy.Name;
                _log.Debug("Retrieved master copy name: '" + name + "'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug("Finished retrieving name for master copy '" + _masterCopy.Name + "': '" + name + "'");
            return name;
        }

        public string GetAuthor()
        {
            _log.Info("Retrieving author for master copy '" + _masterCopy.Name + "'...");
            string author;
            try
            {
                author = _masterCopy.Author;
                _log.Debug("Retrieved author for master copy '" + _masterCopy.Name + "': '" + author + "'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug("Finished retrieving author for master copy '" + _masterCopy.Name + "': '" + author + "'");
            return author;
        }

        /// <summary>
        /// Returns the DateTime exactly as the master copy reports it, with no conversion.
        /// </summary>
        public DateTime GetCreationDate()
        {
            _log.Info("Retrieving creation date for master copy '" + _masterCopy.Name + "'...");
            DateTime creationDate;
            try
            {
                creationDate = _masterCopy.CreationDate;
                _log.Debug($"Retrieved creation date for master copy '{_masterCopy.Name}': {creationDate}");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug($"Finished retrieving creation date for master copy '{_masterCopy.Name}': {creationDate}");
            return creationDate;
        }

        public string GetContentName()
        {
            _log.Info("Retrieving content name for master copy '" + _masterCopy.Name + "'...");
            string contentName;
            try
            {
                // Only the first content description is used. An empty ContentDescriptions makes
                // First throw InvalidOperationException, which the filter below does not match, so
                // it reaches the caller unwrapped.
                contentName = _masterCopy.ContentDescriptions.First().ContentName;
                _log.Debug("Retrieved content name for master copy '" + _masterCopy.Name + "': '" + contentName + "'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug("Finished retrieving content name for master copy '" + _masterCopy.Name + "': '" + contentName + "'");
            return contentName;
        }

        public string GetContentType()
        {
            _log.Info("Retrieving content type for master copy '" + _masterCopy.Name + "'...");
            string contentType;
            try
            {
                // ContentType is turned into text with ToString, and Instantiate routes on that
                // text. For example, a value whose string is
                // Siemens.Engineering.SW.Tags.PlcTagTable selects the PLC tag table case.
                contentType = _masterCopy.ContentDescriptions.First().ContentType.ToString();
                _log.Debug("Retrieved content type for master copy '" + _masterCopy.Name + "': '" + contentType + "'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            _log.Debug("Finished retrieving content type for master copy '" + _masterCopy.Name + "': '" + contentType + "'");
            return contentType;
        }

        /// <summary>
        /// deviceName picks the target software, and softwareUnitName is only tested for emptiness.
        /// A non-empty unit name makes most PLC cases return without creating anything. folderPath
        /// becomes the group path. Nothing is returned, so callers learn about skipped
        /// instantiations only from the log.
        /// </summary>
        public void Instantiate(string deviceName, string softwareUnitName, string folderPath)
        {
            try
            {
                // The project, software container and folder list are all resolved before the
                // content type is known. An exception from any of these lookups therefore aborts
                // even a device instantiation, which never uses the container.
                var project = BasicHelper.GetParentProject(_masterCopy);

                // May yield null. That is checked only after the device branch, because devices
                // are created at project level and need no container.
                var softwareContainer = BasicHelper.GetSoftwareContainerByDeviceName(deviceName, project);

                var folderStructure = BasicHelper.GetFolderStructure(folderPath);

                // Reuses the public getters, which do their own logging and exception translation.
                var masterCopyName = GetName();
                var masterCopyContentType = GetContentType();

                // Set by each case that creates something. It stays false when the switch matches
                // no case, which triggers the final warning.
                var masterCopyInstantiated = false;

                // Optional parts are appended only when non-empty. For example, deviceName PLC_1
                // with an empty unit and folder logs the name and type followed by on device
                // 'PLC_1'...
                _log.Info("Instantiating master copy '" + masterCopyName + "' (type: " + masterCopyContentType + ")"
                    + (string.IsNullOrEmpty(deviceName) ? "" : " on device '" + deviceName + "'")
                    + (string.IsNullOrEmpty(softwareUnitName) ? "" : ", unit '" + softwareUnitName + "'")
                    + (string.IsNullOrEmpty(folderPath) ? "" : ", folder '" + folderPath + "'") + "...");

                // An ordinal prefix test on the type text, so any type name starting with this
                // text takes the device branch. It runs before the container check because device
                // creation needs no software container.
                if (masterCopyContentType.StartsWith("Siemens.Engineering.HW.Device", StringComparison.Ordinal))
                {
                    // With folders, the device is created in the device group the helper returns
                    // for the folder list; otherwise it is created directly in project.Devices.
                    if (folderStructure.Count > 0)
                    {
                        var deviceGroup = ImportHelper.CreateOrGetDeviceGroupStructure(project.DeviceGroups, folderStructure.ToList());
                        deviceGroup.Devices.CreateFrom(_masterCopy);
                        _log.Info("Device '" + masterCopyName + "' instantiated in group '" + deviceGroup.Name + "'");
                    }
                    else
                    {
                        project.Devices.CreateFrom(_masterCopy);
                        _log.Info("Device '" + masterCopyName + "' instantiated successfully");
                    }

                    // The device branch returns here, so the switch and the not-instantiated
                    // warning below never run for devices.
                    _log.Debug("Instantiation finished for '" + masterCopyName + "'");
                    return;
                }

                // Every remaining content kind needs device software, so a missing container ends
                // the call with only a warning.
                if (softwareContainer == null)
                {
                    _log.Warn("Instantiation skipped for '" + masterCopyName + "': software container for device '" + deviceName + "' not found (type: " + masterCopyContentType + ")");
                    return;
                }

                // Cases are tried top to bottom, and the first whose type pattern and guard both
                // hold wins. Several PLC cases share the PlcSoftware pattern and differ only in
                // their content type guard. Software of any other type, or a PLC or HMI target
                // with an unlisted content type, matches no case and falls through.
                switch (softwareContainer.Software)
                {
                    // HMI Unified software is rejected whatever the content type, so none of the
                    // later cases is tried for it.
                    case HmiSoftware _:
                    {
                        _log.Warn("Instantiation skipped for '" + masterCopyName + "': master copies cannot be instantiated on HMI Unified software (device: '" + deviceName + "', type: " + masterCopyContentType + ")");
                        return;
                    }
                    // The prefix match sends every type string that starts with the blocks
                    // namespace text to this case.
                    case Siemens.Engineering.SW.PlcSoftware plcSoftware when masterCopyContentType.StartsWith("Siemens.Engineering.SW.Blocks", StringComparison.Ordinal):
                    {
                        // A non-empty unit name ends the call here; the block is not placed at top
                        // level as a fallback.
                        if (!string.IsNullOrEmpty(softwareUnitName))
                        {
                            _log.Warn("Instantiation skipped for '" + masterCopyName + "': software unit handling for PLC blocks is not supported in this API version (device: '" + deviceName + "', type: " + masterCopyContentType + ")");
                            return;
                        }

                        if (folderStructure.Count > 0)
                        {
                            // The helper receives a copy of the folder list, and the block is
                            // created in the group it returns.
                            var blockGroup = ImportHelper.CreateOrGetBlockGroupStructure(plcSoftware.BlockGroup, folderStructure.ToList());
                            blockGroup.Blocks.CreateFrom(_masterCopy);
                            _log.Info("PLC block '" + masterCopyName + "' instantiated in group '" + blockGroup.Name + "' on device '" + deviceName + "'");
                        }
                        else
                        {
                            plcSoftware.BlockGroup.Blocks.CreateFrom(_masterCopy);
                            _log.Info("PLC block '" + masterCopyName + "' instantiated on device '" + deviceName + "'");
                        }

                        masterCopyInstantiated = true;
                        break;
                    }
                    // Same shape as the blocks case, but it matches the types namespace prefix and
                    // targets TypeGroup.
                    case Siemens.Engineering.SW.PlcSoftware plcSoftware when masterCopyContentType.StartsWith("Siemens.Engineering.SW.Types", StringComparison.Ordinal):
                    {
                        if (!string.IsNullOrEmpty(softwareUnitName))
                        {
                            _log.Warn("Instantiation skipped for '" + masterCopyName + "': software unit handling for PLC types is not supported in this API version (device: '" + deviceName + "', type: " + masterCopyContentType + ")");
                            return;
                        }

                        if (folderStructure.Count > 0)
                        {
                            var typeGroup = ImportHelper.CreateOrGetTypeStructure(plcSoftware.TypeGroup, folderStructure.ToList());
                            typeGroup.Types.CreateFrom(_masterCopy);
                            _log.Info("PLC type '" + masterCopyName + "' instantiated in group '" + typeGroup.Name + "' on device '" + deviceName + "'");
                        }
                        else
                        {
                            plcSoftware.TypeGroup.Types.CreateFrom(_masterCopy);
                            _log.Info("PLC type '" + masterCopyName + "' instantiated on device '" + deviceName + "'");
                        }

                        masterCopyInstantiated = true;
                        break;
                    }
                    // Technological objects accept neither a unit name nor a folder path; they are
                    // created only at the top of TechnologicalObjectGroup.
                    case Siemens.Engineering.SW.PlcSoftware plcSoftware when masterCopyContentType.StartsWith("Siemens.Engineering.SW.TechnologicalObjects", StringComparison.Ordinal):
                    {
                        if (!string.IsNullOrEmpty(softwareUnitName))
                        {
                            _log.Warn("Instantiation skipped for '" + masterCopyName + "': software unit handling for technological objects is not supported (device: '" + deviceName + "', type: " + masterCopyContentType + ")");
                            return;
                        }

                        if (folderStructure.Count > 0)
                        {
                            _log.Warn("Instantiation skipped for '" + masterCopyName + "': folder handling for technological objects is not supported in this API version (device: '" + deviceName + "', type: " + masterCopyContentType + ")");
                            return;
                        }

                        plcSoftware.TechnologicalObjectGroup.TechnologicalObjects.CreateFrom(_masterCopy);
                        _log.Info("Technology object '" + masterCopyName + "' instantiated on device '" + deviceName + "'");
                        masterCopyInstantiated = true;
                        break;
                    }
                    // From here on the PLC guards compare the whole type text exactly, so a longer
                    // name that merely shares the prefix does not match.
                    case Siemens.Engineering.SW.PlcSoftware plcSoftware when string.Equals(masterCopyContentType, typeof(Siemens.Engineering.SW.Tags.PlcTagTable).FullName, StringComparison.Ordinal):
                    {
                        if (!string.IsNullOrEmpty(softwareUnitName))
                        {
                            _log.Warn("Instantiation skipped for '" + masterCopyName + "': software unit handling for tag tables is not supported in this API version (device: '" + deviceName + "', type: " + masterCopyContentType + ")");
                            return;
                        }

                        if (folderStructure.Count > 0)
                        {
                            // The folder list maps onto tag table groups, and the new table is
                            // created in the group the helper returns.
                            var tagGroup = ImportHelper.CreateOrGetTagGroupStructure(plcSoftware.TagTableGroup, folderStructure.ToList());
                            tagGroup.TagTables.CreateFrom(_masterCopy);
                            _log.Info("PLC tag table '" + masterCopyName + "' instantiated in group '" + tagGroup.Name + "' on device '" + deviceName + "'");
                        }
                        else
                        {
                            plcSoftware.TagTableGroup.TagTables.CreateFrom(_masterCopy);
                            _log.Info("PLC tag table '" + masterCopyName + "' instantiated on device '" + deviceName + "'");
                        }

                        masterCopyInstantiated = true;
                        break;
                    }
                    case Siemens.Engineering.SW.PlcSoftware plcSoftware when string.Equals(masterCopyContentType, typeof(Siemens.Engineering.SW.Tags.PlcTag).FullName, StringComparison.Ordinal):
                    {
                        // A tag needs a folder list because the helper uses it to locate the tag
                        // table that will hold the tag. This check runs before the unit check, so
                        // an empty folder path is reported even when a unit name is also given.
                        if (folderStructure.Count == 0)
                        {
                            _log.Warn("Instantiation skipped for '" + masterCopyName + "': at least one folder level (tag table name) is required to instantiate a PlcTag (device: '" + deviceName + "', type: " + masterCopyContentType + ")");
                            return;
                        }

                        if (!string.IsNullOrEmpty(softwareUnitName))
                        {
                            _log.Warn("Instantiation skipped for '" + masterCopyName + "': software unit handling for tags is not supported in this API version (device: '" + deviceName + "', type: " + masterCopyContentType + ")");
                            return;
                        }

                        // The tag is created in the table the helper returns for the folder list.
                        var tagTable = ImportHelper.CreateOrGetTagTable(plcSoftware.TagTableGroup, folderStructure.ToList());
                        tagTable.Tags.CreateFrom(_masterCopy);
                        _log.Info("PLC tag '" + masterCopyName + "' instantiated in tag table '" + tagTable.Name + "' on device '" + deviceName + "'");
                        masterCopyInstantiated = true;
                        break;
                    }
                    // Software units ignore both softwareUnitName and folderPath; the unit is
                    // created at the top of the provider's unit group.
                    case Siemens.Engineering.SW.PlcSoftware plcSoftware when string.Equals(masterCopyContentType, typeof(Siemens.Engineering.SW.Units.PlcUnit).FullName, StringComparison.Ordinal):
                    {
                        // A null provider means the PLC software offers no unit service. The call
                        // then returns with a warning and never reaches the final debug log.
                        var plcUnitProvider = plcSoftware.GetService<PlcUnitProvider>();
                        if (plcUnitProvider != null)
                        {
                            plcUnitProvider.UnitGroup.Units.CreateFrom(_masterCopy);
                            _log.Info("Software unit '" + masterCopyName + "' instantiated on device '" + deviceName + "'");
                            masterCopyInstantiated = true;
                        }
                        else
                        {
                            _log.Warn("Instantiation skipped for '" + masterCopyName + "': PlcUnitProvider service not found on device '" + deviceName + "' (type: " + masterCopyContentType + ")");
                            return;
                        }

                        break;
                    }
                    // HMI targets route by exact type name to screens, screen templates, popups,
                    // VBScripts, tag tables and tags. Each is created either in the root
                    // collection of its folder or in the sub-folder the helper returns for the
                    // folder list.
                    case Siemens.Engineering.Hmi.HmiTarget hmiTarget when string.Equals(masterCopyContentType, typeof(Siemens.Engineering.Hmi.Screen.Screen).FullName, StringComparison.Ordinal):
                    {
                        if (folderStructure.Count > 0)
                        {
                            var screenGroup = ImportHelper.CreateOrGetScreenStructure(hmiTarget.ScreenFolder, folderStructure.ToList());
                            screenGroup.Screens.CreateFrom(_masterCopy);
                            _log.Info("Screen '" + masterCopyName + "' instantiated in group '" + screenGroup.Name + "' on device '" + deviceName + "'");
                        }
                        else
                        {
                            hmiTarget.ScreenFolder.Screens.CreateFrom(_masterCopy);
                            _log.Info("Screen '" + masterCopyName + "' instantiated on device '" + deviceName + "'");
                        }

                        masterCopyInstantiated = true;
                        break;
                    }
                    // Screen templates use their own template folder and helper, in the same
                    // pattern as screens.
                    case Siemens.Engineering.Hmi.HmiTarget hmiTarget when string.Equals(masterCopyContentType, typeof(Siemens.Engineering.Hmi.Screen.ScreenTemplate).FullName, StringComparison.Ordinal):
                    {
                        if (folderStructure.Count > 0)
                        {
                            var screenTemplateGroup = ImportHelper.CreateOrGetTemplateScreenStructure(hmiTarget.ScreenTemplateFolder, folderStructure.ToList());
                            screenTemplateGroup.ScreenTemplates.CreateFrom(_masterCopy);
                            _log.Info("Screen template '" + masterCopyName + "' instantiated in group '" + screenTemplateGroup.Name + "' on device '" + deviceName + "'");
                        }
                        else
                        {
                            hmiTarget.ScreenTemplateFolder.ScreenTemplates.CreateFrom(_masterCopy);
                            _log.Info("Screen template '" + masterCopyName + "' instantiated on device '" + deviceName + "'");
                        }

                        masterCopyInstantiated = true;
                        break;
                    }
                    // Popups use the popup folder in the same root-or-subfolder pattern.
                    case Siemens.Engineering.Hmi.HmiTarget hmiTarget when string.Equals(masterCopyContentType, typeof(Siemens.Engineering.Hmi.Screen.ScreenPopup).FullName, StringComparison.Ordinal):
                    {
                        if (folderStructure.Count > 0)
                        {
                            var screenPopupGroup = ImportHelper.CreateOrGetPopupScreenStructure(hmiTarget.ScreenPopupFolder, folderStructure.ToList());
                            screenPopupGroup.ScreenPopups.CreateFrom(_masterCopy);
                            _log.Info("Screen popup '" + masterCopyName + "' instantiated in group '" + screenPopupGroup.Name + "' on device '" + deviceName + "'");
                        }
                        else
                        {
                            hmiTarget.ScreenPopupFolder.ScreenPopups.CreateFrom(_masterCopy);
                            _log.Info("Screen popup '" + masterCopyName + "' instantiated on device '" + deviceName + "'");
                        }

                        masterCopyInstantiated = true;
                        break;
                    }
                    // VBScripts are placed under the VBScript folder, using the folder list when
                    // it is non-empty.
                    case Siemens.Engineering.Hmi.HmiTarget hmiTarget when string.Equals(masterCopyContentType, typeof(Siemens.Engineering.Hmi.RuntimeScripting.VBScript).FullName, StringComparison.Ordinal):
                    {
                        if (folderStructure.Count > 0)
                        {
                            var vbScriptGroup = ImportHelper.CreateOrGetScriptStructure(hmiTarget.VBScriptFolder, folderStructure.ToList());
                            vbScriptGroup.VBScripts.CreateFrom(_masterCopy);
                            _log.Info("VBScript '" + masterCopyName + "' instantiated in group '" + vbScriptGroup.Name + "' on device '" + deviceName + "'");
                        }
                        else
                        {
                            hmiTarget.VBScriptFolder.VBScripts.CreateFrom(_masterCopy);
                            _log.Info("VBScript '" + masterCopyName + "' instantiated on device '" + deviceName + "'");
                        }

                        masterCopyInstantiated = true;
                        break;
                    }
                    // HMI tag tables go under the tag folder, with the folder list resolved
                    // through the HMI tag group helper.
                    case Siemens.Engineering.Hmi.HmiTarget hmiTarget when string.Equals(masterCopyContentType, typeof(Siemens.Engineering.Hmi.Tag.TagTable).FullName, StringComparison.Ordinal):
                    {
                        if (folderStructure.Count > 0)
                        {
                            var tagGroup = ImportHelper.CreateOrGetComfortHmiTagGroupStructure(hmiTarget.TagFolder, folderStructure.ToList());
                            tagGroup.TagTables.CreateFrom(_masterCopy);
                            _log.Info("HMI tag table '" + masterCopyName + "' instantiated in group '" + tagGroup.Name + "' on device '" + deviceName + "'");
                        }
                        else
                        {
                            hmiTarget.TagFolder.TagTables.CreateFrom(_masterCopy);
                            _log.Info("HMI tag table '" + masterCopyName + "' instantiated on device '" + deviceName + "'");
                        }

                        masterCopyInstantiated = true;
                        break;
                    }
                    case Siemens.Engineering.Hmi.HmiTarget hmiTarget when string.Equals(masterCopyContentType, typeof(Siemens.Engineering.Hmi.Tag.Tag).FullName, StringComparison.Ordinal):
                    {
                        // As with PLC tags, an HMI tag needs at least one folder level that leads
                        // to its table.
                        if (folderStructure.Count == 0)
                        {
                            _log.Warn("Instantiation skipped for '" + masterCopyName + "': at least one folder level (tag table name) is required to instantiate an HMI tag (device: '" + deviceName + "', type: " + masterCopyContentType + ")");
                            return;
                        }

                        var tagTable = ImportHelper.CreateOrGetHmiTagTable(hmiTarget.TagFolder, folderStructure.ToList());
                        // Here a missing table yields a warning and an early return rather than an
                        // exception.
                        if (tagTable == null)
                        {
                            _log.Warn("Instantiation skipped for '" + masterCopyName + "': tag table for HMI tag not found (device: '" + deviceName + "', type: " + masterCopyContentType + ")");
                            return;
                        }

                        tagTable.Tags.CreateFrom(_masterCopy);
                        _log.Info("HMI tag '" + masterCopyName + "' instantiated in tag table '" + tagTable.Name + "' on device '" + deviceName + "'");
                        masterCopyInstantiated = true;
                        break;
                    }
                }

                // Reached only when the switch matched no case; cases that returned early have
                // already logged their own reason.
                if (!masterCopyInstantiated)
                {
                    _log.Warn("Instantiation skipped for '" + masterCopyName + "': no supported target found for content type '" + masterCopyContentType + "' on device '" + deviceName + "'");
                }

                // Only paths that break out of the switch or fall through it reach this line;
                // every early return skips it.
                _log.Debug("Instantiation finished for '" + masterCopyName + "'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only engineering exceptions are wrapped and logged; any other exception passes
                // through unchanged. The wrapped exception carries just the trimmed message.
                var wrappedEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("Instantiation failed", wrappedEx);
                throw wrappedEx;
            }
        }
    }
}
