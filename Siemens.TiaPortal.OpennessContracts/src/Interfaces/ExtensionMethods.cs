/*
 * Supplies two assembly-resolve handlers, as extension methods on IGlobal, that answer runtime
 * requests for Siemens.Engineering assemblies from files at or next to
 * global.PortalInfo.LibraryFilePath. Each parses the requested display name and turns public key
 * tokens into comparable hex strings. Each reads the candidate file's identity before loading, so
 * a load happens only when name, culture and key token agree. A name a handler does not cover
 * yields null, while a covered name whose file differs throws FileLoadException.
 */
using System;
using System.IO;
using System.Reflection;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Handles only the exact name Siemens.Engineering and never compares versions, so any
        /// requested version is served by the file at LibraryFilePath when culture and key token
        /// agree.
        /// </summary>
        public static Assembly AssemblyResolveEventHandler(this IGlobal global, object sender, ResolveEventArgs args)
        {
            if (global == null)
            {
                throw new ArgumentNullException(nameof(global));
            }

            if (sender == null)
            {
                throw new ArgumentNullException(nameof(sender));
            }

            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            // All Siemens.Engineering* assemblies that can be loaded
            // need this handler because the .NET runtime will attempt
            // to load the latest Siemens.Engineering* assemblies from the
            // GAC.

            // Load required *VERSION* and *CULTURE* matched
            // Siemens.Engineering* assemblies from where TIA Portal
            // installed
            var name = new AssemblyName(args.Name);
            var keyToken = name.GetPublicKeyToken();
            // A null token, as in an unsigned request, becomes an empty string that matches only
            // an unsigned file; bytes 0x1A and 0x2B render as "1A-2B".
            var keyTokenString = keyToken == null ? string.Empty : BitConverter.ToString(keyToken);
            // This is ordinal, case-insensitive equality rather than a prefix test, so a request
            // for Siemens.Engineering.Hmi returns null here.
            if (!name.Name.Equals("Siemens.Engineering", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Throwing instead of returning null makes the pending load fail when the handler runs
            // before PortalInfo is assigned.
            if (global.PortalInfo == null)
            {
                throw new InvalidOperationException();
            }

            // Reads the assembly identity from the file's manifest without loading it into the
            // domain, so the comparison below happens before any load.
            var dllAssemblyName = AssemblyName.GetAssemblyName(global.PortalInfo.LibraryFilePath);
            var dllAssemblyKeyToken = dllAssemblyName.GetPublicKeyToken();
            var dllAssemblyKeyTokenString = dllAssemblyKeyToken == null
                ? string.Empty
                : BitConverter.ToString(dllAssemblyKeyToken);
            if (name.Name.Equals(dllAssemblyName.Name, StringComparison.OrdinalIgnoreCase) &&
                name.CultureInfo.Equals(dllAssemblyName.CultureInfo) &&
                keyTokenString.Equals(dllAssemblyKeyTokenString, StringComparison.OrdinalIgnoreCase))
            {
                // Loads by the name read from the file, so the caller receives the file's version
                // even when a different one was requested.
                return Assembly.Load(dllAssemblyName);
            }

            throw new FileLoadException(null, global.PortalInfo.LibraryFilePath);
        }

        /// <summary>
        /// Serves any name starting with Siemens.Engineering.Base from "&lt;directory of
        /// LibraryFilePath&gt;\&lt;name&gt;.dll" and, unlike the handler above, also requires the
        /// version to match. Names without that prefix, or with no such file, return null.
        /// </summary>
        public static Assembly AssemblyResolveEventHandlerV21(this IGlobal global, object sender,
            ResolveEventArgs args)
        {
            if (global == null)
            {
                throw new ArgumentNullException(nameof(global));
            }

            if (sender == null)
            {
                throw new ArgumentNullException(nameof(sender));
            }

            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            // All Siemens.Engineering* assemblies that can be loaded
            // need this handler because the .NET runtime will attempt
            // to load the latest Siemens.Engineering* assemblies from the
            // GAC.
            var name = new AssemblyName(args.Name);
            var keyToken = name.GetPublicKeyToken();
            var keyTokenString = keyToken == null ? string.Empty : BitConverter.ToString(keyToken);
            // This runs for every request, so PortalInfo is dereferenced even for names rejected
            // later; for a path ending in Lib\Siemens.Engineering.dll it yields the Lib directory.
            var applicationRoot = Path.GetDirectoryName(global.PortalInfo.LibraryFilePath);


            // Load required *VERSION* and *CULTURE* matched
            // Siemens.Engineering* assemblies from where TIA Portal
            // installed
            if (name.Name.StartsWith("Siemens.Engineering.Base", StringComparison.OrdinalIgnoreCase))
            {
                var siemensDllPath = Path.Combine(applicationRoot, name.Name + ".dll");
                if (File.Exists(siemensDllPath))
                {
                    var dllAssemblyName = AssemblyName.GetAssemblyName(siemensDllPath);
                    var dllAssemblyKeyToken = dllAssemblyName.GetPublicKeyToken();
                    var dllAssemblyKeyTokenString = dllAssemblyKeyToken == null
                        ? string.Empty
                        : BitConverter.ToString(dllAssemblyKeyToken);
                    if (name.Name.Equals(dllAssemblyName.Name, StringComparison.OrdinalIgnoreCase) &&
                        name.CultureInfo.Equals(dllAssemblyName.CultureInfo) &&
                        keyTokenString.Equals(dllAssemblyKeyTokenString, StringComparison.OrdinalIgnoreCase) &&
                        name.Version.Equals(dllAssemblyName.Version))
                    {
                        return Assembly.Load(dllAssemblyName);
                    }

                    // Reached when the file exists but differs in name, culture, token or version,
                    // such as a request for 1.0 against a 2.0 file, and it throws instead of
                    // returning null.
                    throw new FileLoadException(null, siemensDllPath);
                }
            }

            return null;
        }
    }
}
