// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the hardware catalog: a small fixed catalog of the order numbers the stand-in knows, several
// firmware versions each, so that the hardware upgrade finds the newest one.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Siemens.Engineering.HW.HardwareCatalog
{
    public class CatalogEntry
    {
        /// <summary>(catalog folder, description, failsafe, order number, firmware versions)</summary>
        private static readonly (string Folder, string Model, bool Failsafe, string OrderNumber, string[] Versions)[] Known =
        {
            (@"Controller\SIMATIC S7-1500\CPU\CPU 1511-1 PN", "CPU 1511-1 PN", false, "6ES7 511-1AK02-0AB0", new[] { "V2.0", "V2.5", "V2.9" }),
            (@"Controller\SIMATIC S7-1500\CPU\CPU 1511-1 PN", "CPU 1511-1 PN", false, "6ES7 511-1AL03-0AB0", new[] { "V3.0", "V3.1" }),
            (@"Controller\SIMATIC S7-1500\CPU\CPU 1513-1 PN", "CPU 1513-1 PN", false, "6ES7 513-1AL02-0AB0", new[] { "V2.0", "V2.5", "V2.9" }),
            (@"Controller\SIMATIC S7-1500\CPU\CPU 1513-1 PN", "CPU 1513-1 PN", false, "6ES7 513-1AL03-0AB0", new[] { "V3.0", "V3.1" }),
            (@"Controller\SIMATIC S7-1500\CPU\CPU 1516F-3 PN/DP", "CPU 1516F-3 PN/DP", true, "6ES7 516-3FN01-0AB0", new[] { "V2.0", "V2.5", "V2.9" }),
            (@"Controller\SIMATIC S7-1500\CPU\CPU 1516F-3 PN/DP", "CPU 1516F-3 PN/DP", true, "6ES7 516-3FP03-0AB0", new[] { "V3.0", "V3.1" }),
            (@"Controller\SIMATIC S7-1200\CPU\CPU 1214C DC/DC/DC", "CPU 1214C DC/DC/DC", false, "6ES7 214-1AG40-0XB0", new[] { "V4.2", "V4.4", "V4.6" }),
            (@"Controller\SIMATIC S7-1200\CPU\CPU 1214FC DC/DC/DC", "CPU 1214FC DC/DC/DC", true, "6ES7 214-1AF40-0XB0", new[] { "V4.2", "V4.6" }),
            (@"HMI\SIMATIC Basic Panel\7"" Display\KTP700 Basic", "KTP700 Basic", false, "6AV2 123-2GB03-0AX0", new[] { "V16.0.0.0", "V17.0.0.0" }),
            (@"HMI\SIMATIC Comfort Panel\7"" Display\TP700 Comfort", "TP700 Comfort", false, "6AV2 124-0GC01-0AX0", new[] { "V16.0.0.0", "V17.0.0.0", "V18.0.0.0" }),
            (@"HMI\SIMATIC Unified Comfort Panel\7"" Display\MTP700 Unified Comfort", "MTP700 Unified Comfort", false, "6AV2 128-3GB06-0AX1", new[] { "V19.0.0.0", "V20.0.0.0", "V21.0.0.0" }),
            (@"DI\DI 16x24VDC HF", "DI 16x24VDC HF", false, "6ES7 521-1BH00-0AB0", new[] { "V2.0", "V2.1", "V2.2" }),
            (@"DQ\DQ 16x24VDC/0.5A HF", "DQ 16x24VDC/0.5A HF", false, "6ES7 522-1BH01-0AB0", new[] { "V1.0", "V1.1" })
        };

        internal static readonly IList<CatalogEntry> All = Known
            .SelectMany(known => known.Versions.Select(version => new CatalogEntry(
                "OrderNumber:" + known.OrderNumber + "/" + version,
                known.Folder + @"\" + known.OrderNumber,
                version,
                known.Model + " (" + known.OrderNumber + "), firmware " + version,
                known.Failsafe)))
            .ToList();

        private CatalogEntry(string typeIdentifier, string catalogPath, string version, string description, bool failsafe)
        {
            TypeIdentifier = typeIdentifier;
            CatalogPath = catalogPath;
            Version = version;
            Description = description;
            Failsafe = failsafe;
        }

        public string TypeIdentifier { get; }

        /// <summary>The catalog folder and order number, e.g. "Controller\SIMATIC S7-1500\CPU\CPU 1513-1 PN\6ES7 513-1AL02-0AB0".</summary>
        public string CatalogPath { get; }

        public string Version { get; }

        internal string Description { get; }

        internal bool Failsafe { get; }

        /// <summary>The entry of exactly this type identifier, or null.</summary>
        internal static CatalogEntry Lookup(string typeIdentifier)
        {
            return All.FirstOrDefault(entry => string.Equals(entry.TypeIdentifier, typeIdentifier, StringComparison.Ordinal));
        }
    }

    public class HardwareCatalogAccess : EngineeringObject
    {
        internal HardwareCatalogAccess()
        {
        }

        /// <summary>The entries whose type identifier or catalog path contains the filter (case-insensitive); an empty filter gives all.</summary>
        public IList<CatalogEntry> Find(string filter)
        {
            filter = filter ?? string.Empty;
            return CatalogEntry.All
                .Where(entry => entry.TypeIdentifier.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                entry.CatalogPath.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }
    }
}
