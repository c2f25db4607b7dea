/*
 * Changes a device item's type to a newer entry from the TIA Portal hardware catalog. Both public
 * upgrade methods skip items whose TypeIdentifier is null or starts with "GSD:", then find the
 * owning TiaPortal through GetTiaPortalParent and search its HardwareCatalog.
 * UpgradeHardwareFirmwareAndDeviceVersion searches the catalog folder around the current entry and
 * lets GetMaxDeviceVersionEntry pick a candidate, preferring a larger order number over a higher
 * version. UpgradeHardwareFirmwareOnly searches by the item's order number and takes the highest
 * version. Each calls ChangeType only when the item's firmware version is lower than the chosen
 * version; engineering exceptions are logged and rethrown as OpennessAccessException.
 */
using log4net;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.HardwareCatalog;
using Siemens.Engineering.HW.Utilities;
using Siemens.Engineering.Safety;
using Siemens.TiaPortal.OpennessContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Siemens.TiaPortal.OpennessApi18.Implementations
{
    using TiaPortal = Siemens.Engineering.TiaPortal;

    /// <summary>
    /// responsible for the implementations regarding the hardware upgrade
    /// </summary>
    public class HwUpgrader
    {

        ILog _log = LogManager.GetLogger(typeof(HwUpgrader));

        /// <summary>
        /// Gets the parent that is of type of TiaPortal
        /// </summary>
        /// <param name="obj">object, which root parent is sought for</param>
        public TiaPortal GetTiaPortalParent(IEngineeringObject obj)
        {
            // Recursion stops at the first ancestor that is a TiaPortal, or returns null once a
            // Parent is null.
            if (obj.Parent == null)
                return null;
            if (obj.Parent is TiaPortal)
                return (TiaPortal)obj.Parent;
            else
                return GetTiaPortalParent(obj.Parent);
        }

        /// <summary>
        /// Upgrade hardware firmware and device version
        /// </summary>
        /// <param name="deviceItemToUpgrade">hardware device to be upgraded with the newest firmware / device version available</param>
        public void UpgradeHardwareFirmwareAndDeviceVersion(DeviceItem deviceItemToUpgrade)
        {
            DeviceItem deviceItem = deviceItemToUpgrade;
            try
            {
                if (deviceItem.TypeIdentifier != null)
                {
                    // GSD-based items are logged and left unchanged.
                    if (deviceItem.TypeIdentifier.StartsWith("GSD:"))
                    {
                        _log.Warn($"Detected GSD Device: {deviceItem.TypeIdentifier}, skip upgrade...");
                        return;
                    }
                    else
                    {
                        TiaPortal currentTiaPortal = GetTiaPortalParent(deviceItem);

                        _log.Info($"Start upgrading device {deviceItem.Name} with type identifier: {deviceItem.TypeIdentifier}");
                        // Without a TiaPortal ancestor, nothing happens after the start log line.
                        if (currentTiaPortal != null)
                        {
                            // Only the first match of the type-identifier search is used.
                            var catalogEntry = currentTiaPortal.HardwareCatalog.Find(deviceItem.TypeIdentifier).FirstOrDefault();
                            if (catalogEntry == null)
                            {
                                _log.Warn($"Could not find any entry on the hardware catalog {deviceItem.TypeIdentifier}");
                                return;
                            }
                            var catalogPath = catalogEntry.CatalogPath;
                            string catalogSubPath = string.Empty;
                            // The folder prefix is cut before the order number text; e.g. path
                            // "Ctrl\Fam\ON1\V2.0" with "ON1" at index 9 gives "Ctrl\Fam\", and
                            // without a match the path is cut at the last backslash, giving
                            // "Ctrl\Fam\ON1".
                            var idx = catalogPath.IndexOf(deviceItem.OrderNumberWithSpaces());
                            if (idx != -1)
                            {
                                catalogSubPath = catalogPath.Substring(0, idx);
                            }
                            else
                            {
                                catalogSubPath = catalogPath.Substring(0, catalogPath.LastIndexOf("\\"));
                            }
                            // The folder prefix goes to the same catalog search, and its results
                            // are the upgrade candidates.
                            var entries = currentTiaPortal.HardwareCatalog.Find(catalogSubPath);
                            CatalogEntry maxDeviceVersionEntry = GetMaxDeviceVersionEntry(entries);


                            // Needs a candidate with a different type identifier and a higher
                            // version; e.g. firmware "2.0" against "V2.1" compares 2.0 < 2.1 and
                            // upgrades. Version.Parse throws FormatException on malformed text,
                            // which the catch filter below does not handle.
                            if (maxDeviceVersionEntry != null && maxDeviceVersionEntry.TypeIdentifier != deviceItem.TypeIdentifier && System.Version.Parse(deviceItemToUpgrade.FirmwareVersion()) < System.Version.Parse(maxDeviceVersionEntry.Version.Replace("V", "")))
                            {
                                _log.Info($"Device '{deviceItemToUpgrade.Name}' with type identifier '{deviceItemToUpgrade.TypeIdentifier}' was updated to '{maxDeviceVersionEntry.TypeIdentifier}'.");
                                // Logged before ChangeType, so the line appears even if ChangeType
                                // throws.
                                deviceItemToUpgrade.ChangeType(maxDeviceVersionEntry.TypeIdentifier);
                            }
                            else
                            {
                                _log.Info($"Device '{deviceItemToUpgrade.Name}' with type identifier '{deviceItemToUpgrade.TypeIdentifier}' was already up-to-date.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException || ex is Engineering.NonRecoverableException)
            {
                // Logged with an empty message and the wrapped exception, then thrown; other
                // exception types pass through unwrapped.
                var errNew = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("",errNew);
                throw errNew;
            }
            
        }
        /// <summary>
        /// Upgrade hardware firmware only
        /// </summary>
        /// <param name="deviceItemToUpgrade">hardware device to upgrade</param>
        public void UpgradeHardwareFirmwareOnly(DeviceItem deviceItemToUpgrade)
        {
            DeviceItem deviceItem = deviceItemToUpgrade;
            // Collects the outcome lines so they are written as one Info entry at the end.
            StringBuilder sb = new StringBuilder();
            try
            {
                if (deviceItem.TypeIdentifier != null)
                {
                    if (deviceItem.TypeIdentifier.StartsWith("GSD:"))
                    {
                        _log.Warn($"Detected GSD Device: {deviceItem.TypeIdentifier}, skip upgrade...");
                        return;
                    }
                    else
                    {
                        TiaPortal currentTiaPortal = GetTiaPortalParent(deviceItem);

                        _log.Info($"Start upgrading device {deviceItem.Name} with type identifier: {deviceItem.TypeIdentifier}");
                        if (currentTiaPortal != null)
                        {
                            // Only logs; the search below still runs.
                            if (String.IsNullOrEmpty(deviceItem.TypeIdentifierNormalized()))
                            {
                                _log.Error($"type identifier normalized not available");
                            }
                            var searchEntries = currentTiaPortal.HardwareCatalog.Find(deviceItem.OrderNumberWithSpaces());
                            // new Version() is 0.0, so any entry with a non-blank version above
                            // 0.0 can win; on equal versions the first one found stays. E.g. V1.0,
                            // V2.2, V2.1 selects V2.2.
                            System.Version testVersion = new System.Version();
                            CatalogEntry foundEntry = null;
                            foreach (var se in searchEntries)
                            {
                                if (string.IsNullOrEmpty(se.Version))
                                {
                                    continue;
                                }
                                if (System.Version.Parse(se.Version.Replace("V", "")) > testVersion)
                                {
                                    testVersion = System.Version.Parse(se.Version.Replace("V", ""));
                                    foundEntry = se;
                                }
                            }

                            // Unlike the other upgrade method, the type identifier is not
                            // compared; only the version decides.
                            if (foundEntry != null && System.Version.Parse(deviceItemToUpgrade.FirmwareVersion()) < testVersion)
                            {
                                sb.AppendLine($"Device '{deviceItemToUpgrade.Name}' with type identifier '{deviceItemToUpgrade.TypeIdentifier}' was updated to '{foundEntry.TypeIdentifier}'.");
                                deviceItemToUpgrade.ChangeType(foundEntry.TypeIdentifier);
                                sb.AppendLine();
                            }
                            else
                            {
                                sb.AppendLine($"Device '{deviceItemToUpgrade.Name}' with type identifier '{deviceItemToUpgrade.TypeIdentifier}' was already up-to-date.");
                                sb.AppendLine();
                            }
                            _log.Info($"{sb.ToString()}");
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException || ex is Engineering.NonRecoverableException)
            {
                var errNew = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", errNew);
                throw errNew;
            }
        }
        /// <summary>
        /// Checks the safety administration.
        /// </summary>
        /// <param name="deviceItemToUpgrade">The device item to upgrade.</param>
        private bool CheckSafetyAdministration(DeviceItem deviceItemToUpgrade)
        {
            // True only when the service exists and an offline safety program password is set.
            SafetyAdministration safetyAdministration = deviceItemToUpgrade.GetService<SafetyAdministration>();
            if (safetyAdministration != null && safetyAdministration.IsSafetyOfflineProgramPasswordSet)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Gets the entry with maximum device version
        /// </summary>
        /// <param name="entries">catalog entries</param>
        private CatalogEntry GetMaxDeviceVersionEntry(IList<CatalogEntry> entries)
        {
            CatalogEntry maxDeviceVersionEntry = null;
            // Starting from 0.0 and "", the first entry with a non-empty order number and a
            // version always replaces the initial values.
            System.Version maxVersion = new System.Version();
            string maxOrderNumber = "";
            foreach (var entry in entries)
            {
                if (string.IsNullOrEmpty(entry.Version))
                {
                    continue;
                }
                // A larger order number (culture-sensitive string order) wins regardless of
                // version; version only decides between equal order numbers. E.g. (ON1, V3.0) then
                // (ON2, V1.0) selects ON2 V1.0, and a later (ON2, V1.2) replaces it.
                if (string.Compare(entry.OrderNumber(), maxOrderNumber) >= 0)
                {
                    Version checkVersion = System.Version.Parse(entry.Version.Replace("V", ""));
                    if (string.Compare(entry.OrderNumber(), maxOrderNumber) > 0 || (checkVersion > maxVersion && string.Compare(entry.OrderNumber(), maxOrderNumber) == 0))
                    {
                        maxVersion = checkVersion;
                        maxOrderNumber = entry.OrderNumber();
                        maxDeviceVersionEntry = entry;
                    }
                }
            }
            return maxDeviceVersionEntry;
        }
    }
}
