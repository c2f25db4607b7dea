/*
 * Moves a hardware device item to a newer catalog entry through DeviceItem.ChangeType, in two
 * variants that differ in how they find candidate entries. Both skip items whose type identifier
 * starts with "GSD:". Both reach the hardware catalog through the TiaPortal found by walking up
 * the Parent chain, compare the item's firmware with catalog versions after stripping "V", and log
 * the outcome. UpgradeHardwareFirmwareAndDeviceVersion searches the catalog folder around the
 * current entry and may pick a different order number. UpgradeHardwareFirmwareOnly searches by the
 * item's own order number. Openness engineering failures are logged and rethrown as
 * OpennessAccessException; other exceptions pass through unchanged.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.HardwareCatalog;
using Siemens.Engineering.Safety;
using Siemens.Engineering.SW.WatchAndForceTables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public class HwUpgrader
    {
        private ILog _log = LogManager.GetLogger(typeof(HwUpgrader));

        /// <summary>
        /// Climbs the Parent chain recursively and returns the first ancestor that is a TiaPortal,
        /// or null once it reaches a null parent; obj itself is never returned.
        /// </summary>
        public Siemens.Engineering.TiaPortal GetTiaPortalParent(IEngineeringObject obj)
        {
            if (obj.Parent == null)
                return null;

            if (obj.Parent is Siemens.Engineering.TiaPortal)
                return (Siemens.Engineering.TiaPortal)obj.Parent;
            else
                return GetTiaPortalParent(obj.Parent);
        }

        /// <summary>
        /// Does nothing when the type identifier is null, the item is a GSD device, no portal is
        /// found, or the current type identifier has no catalog entry.
        /// </summary>
        public void UpgradeHardwareFirmwareAndDeviceVersion(DeviceItem deviceItemToUpgrade)
        {
            DeviceItem deviceItem = deviceItemToUpgrade;

            try
            {
                if (deviceItem.TypeIdentifier != null)
                {
                    if (deviceItem.TypeIdentifier.StartsWith("GSD:"))
                    {
                        _log.Warn("Detected GSD Device: " + deviceItem.TypeIdentifier + ", skip upgrade...");
                        return;
                    }
                    var tia = GetTiaPortalParent(deviceItem);
                    _log.Info("Start upgrading device " + deviceItem.Name + " with type identifier: " + deviceItem.TypeIdentifier);
                    if (tia != null)
                    {
                        var newCatalogEntry = tia.HardwareCatalog.Find(deviceItem.TypeIdentifier).FirstOrDefault();
                        if (newCatalogEntry == null)
                        {
                            _log.Warn("Could not find any entry on the hardware catalog " + deviceItem.TypeIdentifier);
                            return;
                        }
                        // The search folder is the catalog path cut just before the value from
                        // OrderNumberWithSpaces, so entries with sibling order numbers in that
                        // folder are found. For example, "X\Y\ON1\V2" with order number "ON1"
                        // gives "X\Y\". If the order number is not in the path, the last path
                        // segment is dropped instead: "X\Y\ON1\V2" gives "X\Y\ON1".
                        var catalogPath = newCatalogEntry.CatalogPath;
                        var newCatalogPath = string.Empty;
                        var index = catalogPath.IndexOf(deviceItem.OrderNumberWithSpaces());
                        if (index != -1)
                        {
                            newCatalogPath = catalogPath.Substring(0, index);
                        }
                        else
                        {
                            newCatalogPath = catalogPath.Substring(0, catalogPath.LastIndexOf("\\"));
                        }
                        var entries = tia.HardwareCatalog.Find(newCatalogPath);
                        // Picks the entry with the greatest order number, then the highest version
                        // for that order number.
                        var maxCatalogEntry = GetMaxDeviceVersionEntry(entries);
                        // The type changes only when a different entry was found and its version
                        // is higher than the item's firmware. For example, firmware "2.0" and
                        // catalog "V2.1" parse to 2.0 < 2.1 and trigger ChangeType. An equal or
                        // lower version, or the same type identifier, is logged as up-to-date.
                        if (maxCatalogEntry != null && maxCatalogEntry.TypeIdentifier != deviceItem.TypeIdentifier && Version.Parse(deviceItem.FirmwareVersion()) < Version.Parse(maxCatalogEntry.Version.Replace("V", "")))
                        {
                            _log.Info("Device '" + deviceItem.Name + "' with type identifier '" + deviceItem.TypeIdentifier + "' was updated to '" + maxCatalogEntry.TypeIdentifier + "'.");
                            deviceItem.ChangeType(maxCatalogEntry.TypeIdentifier);
                        }
                        else
                        {
                            _log.Info("Device '" + deviceItem.Name + "' with type identifier '" + deviceItem.TypeIdentifier + "' was already up-to-date.");
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is Siemens.Engineering.NonRecoverableException)
            {
                var openEx = new Siemens.TiaPortal.OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
        }


        /// <summary>
        /// Candidates come from a catalog search on the value from OrderNumberWithSpaces rather
        /// than on a catalog folder. A missing normalized type identifier is only logged as an
        /// error and does not stop the upgrade.
        /// </summary>
        public void UpgradeHardwareFirmwareOnly(DeviceItem deviceItemToUpgrade)
        {
            DeviceItem deviceItem = deviceItemToUpgrade;
            StringBuilder logSb = new StringBuilder();
            try
            {
                if (deviceItem.TypeIdentifier != null)
                {
                    if (deviceItem.TypeIdentifier.StartsWith("GSD:"))
                    {
                        _log.Warn("Detected GSD Device: " + deviceItem.TypeIdentifier + ", skip upgrade...");
                        return;
                    }
                    var tia = GetTiaPortalParent(deviceItem);
                    _log.Info("Start upgrading device " + deviceItem.Name + " with type identifier: " + deviceItem.TypeIdentifier);
                    if (tia != null)
                    {
                        if (string.IsNullOrEmpty(deviceItem.TypeIdentifierNormalized()))
                        {
                            _log.Error("type identifier normalized not available");
                        }
                        var newDeviceItemCatalogEntries = tia.HardwareCatalog.Find(deviceItem.OrderNumberWithSpaces());
                        // The search starts at version 0.0, so only entries with a non-empty
                        // version above 0.0 can win. When versions are equal, the first entry
                        // found is kept because the test uses <=.
                        Version version = new Version();
                        
                        CatalogEntry? catalogEntryMaxVersion = null;
                        foreach (var entry in newDeviceItemCatalogEntries)
                        {
                            if (string.IsNullOrEmpty(entry.Version) || Version.Parse(entry.Version.Replace("V", "")) <= version)
                            {
                                continue;
                            }
                            version = Version.Parse(entry.Version.Replace("V", ""));
                            catalogEntryMaxVersion = entry;    
                        }
                        // The type identifier is not compared here, so the winning entry is
                        // applied whenever its version exceeds the firmware.
                        if (catalogEntryMaxVersion != null && Version.Parse(deviceItem.FirmwareVersion()) < version)
                        {
                            logSb.AppendLine("Device '" + deviceItem.Name + "' with type identifier '" + deviceItem.TypeIdentifier + "' was updated to '" + catalogEntryMaxVersion.TypeIdentifier + "'.");
                            deviceItem.ChangeType(catalogEntryMaxVersion.TypeIdentifier);
                            logSb.AppendLine();
                        }
                        else
                        {
                            logSb.AppendLine("Device '" + deviceItem.Name + "' with type identifier '" + deviceItem.TypeIdentifier + "' was already up-to-date.");
                            logSb.AppendLine();
                        }
                        // The result lines collected in logSb are written as a single Info entry.
                        _log.Info(logSb.ToString());
                    }
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is Siemens.Engineering.NonRecoverableException)
            {
                var openEx = new Siemens.TiaPortal.OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
        }

        /// <summary>
        /// Returns true only when the item provides a SafetyAdministration service and its offline
        /// program password is set; a missing service gives false.
        /// </summary>
        private bool CheckSafetyAdministration(DeviceItem deviceItemToUpgrade)
        {
            var safetyAdmin = deviceItemToUpgrade.GetService<Siemens.Engineering.Safety.SafetyAdministration>();
            if (safetyAdmin != null && safetyAdmin.IsSafetyOfflineProgramPasswordSet == true)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the entry with the greatest order number by current-culture string.Compare and,
        /// among entries sharing that order number, the highest version. Entries without a version
        /// are skipped, and null is returned when no entry has one. Example: A V1.0, B V1.0, B
        /// V2.0, A V3.0 gives B V2.0, because A V3.0 is skipped when A sorts before B.
        /// </summary>
        private CatalogEntry GetMaxDeviceVersionEntry(IList<CatalogEntry> entries)
        {
            CatalogEntry maxVersionEntry = null;
            System.Version maxVersion = new System.Version();
            string maxOrderNumber = "";
            foreach (CatalogEntry entry in entries)
            {
                if (string.IsNullOrEmpty(entry.Version))
                {
                    continue;
                }
                if (string.Compare(entry.OrderNumber(),maxOrderNumber) < 0)
                {
                    continue;
                }
                System.Version version = System.Version.Parse(entry.Version.Replace("V", ""));
                // A greater order number replaces the maximum even when its version is lower; an
                // equal order number replaces it only with a strictly higher version.
                if(string.Compare(entry.OrderNumber(), maxOrderNumber) > 0 || (version > maxVersion && string.Compare(entry.OrderNumber(), maxOrderNumber) == 0))
                {
                    maxVersion = version;
                    maxOrderNumber = entry.OrderNumber();
                    maxVersionEntry = entry;
                }
            }

            return maxVersionEntry;
        }

    }
}
