// Stand-in for the host program's installer: it installs the stand-in of the host's API
// (stubs/Siemens.Engineering) into a folder and writes the registry keys that the Adapter and the
// ProductScanner read, as the host's installer would. Under Mono the registry is the emulation in
// /etc/mono/registry, or in $MONO_REGISTRY_PATH when that is set.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace Siemens.Engineering.Installer
{
    public static class Program
    {
        /// <summary>Installs into the folder given as the first argument, or into a folder of the user's.</summary>
        public static int Main(string[] args)
        {
            var installationPath = args.Length > 0
                ? args[0]
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StandInPortalV21");
            var library = Install(installationPath);
            Console.WriteLine($"Installed the stand-in host V21.0 in {installationPath} (API library {library}).");
            return 0;
        }

        /// <summary>
        /// Copies the stand-in's library into the installation folder and registers the installation
        /// TIAP21 (V21.0), its API library 21.0 and the product and bundle entries. Returns the path of
        /// the installed library.
        /// </summary>
        public static string Install(string installationPath)
        {
            var standInLibrary = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                                                .First(attribute => attribute.Key == "StandInLibrary").Value;
            var libraryFolder = Directory.CreateDirectory(Path.Combine(installationPath, "PublicAPI", "V21")).FullName;
            var library = Path.Combine(libraryFolder, "Siemens.Engineering.dll");
            File.Copy(standInLibrary, library, true);

            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var edition = machine.CreateSubKey(@"SOFTWARE\Siemens\Automation\_InstalledSW\TIAP21\EditionMain"))
                {
                    edition.SetValue("Path", Path.GetFullPath(installationPath));
                    edition.SetValue("TechnVersion", "V21.0");
                }

                using (var publicApi = machine.CreateSubKey(@"SOFTWARE\Siemens\Automation\Openness\21.0\PublicAPI\21.0"))
                {
                    publicApi.SetValue("Siemens.Engineering", library);
                }

                using (var bundle = machine.CreateSubKey(@"SOFTWARE\WOW6432Node\Siemens\Automation\_InstalledSW\Global\Bundles\TIAP21"))
                {
                    bundle.SetValue("Title", "Stand-in Portal V21");
                    bundle.SetValue("Release", "V21");
                    using (var product = bundle.CreateSubKey(@"Products\STEP7"))
                    {
                        product.SetValue("Name", "Stand-in STEP 7 V21");
                        product.SetValue("Release", "V21");
                        product.SetValue("Version", "21.0.0.0");
                    }
                }

                using (var product = machine.CreateSubKey(@"SOFTWARE\WOW6432Node\Siemens\Automation\_InstalledSW\TIAP21\Products\STEP7"))
                {
                    product.SetValue("DisplayName", "Stand-in STEP 7 V21");
                    product.SetValue("Release", "V21");
                    product.SetValue("DisplayVersion", "21.0.0.0");
                }
            }

            return library;
        }
    }
}
