/*
 * Adds extension helpers for Openness objects and files. It offers a lenient attribute read that
 * falls back to a default, finds a session file next to an .amc-type file, and slices a device
 * item's or catalog entry's TypeIdentifier into order number and firmware parts. The slicing
 * helpers split on ':' and '/' and throw IndexOutOfRangeException when a needed separator is
 * missing; HasValidOrderNumber checks only the prefix.
 */
using Siemens.Engineering;
using Siemens.Engineering.HW;
using System;
using System.IO;
using System.Linq;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    internal static class Extensions
    {
        /// <summary>
        /// Only EngineeringNotSupportedException yields defaultValue; any other Openness error
        /// propagates to the caller.
        /// </summary>
        internal static object GetAttribute(
            this IEngineeringObject engineeringObject,
            string name,
            object defaultValue)
        {
            if (engineeringObject == null)
            {
                throw new ArgumentNullException(nameof(engineeringObject));
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            try
            {
                return engineeringObject.GetAttribute(name);
            }
            catch (EngineeringNotSupportedException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Any extension starting with ".amc", in any case, is accepted. The method takes the first
        /// "*.als*" file in the top level of the folder above the file's own folder. If none is
        /// found, it returns the input when fallbackToAmc is true and null otherwise. Example:
        /// dir/sub/x.amc searches dir.
        /// </summary>
        internal static FileInfo ToLocalSessionFileInfo(this FileInfo amcFileInfo, bool fallbackToAmc = true)
        {
            if (amcFileInfo == null)
            {
                throw new ArgumentNullException(nameof(amcFileInfo));
            }

            if (!amcFileInfo.Extension.StartsWith(".amc", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }

            // A file with no grandparent folder ends this chain as null and is handled like a
            // missed search; FirstOrDefault takes whichever match the file system lists first.
            FileInfo ahaFileInfo = amcFileInfo.Directory
                ?.Parent
                ?.EnumerateFiles("*.als*", SearchOption.TopDirectoryOnly)
                ?.FirstOrDefault();
            if (ahaFileInfo == null)
            {
                if (!fallbackToAmc)
                {
                    return null;
                }

                ahaFileInfo = amcFileInfo;
            }

            return ahaFileInfo;
        }


        /// <summary>
        /// Example: "OrderNumber:AB 12/V1.0" gives "AB 12/V1.0" after the colon, then "AB 12"
        /// before the slash, then "AB12" with spaces removed.
        /// </summary>
        public static string OrderNumber(this DeviceItem devItem)
        {
            return devItem.TypeIdentifier.Split(':')[1].Split('/')[0].Replace(" ", "");
        }

        /// <summary>
        /// For the same input this gives "OrderNumber:AB 12", keeping the prefix and the spaces.
        /// </summary>
        public static string OrderNumberWithSpaces(this DeviceItem devItem)
        {
            return devItem.TypeIdentifier.Split('/')[0];
        }

        public static string TypeIdentifierNormalized(this DeviceItem devItem)
        {
            // The one-argument call binds to the Openness GetAttribute, not the lenient overload
            // above, and a non-string value gives null.
            return devItem.GetAttribute("TypeIdentifierNormalized") as string;
        }

        public static string OrderNumber(this Siemens.Engineering.HW.HardwareCatalog.CatalogEntry catalogEntry)
        {
            return catalogEntry.TypeIdentifier.Split(':')[1].Split('/')[0].Replace(" ", "");
        }

        public static string FirmwareVersion(this DeviceItem devItem)
        {
            // Example: ".../V1.0" gives "1.0". Every 'V' in that segment is removed, and anything
            // after a second '/' is ignored.
            return devItem.TypeIdentifier.Split('/')[1].Replace("V", "");
        }

        public static bool HasValidOrderNumber(this DeviceItem devItem)
        {
            return devItem.TypeIdentifier != null &&
               devItem.TypeIdentifier.StartsWith("OrderNumber:");
        }
    }
}
