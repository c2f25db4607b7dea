/*
 * Wraps one library master copy and exposes its metadata and its instantiation into a project
 * through IMasterCopy. The metadata getters read the wrapped object on every call and turn
 * engineering exceptions into OpennessAccessException. Instantiate finds the parent project, the
 * target device's software container and the folder levels. It then calls GetName and
 * GetContentType and chooses a target collection from the content type string and the kind of
 * software on the device. Each supported case ends in a CreateFrom call on that collection, and
 * unsupported or unresolvable cases log a warning and return without creating anything.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.Tag;
using Siemens.Engineering.HW;
using Siemens.Engineering.Library.MasterCopies;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using log4net;
using ProjectBase = Siemens.Engineering.ProjectBase;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Holds no cached data: every accessor reads the wrapped engineering object again, so results
    /// reflect its state at the moment of the call.
    /// </summary>
    public class MasterCopy : BaseScripting, IMasterCopy
    {
        #region fields

        /// <summary>
        /// Hidden from debugger variable windows; all reads and the delete go through this
        /// reference, which the constructor guarantees is non-null.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.MasterCopies.MasterCopy _masterCopy;

        /// <summary>
        /// Logger named after this type; the getters log at Info before reading and at Debug after,
        /// and Instantiate logs each outcome.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(MasterCopy));

        #endregion fields

        #region constructor

        /// <summary>
        /// Internal, so only code in this assembly can wrap a master copy; the same object is
        /// handed to the base class together with a logger.
        /// </summary>
        internal MasterCopy(Siemens.Engineering.Library.MasterCopies.MasterCopy masterCopy)
            : base(masterCopy, LogManager.GetLogger(typeof(MasterCopy)))
        {
            // A null master copy is rejected here with ArgumentNullException, so no member of this
            // class has to check _masterCopy for null.
            _masterCopy = masterCopy ?? throw new ArgumentNullException(nameof(masterCopy));
        }

        #endregion constructor

        #region Base Overrides

        /// <summary>
        /// In .NET remoting, returning null from InitializeLifetimeService gives the object an
        /// infinite lease, so the proxy stays valid for as long as clients hold it.
        /// </summary>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // Bug in Portal. Never lease
            return null;
        }

        /// <summary>
        /// Override of the base deletion hook; it removes the wrapped master copy through the
        /// engineering API.
        /// </summary>
        protected override void InnerDelete()
        {
            // After this call the wrapped object no longer exists, so later calls on this instance
            // can fail inside the engineering API.
            _masterCopy.Delete();
        }

        #endregion Base Overrides

        #region IMasterCopy

        /// <summary>
        /// Returns the master copy's Name property; Instantiate calls this method too, so a failure
        /// here surfaces as the same OpennessAccessException.
        /// </summary>
        public string GetName()
        {
            _log.Info($"Retrieving name for master copy...");

            string result;
            // Only EngineeringException and NonRecoverableException are translated; any other
            // exception type passes through unchanged.
            try
            {
                result = _masterCopy.Name;

                _log.Debug($"Retrieved master copy name: '{result}'");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // The new exception carries only the message, trimmed; the null-conditional passes
                // a null message through instead of throwing on Trim.
                throw new OpennessAccessException(e.Message?.Trim());
            }

            _log.Debug($"Finished retrieving name for master copy '{_masterCopy.Name}': '{result}'");
            return result;
        }

        /// <summary>
        /// Reads the Author property with the same logging and exception translation as GetName.
        /// </summary>
        public string GetAuthor()
        {
            _log.Info($"Retrieving author for master copy '{_masterCopy.Name}'...");

            string result;
            try
            {
                result = _masterCopy.Author;

                _log.Debug($"Retrieved author for master copy '{_masterCopy.Name}': '{result}'");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }

            _log.Debug($"Finished retrieving author for master copy '{_masterCopy.Name}': '{result}'");
            return result;
        }

        /// <summary>
        /// Reads CreationDate, a DateTime value, with the same logging and exception translation as
        /// GetName.
        /// </summary>
        public DateTime GetCreationDate()
        {
            _log.Info($"Retrieving creation date for master copy '{_masterCopy.Name}'...");

            DateTime result;
            try
            {
                result = _masterCopy.CreationDate;

                _log.Debug($"Retrieved creation date for master copy '{_masterCopy.Name}': {result}");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }

            _log.Debug($"Finished retrieving creation date for master copy '{_masterCopy.Name}': {result}");
            return result;
        }

        /// <summary>
        /// Takes the content name from the first content description of the master copy.
        /// </summary>
        public string GetContentName()
        {
            _log.Info($"Retrieving content name for master copy '{_masterCopy.Name}'...");

            string result;
            try
            {
                // NOTE: If more than one content description is included we always take the first one
                result = _masterCopy.ContentDescriptions.First().ContentName;

                _log.Debug($"Retrieved content name for master copy '{_masterCopy.Name}': '{result}'");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }

            _log.Debug($"Finished retrieving content name for master copy '{_masterCopy.Name}': '{result}'");
            return result;
        }

        /// <summary>
        /// Produces the string that Instantiate matches against namespace prefixes and against
        /// typeof(...).FullName values, so the content type's string form must be the full type
        /// name for those matches to succeed.
        /// </summary>
        public string GetContentType()
        {
            _log.Info($"Retrieving content type for master copy '{_masterCopy.Name}'...");

            string result;
            try
            {
                // NOTE: If more than one content description is included we always take the first one
                result = _masterCopy.ContentDescriptions.First().ContentType.ToString();

                _log.Debug($"Retrieved content type for master copy '{_masterCopy.Name}': '{result}'");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }

            _log.Debug($"Finished retrieving content type for master copy '{_masterCopy.Name}': '{result}'");
            return result;
        }

        /// <summary>
        /// Instantiate a copy of the master copy. deviceName selects the target software; an empty
        /// softwareUnitName means the software's root groups; an empty folderPath means the root of
        /// the chosen collection. When no target matches, nothing is created and a warning is
        /// logged; no exception is raised for that case.
        /// </summary>
        public void Instantiate(string deviceName, string softwareUnitName, string folderPath)
        {
            try
            {
                // Every target below is reached from the master copy's own project, so a master
                // copy can only be instantiated into the project it belongs to.
                Siemens.Engineering.Project parentProject = BasicHelper.GetParentProject(_masterCopy);

                // May be null when no device matches; the null check waits until after the device
                // branch, because devices are created at project level and need no container.
                SoftwareContainer softwareContainer = BasicHelper.GetSoftwareContainerByDeviceName(deviceName, parentProject);
                // Count 0 means no folder was given and the object goes into the root of its
                // collection; otherwise the levels are passed as a list to the ImportHelper
                // methods, which create any missing groups.
                ReadOnlyCollection<string> folderNamePathCollection = BasicHelper.GetFolderStructure(folderPath);

                // Both values are read inside the try block; the content type string decides which
                // of the branches below runs.
                string masterCopyName = GetName();
                string contentType = GetContentType();

                // The type checks below are separate if statements rather than an else-if chain,
                // so this flag records whether any of them created something.
                bool discoveryHitFound = false;

                _log.Info($"Instantiating master copy '{masterCopyName}' (type: {contentType})" + (string.IsNullOrEmpty(deviceName) ? "" : $" on device '{deviceName}'") + (string.IsNullOrEmpty(softwareUnitName) ? "" : $", unit '{softwareUnitName}'") + (string.IsNullOrEmpty(folderPath) ? "" : $", folder '{folderPath}'") + "...");

                // Prefix match on the namespace, so any content type string starting with
                // "Siemens.Engineering.HW.Device" takes this branch.
                if (contentType.StartsWith("Siemens.Engineering.HW.Device", StringComparison.Ordinal))
                {
                    // NOTE: Device
                    if (folderNamePathCollection.Count > 0)
                    {
                        // The folder levels become nested device groups under the project, with
                        // missing ones created; the device is placed in the innermost group.
                        DeviceUserGroup deviceGroup = ImportHelper.CreateOrGetDeviceGroupStructure(parentProject.DeviceGroups, folderNamePathCollection.ToList());

                        deviceGroup.Devices.CreateFrom(_masterCopy);
                        _log.Info($"Device '{masterCopyName}' instantiated in group '{deviceGroup.Name}'");
                    }
                    else
                    {
                        // With no folder levels the device is added directly to the project's
                        // device list.
                        parentProject.Devices.CreateFrom(_masterCopy);
                        _log.Info($"Device '{masterCopyName}' instantiated successfully");
                    }
                    _log.Debug($"Instantiation finished for '{masterCopyName}'");
                    // Returns early so the software container checks below never run for devices.
                    return;
                }

                // Every non-device target lives in a device's software, so without a container
                // there is nowhere to instantiate.
                if (softwareContainer == null)
                {
                    _log.Warn($"Instantiation skipped for '{masterCopyName}': software container for device '{deviceName}' not found (type: {contentType})");
                    return;
                }

                // Returns before any PLC or HMI branch; HmiSoftware is the type from the HMI
                // Unified namespace, and the warning states that master copies are not
                // instantiated there.
                if (softwareContainer.Software is HmiSoftware)
                {
                    _log.Warn($"Instantiation skipped for '{masterCopyName}': master copies cannot be instantiated on HMI Unified software (device: '{deviceName}', type: {contentType})");
                    return;
                }

                // Prefix match covers every type in the blocks namespace, e.g. a content type
                // "Siemens.Engineering.SW.Blocks.FB" has this prefix and takes this branch.
                if (softwareContainer.Software is PlcSoftware && contentType.StartsWith("Siemens.Engineering.SW.Blocks", StringComparison.Ordinal))
                {
                    // NOTE: PLC Block (includes also CSP, PCS7 Blocks)
                    if (!string.IsNullOrEmpty(softwareUnitName))
                    {
                        // Returns null when the unit is not found; that case is logged and the
                        // method returns before the final warning.
                        PlcUnitBase softwareUnit = BasicHelper.GetSoftwareUnitByName(softwareUnitName, softwareContainer.Software as PlcSoftware);

                        if (softwareUnit != null)
                        {
                            if (folderNamePathCollection.Count > 0)
                            {
                                // The folder levels are resolved beneath the unit's own block
                                // group, not the software's root block group.
                                PlcBlockUserGroup blockGroup = ImportHelper.CreateOrGetBlockGroupStructure(softwareUnit.BlockGroup, folderNamePathCollection.ToList());

                                blockGroup.Blocks.CreateFrom(_masterCopy);
                                _log.Info($"PLC block '{masterCopyName}' instantiated in unit '{softwareUnitName}', group '{blockGroup.Name}' on device '{deviceName}'");
                            }
                            else
                            {
                                softwareUnit.BlockGroup.Blocks.CreateFrom(_masterCopy);
                                _log.Info($"PLC block '{masterCopyName}' instantiated in unit '{softwareUnitName}' on device '{deviceName}'");
                            }
                            // Marks success so the "no supported target" warning at the end is not
                            // logged.
                            discoveryHitFound = true;
                        }
                        else
                        {
                            _log.Warn($"Instantiation skipped for '{masterCopyName}': unit '{softwareUnitName}' not found on device '{deviceName}' (type: {contentType})");
                            return;
                        }
                    }
                    else
                    {
                        if (folderNamePathCollection.Count > 0)
                        {
                            // Without a unit name the folder levels are resolved beneath the PLC
                            // software's root block group.
                            PlcBlockUserGroup blockGroup = ImportHelper.CreateOrGetBlockGroupStructure((softwareContainer.Software as PlcSoftware).BlockGroup, folderNamePathCollection.ToList());

                            blockGroup.Blocks.CreateFrom(_masterCopy);
                            _log.Info($"PLC block '{masterCopyName}' instantiated in group '{blockGroup.Name}' on device '{deviceName}'");
                        }
                        else
                        {
                            (softwareContainer.Software as PlcSoftware).BlockGroup.Blocks.CreateFrom(_masterCopy);
                            _log.Info($"PLC block '{masterCopyName}' instantiated on device '{deviceName}'");
                        }
                        discoveryHitFound = true;
                    }
                }

                // Prefix match on the PLC types namespace; the same unit and folder rules as for
                // blocks apply, but with type groups.
                if (softwareContainer.Software is PlcSoftware && contentType.StartsWith("Siemens.Engineering.SW.Types", StringComparison.Ordinal))
                {
                    // NOTE: PLC type
                    if (!string.IsNullOrEmpty(softwareUnitName))
                    {
                        PlcUnitBase softwareUnit = BasicHelper.GetSoftwareUnitByName(softwareUnitName, softwareContainer.Software as PlcSoftware);

                        if (softwareUnit != null)
                        {
                            if (folderNamePathCollection.Count > 0)
                            {
                                PlcTypeUserGroup typeGroup = ImportHelper.CreateOrGetTypeStructure(softwareUnit.TypeGroup, folderNamePathCollection.ToList());

                                typeGroup.Types.CreateFrom(_masterCopy);
                                _log.Info($"PLC type '{masterCopyName}' instantiated in unit '{softwareUnitName}', group '{typeGroup.Name}' on device '{deviceName}'");
                            }
                            else
                            {
                                softwareUnit.TypeGroup.Types.CreateFrom(_masterCopy);
                                _log.Info($"PLC type '{masterCopyName}' instantiated in unit '{softwareUnitName}' on device '{deviceName}'");
                            }
                            discoveryHitFound = true;
                        }
                        else
                        {
                            _log.Warn($"Instantiation skipped for '{masterCopyName}': unit '{softwareUnitName}' not found on device '{deviceName}' (type: {contentType})");
                            return;
                        }
                    }
                    else
                    {
                        if (folderNamePathCollection.Count > 0)
                        {
                            PlcTypeUserGroup typeGroup = ImportHelper.CreateOrGetTypeStructure((softwareContainer.Software as PlcSoftware).TypeGroup, folderNamePathCollection.ToList());

                            typeGroup.Types.CreateFrom(_masterCopy);
                            _log.Info($"PLC type '{masterCopyName}' instantiated in group '{typeGroup.Name}' on device '{deviceName}'");
                        }
                        else
                        {
                            (softwareContainer.Software as PlcSoftware).TypeGroup.Types.CreateFrom(_masterCopy);
                            _log.Info($"PLC type '{masterCopyName}' instantiated on device '{deviceName}'");
                        }
                        discoveryHitFound = true;
                    }
                }

                // Technological objects accept folder levels but no software unit.
                if (softwareContainer.Software is PlcSoftware && contentType.StartsWith("Siemens.Engineering.SW.TechnologicalObjects", StringComparison.Ordinal))
                {
                    // NOTE: PLC technological objects
                    if (!string.IsNullOrEmpty(softwareUnitName))
                    {
                        // A non-empty unit name stops the method here, before any folder is
                        // created.
                        _log.Warn($"Instantiation skipped for '{masterCopyName}': software unit handling for technological objects is not supported (device: '{deviceName}', type: {contentType})");
                        return;
                    }

                    if (folderNamePathCollection.Count > 0)
                    {
                        // Folder levels map onto technological instance DB groups beneath the
                        // software's technological object group.
                        TechnologicalInstanceDBUserGroup technologicalObjectGroup = ImportHelper.CreateOrGetTechnologyObjectsGroupStructure((softwareContainer.Software as PlcSoftware).TechnologicalObjectGroup, folderNamePathCollection.ToList());

                        technologicalObjectGroup.TechnologicalObjects.CreateFrom(_masterCopy);
                        _log.Info($"Technology object '{masterCopyName}' instantiated in group '{technologicalObjectGroup.Name}' on device '{deviceName}'");
                        discoveryHitFound = true;
                    }
                    else
                    {
                        (softwareContainer.Software as PlcSoftware).TechnologicalObjectGroup.TechnologicalObjects.CreateFrom(_masterCopy);
                        _log.Info($"Technology object '{masterCopyName}' instantiated on device '{deviceName}'");
                        discoveryHitFound = true;
                    }
                }

                // Exact full-name match, unlike the prefix matches used for blocks and types.
                if (softwareContainer.Software is PlcSoftware && string.Equals(contentType, typeof(Siemens.Engineering.SW.Tags.PlcTagTable).FullName, StringComparison.Ordinal))
                {
                    // NOTE: PlcTagTable
                    if (!string.IsNullOrEmpty(softwareUnitName))
                    {
                        PlcUnitBase softwareUnit = BasicHelper.GetSoftwareUnitByName(softwareUnitName, softwareContainer.Software as PlcSoftware);

                        if (softwareUnit != null)
                        {
                            if (folderNamePathCollection.Count > 0)
                            {
                                // Tag table groups are created or reused beneath the unit's tag
                                // table group.
                                PlcTagTableUserGroup tagTableGroup = ImportHelper.CreateOrGetTagGroupStructure(softwareUnit.TagTableGroup, folderNamePathCollection.ToList());

                                tagTableGroup.TagTables.CreateFrom(_masterCopy);
                                _log.Info($"PLC tag table '{masterCopyName}' instantiated in unit '{softwareUnitName}', group '{tagTableGroup.Name}' on device '{deviceName}'");
                            }
                            else
                            {
                                softwareUnit.TagTableGroup.TagTables.CreateFrom(_masterCopy);
                                _log.Info($"PLC tag table '{masterCopyName}' instantiated in unit '{softwareUnitName}' on device '{deviceName}'");
                            }
                            discoveryHitFound = true;
                        }
                        else
                        {
                            _log.Warn($"Instantiation skipped for '{masterCopyName}': unit '{softwareUnitName}' not found on device '{deviceName}' (type: {contentType})");
                            return;
                        }
                    }
                    else
                    {
                        if (folderNamePathCollection.Count > 0)
                        {
                            PlcTagTableUserGroup tagTableGroup = ImportHelper.CreateOrGetTagGroupStructure((softwareContainer.Software as PlcSoftware).TagTableGroup, folderNamePathCollection.ToList());

                            tagTableGroup.TagTables.CreateFrom(_masterCopy);
                            _log.Info($"PLC tag table '{masterCopyName}' instantiated in group '{tagTableGroup.Name}' on device '{deviceName}'");
                        }
                        else
                        {
                            (softwareContainer.Software as PlcSoftware).TagTableGroup.TagTables.CreateFrom(_masterCopy);
                            _log.Info($"PLC tag table '{masterCopyName}' instantiated on device '{deviceName}'");
                        }
                        discoveryHitFound = true;
                    }
                }

                // A single PLC tag has to be placed inside a tag table, so unlike the cases above
                // it cannot go into the root of a collection.
                if (softwareContainer.Software is PlcSoftware && string.Equals(contentType, typeof(Siemens.Engineering.SW.Tags.PlcTag).FullName, StringComparison.Ordinal))
                {
                    // NOTE: PlcTag
                    if (folderNamePathCollection.Count == 0)
                    {
                        // This check runs before the unit lookup, so an empty path is rejected
                        // even when the unit exists.
                        _log.Warn($"Instantiation skipped for '{masterCopyName}': at least one folder level (tag table name) is required to instantiate a PlcTag (device: '{deviceName}', type: {contentType})");
                        return;
                    }

                    if (!string.IsNullOrEmpty(softwareUnitName))
                    {
                        PlcUnitBase softwareUnit = BasicHelper.GetSoftwareUnitByName(softwareUnitName, softwareContainer.Software as PlcSoftware);
                        if (softwareUnit != null)
                        {
                            // The whole folder list goes to CreateOrGetTagTable, which returns the
                            // tag table that receives the tag.
                            Siemens.Engineering.SW.Tags.PlcTagTable tagTable = ImportHelper.CreateOrGetTagTable(softwareUnit.TagTableGroup, folderNamePathCollection.ToList());

                            tagTable.Tags.CreateFrom(_masterCopy);
                            _log.Info($"PLC tag '{masterCopyName}' instantiated in unit '{softwareUnitName}', tag table '{tagTable.Name}' on device '{deviceName}'");
                            discoveryHitFound = true;
                        }
                        else
                        {
                            _log.Warn($"Instantiation skipped for '{masterCopyName}': unit '{softwareUnitName}' not found on device '{deviceName}' (type: {contentType})");
                            return;
                        }
                    }
                    else
                    {
                        // Without a unit the same lookup starts at the PLC software's root tag
                        // table group.
                        Siemens.Engineering.SW.Tags.PlcTagTable tagTable = ImportHelper.CreateOrGetTagTable((softwareContainer.Software as PlcSoftware).TagTableGroup, folderNamePathCollection.ToList());

                        tagTable.Tags.CreateFrom(_masterCopy);
                        _log.Info($"PLC tag '{masterCopyName}' instantiated in tag table '{tagTable.Name}' on device '{deviceName}'");
                        discoveryHitFound = true;
                    }
                }

                // Software units are created through the PlcUnitProvider service of the PLC
                // software; softwareUnitName and folderPath are not used in this branch.
                if (softwareContainer.Software is PlcSoftware && string.Equals(contentType, typeof(PlcUnit).FullName, StringComparison.Ordinal))
                {
                    // NOTE: PlcUnit (software unit)
                    PlcUnitProvider provider = (softwareContainer.Software as PlcSoftware).GetService<PlcUnitProvider>();

                    // GetService returns null when the software does not offer this service, and
                    // that case is logged as skipped.
                    if (provider != null)
                    {
                        // New units always go directly into the provider's unit group; folder
                        // levels are not applied.
                        provider.UnitGroup.Units.CreateFrom(_masterCopy);
                        _log.Info($"Software unit '{masterCopyName}' instantiated on device '{deviceName}'");
                        discoveryHitFound = true;
                    }
                    else
                    {
                        _log.Warn($"Instantiation skipped for '{masterCopyName}': PlcUnitProvider service not found on device '{deviceName}' (type: {contentType})");
                        return;
                    }
                }

                // HMI branches apply only when the software is an HmiTarget; an HmiTarget has no
                // software units, so softwareUnitName is not used from here on.
                if (softwareContainer.Software is HmiTarget && string.Equals(contentType, typeof(Screen).FullName, StringComparison.Ordinal))
                {
                    // NOTE: Screen
                    if (folderNamePathCollection.Count > 0)
                    {
                        // Nested screen folders are created or reused beneath the target's root
                        // screen folder.
                        ScreenUserFolder screenGroup = ImportHelper.CreateOrGetScreenStructure((softwareContainer.Software as HmiTarget).ScreenFolder, folderNamePathCollection.ToList());

                        screenGroup.Screens.CreateFrom(_masterCopy);
                        _log.Info($"Screen '{masterCopyName}' instantiated in group '{screenGroup.Name}' on device '{deviceName}'");
                    }
                    else
                    {
                        (softwareContainer.Software as HmiTarget).ScreenFolder.Screens.CreateFrom(_masterCopy);
                        _log.Info($"Screen '{masterCopyName}' instantiated on device '{deviceName}'");
                    }
                    discoveryHitFound = true;
                }

                // The same folder handling as for screens, applied to the screen template folder
                // tree.
                if (softwareContainer.Software is HmiTarget && string.Equals(contentType, typeof(ScreenTemplate).FullName, StringComparison.Ordinal))
                {
                    // NOTE: Screen Template
                    if (folderNamePathCollection.Count > 0)
                    {
                        ScreenTemplateUserFolder templateScreenGroup = ImportHelper.CreateOrGetTemplateScreenStructure((softwareContainer.Software as HmiTarget).ScreenTemplateFolder, folderNamePathCollection.ToList());

                        templateScreenGroup.ScreenTemplates.CreateFrom(_masterCopy);
                        _log.Info($"Screen template '{masterCopyName}' instantiated in group '{templateScreenGroup.Name}' on device '{deviceName}'");
                    }
                    else
                    {
                        (softwareContainer.Software as HmiTarget).ScreenTemplateFolder.ScreenTemplates.CreateFrom(_masterCopy);
                        _log.Info($"Screen template '{masterCopyName}' instantiated on device '{deviceName}'");
                    }
                    discoveryHitFound = true;
                }

                // The same folder handling as for screens, applied to the popup screen folder
                // tree.
                if (softwareContainer.Software is HmiTarget && string.Equals(contentType, typeof(ScreenPopup).FullName, StringComparison.Ordinal))
                {
                    // NOTE: Popup Screen
                    if (folderNamePathCollection.Count > 0)
                    {
                        ScreenPopupUserFolder popupScreenGroup = ImportHelper.CreateOrGetPopupScreenStructure((softwareContainer.Software as HmiTarget).ScreenPopupFolder, folderNamePathCollection.ToList());

                        popupScreenGroup.ScreenPopups.CreateFrom(_masterCopy);
                        _log.Info($"Screen popup '{masterCopyName}' instantiated in group '{popupScreenGroup.Name}' on device '{deviceName}'");
                    }
                    else
                    {
                        (softwareContainer.Software as HmiTarget).ScreenPopupFolder.ScreenPopups.CreateFrom(_masterCopy);
                        _log.Info($"Screen popup '{masterCopyName}' instantiated on device '{deviceName}'");
                    }
                    discoveryHitFound = true;
                }

                // VBScripts use the target's VBScript folder tree with the same optional folder
                // levels.
                if (softwareContainer.Software is HmiTarget && string.Equals(contentType, typeof(VBScript).FullName, StringComparison.Ordinal))
                {
                    // NOTE: Screen Script (VBS)
                    if (folderNamePathCollection.Count > 0)
                    {
                        VBScriptUserFolder scriptGroup = ImportHelper.CreateOrGetScriptStructure((softwareContainer.Software as HmiTarget).VBScriptFolder, folderNamePathCollection.ToList());

                        scriptGroup.VBScripts.CreateFrom(_masterCopy);
                        _log.Info($"VBScript '{masterCopyName}' instantiated in group '{scriptGroup.Name}' on device '{deviceName}'");
                    }
                    else
                    {
                        (softwareContainer.Software as HmiTarget).VBScriptFolder.VBScripts.CreateFrom(_masterCopy);
                        _log.Info($"VBScript '{masterCopyName}' instantiated on device '{deviceName}'");
                    }
                    discoveryHitFound = true;
                }

                // HMI tag tables go into the target's tag folder tree, created or reused from the
                // folder levels.
                if (softwareContainer.Software is HmiTarget && string.Equals(contentType, typeof(TagTable).FullName, StringComparison.Ordinal))
                {
                    // NOTE: HMITagTable (CST)
                    if (folderNamePathCollection.Count > 0)
                    {
                        TagUserFolder tagGroup = ImportHelper.CreateOrGetComfortHmiTagGroupStructure((softwareContainer.Software as HmiTarget).TagFolder, folderNamePathCollection.ToList());

                        tagGroup.TagTables.CreateFrom(_masterCopy);
                        _log.Info($"HMI tag table '{masterCopyName}' instantiated in group '{tagGroup.Name}' on device '{deviceName}'");
                    }
                    else
                    {
                        (softwareContainer.Software as HmiTarget).TagFolder.TagTables.CreateFrom(_masterCopy);
                        _log.Info($"HMI tag table '{masterCopyName}' instantiated on device '{deviceName}'");
                    }
                    discoveryHitFound = true;
                }

                // Like PLC tags, an HMI tag needs a tag table, so at least one folder level is
                // required.
                if (softwareContainer.Software is HmiTarget && string.Equals(contentType, typeof(Tag).FullName, StringComparison.Ordinal))
                {
                    // NOTE: HMITag (CST)
                    if (folderNamePathCollection.Count == 0)
                    {
                        _log.Warn($"Instantiation skipped for '{masterCopyName}': at least one folder level (tag table name) is required to instantiate an HMI tag (device: '{deviceName}', type: {contentType})");
                        return;
                    }
                    // Unlike the PLC tag case, this helper can return null, which the next check
                    // handles.
                    TagTable tagTable = ImportHelper.CreateOrGetHmiTagTable((softwareContainer.Software as HmiTarget).TagFolder, folderNamePathCollection.ToList());
                    if (tagTable == null)
                    {
                        _log.Warn($"Instantiation skipped for '{masterCopyName}': tag table for HMI tag not found (device: '{deviceName}', type: {contentType})");
                        return;
                    }
                    tagTable.Tags.CreateFrom(_masterCopy);
                    _log.Info($"HMI tag '{masterCopyName}' instantiated in tag table '{tagTable.Name}' on device '{deviceName}'");
                    discoveryHitFound = true;
                }

                // Reached without an earlier return only when no branch created anything, e.g. a
                // PLC content type on an HmiTarget, or a type string that matches none of the
                // prefixes and names above.
                if (!discoveryHitFound)
                {
                    _log.Warn($"Instantiation skipped for '{masterCopyName}': no supported target found for content type '{contentType}' on device '{deviceName}'");
                }

                // Logged on every path that does not return early, including the one that only
                // logged the warning above.
                _log.Debug($"Instantiation finished for '{masterCopyName}'");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // Engineering failures from any step, including the helper lookups and the
                // CreateFrom calls, are logged as errors here and thrown as
                // OpennessAccessException; objects created before the failure are not removed.
                var openessEx = new OpennessAccessException(e.Message?.Trim());
                _log.Error($"Instantiation failed", openessEx);
                throw openessEx;
            }
        }

        #endregion IMasterCopy

    }
}
