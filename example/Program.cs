/*
 * Exits with 1 when the Adapter reports no portal, else runs one portal session from creating a
 * project to closing it and exits with 0; every portal found is printed first.
 */
using System;
using System.IO;
using Siemens.TiaPortal.OpennessAdapter.Implementations;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Example
{
    /// <summary>
    /// Opens a portal of the newest installed version, creates a project in the folder given on the
    /// command line, lists what it holds, saves and closes it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without an argument the project goes under the system temp folder; CreateDirectory
            // does nothing when the folder already exists.
            var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "example-projects");
            Directory.CreateDirectory(folder);
            using (var adapter = new Adapter())
            {
                foreach (var portalInfo in adapter.AvailablePortals)
                {
                    Console.WriteLine($"Found portal {portalInfo.SoftwareName} {portalInfo.TechnicalVersion} (API {portalInfo.UsedApiLevel.ToFriendlyName()}) in {portalInfo.InstallationPath}");
                }

                // Checked after the listing, so an empty listing is followed by this error and
                // exit code 1; the using block still disposes the adapter on this return.
                if (!adapter.IsAnyPortalAvailable)
                {
                    Console.Error.WriteLine("No portal is installed.");
                    return 1;
                }

                // Save and the closes run before disposal; the using blocks still release portal
                // and adapter if any of these calls throws.
                using (var portal = adapter.OpenPortal(PortalMode.WithoutUserInterface))
                {
                    Console.WriteLine($"Opened a portal, process {portal.GetProcessId()}");
                    var project = portal.CreateProject(folder, "ExampleProject", true);
                    Console.WriteLine($"Created project {project.GetProperty("Name")} in {folder}");
                    Console.WriteLine($"It holds {project.GetPlcs().Count} PLCs and {project.GetHmis().Count} HMIs");
                    project.Save();
                    project.Close();
                    portal.ClosePortal();
                }
            }

            return 0;
        }
    }
}
