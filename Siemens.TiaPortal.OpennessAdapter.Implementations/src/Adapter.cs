/*
 * Finds installed TIA Portal versions and Openness libraries under the 64-bit HKLM registry view.
 * It pairs each portal with the newest library whose TIA version and public API major.minor both
 * match, and keeps the pair only when that API version belongs to a known ApiLevel. The
 * constructor first fills _portalInfos and then builds one IGlobal per PortalInfo into _globals,
 * keyed by software name. The public portal, project, UMAC and logging methods choose globals from
 * _globals by version and forward the call to them. Dispose clears _globals and unloads every
 * AppDomain in _appDomains.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessAdapter.Implementations
{
   /// <summary>
   ///    Adapter (AddInAdapter/AddInView/AddInContract) for the AddIn "TIA Portal Openness API".
   /// </summary>
   public sealed partial class Adapter : IDisposable
   {
      #region " construction "

      /// <summary>
      ///    Constructs an adapter.
      /// </summary>
      public Adapter()
      {
         #region " retrieve relevant libraries "

         // Both lists are read from the registry and are empty on a 32-bit OS or when the keys are
         // missing, which leaves AvailablePortals empty.
         IReadOnlyList<PortalVersion> tiaPortalVersions = GetTiaPortalVersions();
         IReadOnlyList<OpennessVersion> opennessLibraries = GetOpennessLibraries();
         // Every ApiLevel except None, mapped to its version. It is used first to filter
         // libraries and then to map the chosen library back to its level.
         var apiLevelVersions = new Dictionary<ApiLevel, Version>();
         foreach(ApiLevel apiLevel in Enum.GetValues(typeof(ApiLevel))
                                          .Cast<ApiLevel>()
                                          .Where(predicate => predicate != ApiLevel.None))
         {
            apiLevelVersions.Add(apiLevel, apiLevel.ToVersion());
         }

         // A portal with no compatible library is left out of _portalInfos, so it never gets a
         // global and no public method can reach it.
         foreach(PortalVersion tiaPortalVersion in tiaPortalVersions)
         {
            // Only major and minor are compared; build and revision are ignored. For example, a
            // portal with technical version 18.0 keeps a library registered as 18.0.1 whose public
            // API is 2.3 only if some ApiLevel maps to a version with major 2 and minor 3.
            List<OpennessVersion> compatibleLibraries = opennessLibraries
                                                        .Where(predicate: e =>
                                                                          e.TiaPortalVersion.Major == tiaPortalVersion.TechnicalVersion.Major &&
                                                                          e.TiaPortalVersion.Minor == tiaPortalVersion.TechnicalVersion.Minor)
                                                        .Where(predicate: e => apiLevelVersions.Any(predicate: s => e.PublicApiVersion.Major == s.Value.Major &&
                                                                                                                     e.PublicApiVersion.Minor == s.Value.Minor))
                                                        .ToList();
            if(compatibleLibraries.Any())
            {
               // OrderByDescending is stable, so when two entries share the highest API version,
               // the one added first by GetOpennessLibraries wins. That is the plain
               // "Siemens.Engineering" entry, which is added before its net48 sibling.
               OpennessVersion latestLibrary = compatibleLibraries.OrderByDescending(keySelector: e => e.PublicApiVersion)
                                                                  .First();
               // First cannot fail here, because the filter above kept only libraries whose API
               // major.minor matches an entry of apiLevelVersions.
               KeyValuePair<ApiLevel, Version> apiLevel = apiLevelVersions.First(predicate: e => e.Value.Major == latestLibrary.PublicApiVersion.Major &&
                                                                                                 e.Value.Minor == latestLibrary.PublicApiVersion.Minor);
               var portalInfo = new PortalInfo(tiaPortalVersion.SoftwareName,
                                               apiLevel.Key,
                                               tiaPortalVersion.TechnicalVersion,
                                               tiaPortalVersion.InstallationPath,
                                               latestLibrary.PublicApiVersion,
                                               latestLibrary.LibraryFilePath);
               _portalInfos.Add(portalInfo);
            }
         }

         #endregion

         // This runs only after discovery has finished, so each portal gets at most one global.
         // Dictionary.Add would throw on a repeated software name, but the names come from
         // distinct subkeys of one registry key.
         foreach(IPortalInfo portalInfo in _portalInfos)
         {
            IGlobal global = CreateGlobal(portalInfo);
            // A portal whose global comes back null stays in AvailablePortals but is not in
            // _globals, so OpenPortal, AttachToPortal and the other forwarding methods skip it.
            if(global != null)
            {
               _globals.Add(portalInfo.SoftwareName, global);
            }
         }

         _ = _portalInfos.Count;
      }

      #endregion

      #region " constants "

      /// <summary>
      /// These limits count characters. OpenAttachProject checks the project name without its
      /// extension against the name limit and the directory name against the path limit.
      /// </summary>
      private const int MaxTiaPortalProjectNameLength = 94;

      private const int MaxTiaPortalProjectPathLength = 143;

      private const int MaxTiaPortalLibraryNameLength = 94;

      private const int MaxTiaPortalLibraryPathLength = 143;

      private const int MaxTiaPortalArchiveNameLength = 88;

      private const int MaxTiaPortalArchivePathLength = 251;

      #endregion

      #region " variables declarations "

      /// <summary>
      ///    Holds the application domains.
      /// </summary>
      private Dictionary<string, AppDomain> _appDomains = new Dictionary<string, AppDomain>();

      /// <summary>
      ///    Holds the globals.
      /// </summary>
      private Dictionary<string, IGlobal> _globals = new Dictionary<string, IGlobal>();

      /// <summary>
      ///    Holds the portal info.
      /// </summary>
      private readonly List<IPortalInfo> _portalInfos = new List<IPortalInfo>();

      #endregion

      #region " public & private methods "

      /// <summary>
      ///    Gets the available portals.
      /// </summary>
      /// <value>The available portals.</value>
      public IReadOnlyList<IPortalInfo> AvailablePortals => _portalInfos.AsReadOnly();

      /// <summary>
      ///    Gets a value indicating whether any portal is available at construction time.
      /// </summary>
      /// <value><c>true</c> if any portal is available; otherwise, <c>false</c>.</value>
      public bool IsAnyPortalAvailable => _portalInfos.Any();

      /// <summary>
      ///    Gets all installed TIA Portal versions.
      /// </summary>
      ///
      /// <returns>
      ///    All installed TIA Portal versions.
      /// </returns>
      private static IReadOnlyList<PortalVersion> GetTiaPortalVersions()
      {
         // An empty list is returned when the OS is 32-bit, the Siemens key is absent or no
         // product entry is complete.
         var installedVersions = new List<PortalVersion>();

         if(Environment.Is64BitOperatingSystem)
         {
            string siemensKeyPath = Path.Combine("SOFTWARE",
                                                 "Siemens",
                                                 "Automation",
                                                 "_InstalledSW");
            // RegistryView.Registry64 reads the 64-bit view even when the process itself runs as
            // 32-bit.
            using(RegistryKey registryMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                                           RegistryView.Registry64))
            {
               using(RegistryKey siemensKey = registryMachineKey.OpenSubKey(siemensKeyPath,
                                                                            RegistryKeyPermissionCheck.ReadSubTree,
                                                                            RegistryRights.ExecuteKey))
               {
                  // The null-conditional yields null when the key is missing, and the check below
                  // then skips enumeration. Only subkeys whose names start with "TIAP", in any
                  // casing, are treated as portal installations.
                  IEnumerable<string> softwareNames = siemensKey?.GetSubKeyNames()
                                                                 .Where(e => e.StartsWith("TIAP",
                                                                                          StringComparison.OrdinalIgnoreCase));
                  if(softwareNames is not null)
                  {
                     foreach(string softwareName in softwareNames)
                     {
                        using(RegistryKey siemensProductKey = siemensKey.OpenSubKey(Path.Combine(softwareName,
                                                                                                 "EditionMain"),
                                                                                    RegistryKeyPermissionCheck.ReadSubTree,
                                                                                    RegistryRights.ExecuteKey))
                        {
                           // A value that is missing or not a string becomes null, and the product
                           // is then skipped. The Path value must also name an existing directory.
                           string installDir = siemensProductKey?.GetValue("Path") as string;
                           string version = siemensProductKey?.GetValue("TechnVersion") as string;
                           if(!string.IsNullOrWhiteSpace(installDir) && !string.IsNullOrWhiteSpace(version) && Directory.Exists(installDir))
                           {
                              // Leading 'V' characters are stripped before parsing, so "V18.0"
                              // becomes 18.0. A text that is still not a valid version, such as a
                              // single number, makes the Version constructor throw, and the
                              // exception leaves the adapter constructor.
                              var technicalVersion = new Version(version.TrimStart('V'));
                              var portal = new PortalVersion(softwareName, installDir, technicalVersion);
                              installedVersions.Add(portal);
                           }
                        }
                     }
                  }
               }
            }
         }

         return installedVersions.AsReadOnly();
      }

      /// <summary>
      ///    Gets all installed Openness API libraries.
      /// </summary>
      ///
      /// <returns>
      ///    All installed Openness API libraries.
      /// </returns>
      private static IReadOnlyList<OpennessVersion> GetOpennessLibraries()
      {
         // Each entry pairs a TIA version subkey with a PublicAPI version subkey. One pair can
         // yield two entries, one for the plain assembly and one for the net48 assembly.
         var libraryFiles = new List<OpennessVersion>();

         if(Environment.Is64BitOperatingSystem)
         {
            string basePath = Path.Combine("SOFTWARE",
                                           "Siemens",
                                           "Automation",
                                           "Openness");
            using(RegistryKey registryMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                                           RegistryView.Registry64))
            {
               using(RegistryKey openessKey = registryMachineKey.OpenSubKey(basePath,
                                                                            RegistryKeyPermissionCheck.ReadSubTree,
                                                                            RegistryRights.ExecuteKey))
               {
                  // These subkey names are later parsed with new Version, so a name that does not
                  // parse throws out of the constructor.
                  string[] tiaPortalVersions = openessKey?.GetSubKeyNames();
                  if(tiaPortalVersions is not null)
                  {
                     foreach(string tiaPortalVersion in tiaPortalVersions)
                     {
                        using(RegistryKey apiVersionKey = openessKey.OpenSubKey(Path.Combine(tiaPortalVersion,
                                                                                             "PublicAPI"),
                                                                                RegistryKeyPermissionCheck.ReadSubTree,
                                                                                RegistryRights.ExecuteKey))
                        {
                           // A TIA version without a PublicAPI subkey yields null here and is
                           // skipped.
                           string[] publicApiVersions = apiVersionKey?.GetSubKeyNames();
                           if(publicApiVersions is not null)
                           {
                              foreach(string publicApiVersion in publicApiVersions)
                              {
                                 using(RegistryKey versionKey = apiVersionKey.OpenSubKey(publicApiVersion,
                                                                                         RegistryKeyPermissionCheck.ReadSubTree,
                                                                                         RegistryRights.ExecuteKey))
                                 {
                                    string filePath = versionKey?.GetValue("Siemens.Engineering") as string;
                                    // The file must exist on disk; a stale registry path adds
                                    // nothing.
                                    if(!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                                    {
                                       var tiaPortalVersionParsed = new Version(tiaPortalVersion);
                                       var publicApiVersionParsed = new Version(publicApiVersion);
                                       var library = new OpennessVersion(tiaPortalVersionParsed, filePath, publicApiVersionParsed);
                                       libraryFiles.Add(library);
                                    }

                                    // The net48 subkey is checked whether or not the plain
                                    // assembly was found. It adds a second entry with the same two
                                    // versions but the Siemens.Engineering.Base path.
                                    RegistryKey netKey = versionKey?.OpenSubKey("net48",
                                                                                RegistryKeyPermissionCheck.ReadSubTree,
                                                                                RegistryRights.ExecuteKey);
                                    if(netKey is not null)
                                    {
                                       filePath = netKey?.GetValue("Siemens.Engineering.Base") as string;
                                       if(!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                                       {
                                          var tiaPortalVersionParsed = new Version(tiaPortalVersion);
                                          var publicApiVersionParsed = new Version(publicApiVersion);
                                          var library = new OpennessVersion(tiaPortalVersionParsed, filePath, publicApiVersionParsed);
                                          libraryFiles.Add(library);
                                       }
                                    }
                                 }
                              }
                           }
                        }
                     }
                  }
               }
            }
         }

         // The list keeps the order in which the registry enumeration found the entries, and the
         // constructor's tie-break depends on that order.
         return libraryFiles.AsReadOnly();
      }

      /// <summary>
      ///    Opens a TIA Portal.
      /// </summary>
      ///
      /// <param name="mode">    (Optional) The mode to launch the portal in. </param>
      /// <param name="version"> (Optional) The version of the portal.s </param>
      ///
      /// <returns>
      ///    The initialized portal.
      /// </returns>
      [SecuritySafeCritical]
      public IPortal OpenPortal(PortalMode mode = PortalMode.WithoutUserInterface,
                                string version = null)
      {
         // With no version, the global with the highest major is used. OrderByDescending is
         // stable, so a tie between equal majors follows the dictionary's enumeration order. When
         // _globals is empty, FirstOrDefault yields a default pair whose Value is null, and the
         // method falls through to the throw.
         if(string.IsNullOrEmpty(version))
         {
            IGlobal global = _globals.OrderByDescending(keySelector: entry => entry.Value.PortalInfo.TechnicalVersion.Major)
                                     .FirstOrDefault()
                                     .Value;
            if(global is not null)
            {
               return global.OpenPortal(mode);
            }
         }
         else
         {
            // The version needs at least major and minor, for example "18.0". A single number such
            // as "18" makes the Version constructor throw ArgumentException before any global is
            // tried.
            var parsedVersion = new Version(version);
            foreach(KeyValuePair<string, IGlobal> entry in _globals)
            {
               if(entry.Value.PortalInfo.TechnicalVersion.Major == parsedVersion.Major &&
                  entry.Value.PortalInfo.TechnicalVersion.Minor == parsedVersion.Minor)
               {
                  // The first global matching major and minor is used, and its result is returned
                  // as is, even when that result is null.
                  return entry.Value.OpenPortal(mode);
               }
            }
         }

         // This is reached when no global exists or none matches the requested major.minor.
         throw new OpennessAccessException("No matching TIA Portal version could be found.");
      }

      /// <summary>
      ///    Opens a TIA Portal.
      /// </summary>
      ///
      /// <param name="mode">    (Optional) The mode to launch the portal in. </param>
      /// <param name="version"> (Optional) The version of the portal.s </param>
      ///
      /// <returns>
      ///    The initialized portal.
      /// </returns>
      [SecuritySafeCritical]
      public IPortal AttachToPortal(PortalMode mode = PortalMode.WithoutUserInterface,
                                    string version = null)
      {
         // Without a version, globals are tried from the highest major down. A null portal means
         // that global could not attach, and the next one is tried.
         if(string.IsNullOrEmpty(version))
         {
            foreach(KeyValuePair<string, IGlobal> entry in _globals
                                                          .OrderByDescending(keySelector: entry => entry.Value.PortalInfo.TechnicalVersion.Major))
            {
               IPortal portal = entry.Value.AttachToPortal(mode);
               if(portal is not null)
               {
                  return portal;
               }
            }
         }
         else
         {
            var parsedVersion = new Version(version);
            foreach(KeyValuePair<string, IGlobal> entry in _globals)
            {
               if(entry.Value.PortalInfo.TechnicalVersion.Major == parsedVersion.Major &&
                  entry.Value.PortalInfo.TechnicalVersion.Minor == parsedVersion.Minor)
               {
                  // With an explicit version, only the first matching global is asked, and a null
                  // result is returned without trying others.
                  return entry.Value.AttachToPortal(mode);
               }
            }
         }

         throw new OpennessAccessException("No matching TIA Portal version could be found.");
      }

      /// <summary>
      ///    Opens or attaches a project and returns it.
      /// </summary>
      ///
      /// <param name="projectFilePath">   Full pathname of the project file. </param>
      /// <param name="mode">              (Optional) The mode to launch the portal in. </param>
      /// <param name="serverProjectView"> (Optional) True to server project view. </param>
      ///
      /// <exception cref="NotSupportedException">  Thrown when the requested operation is not
      ///                                           supported. </exception>
      /// <exception cref="OpennessAccessException"> Thrown when an Openness error condition occurs.
      /// </exception>
      ///
      /// <returns>
      ///    The project.
      /// </returns>
      [SecuritySafeCritical]
      public IProject OpenAttachProject(string projectFilePath,
                                        PortalMode mode = PortalMode.WithoutUserInterface,
                                        bool serverProjectView = false)
      {
         // The FileInfo constructor throws for a null or empty path before any of the checks below
         // run.
         var fileInfo = new FileInfo(projectFilePath);

         // check for project file availability
         if(!File.Exists(fileInfo.FullName))
         {
            throw new FileNotFoundException(null, projectFilePath);
         }

         // check for proper project file extension (either *.ap or *.als)
         if(!fileInfo.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase) &&
            !fileInfo.Extension.StartsWith(".als", StringComparison.OrdinalIgnoreCase))
         {
            throw new NotSupportedException("The file type is not supported.");
         }

         // check for suitable length of the project file without the file extension
         if((fileInfo.Name.Length - fileInfo.Extension.Length) > MaxTiaPortalProjectNameLength)
         {
            throw new ArgumentOutOfRangeException(nameof(projectFilePath), "The project name is too long.");
         }

         // check for valid absolute project file path
         if(fileInfo.DirectoryName is null)
         {
            throw new ArgumentOutOfRangeException(nameof(projectFilePath), "Relative file paths are not supported.");
         }

         // check for suitable length of the absolute project file path
         if(fileInfo.DirectoryName.Length > MaxTiaPortalProjectPathLength)
         {
            throw new ArgumentOutOfRangeException(nameof(projectFilePath), "The project path is too long.");
         }

         // The trailing digits of the extension are collected by reversing it, taking digits until
         // the first non-digit and reversing back. ".ap18" gives "18", while ".ap" gives an empty
         // string and leads to the final throw.
         string versionText = new(fileInfo.Extension.Reverse()
                                          .TakeWhile(char.IsDigit)
                                          .Reverse()
                                          .ToArray());

         // A digit run too long for int makes TryParse fail, which also ends at the final throw.
         if(!string.IsNullOrEmpty(versionText) && int.TryParse(versionText, out int version))
         {
            foreach(KeyValuePair<string, IGlobal> entry in _globals)
            {
               // Only the major version is compared, so the first global in enumeration order with
               // that major opens the project, whatever its minor.
               if(entry.Value.PortalInfo.TechnicalVersion.Major == version)
               {
                  return entry.Value.OpenAttachProject(projectFilePath, mode, serverProjectView);
               }
            }

            throw new OpennessAccessException("No matching TIA Portal version could be found.");
         }

         throw new OpennessAccessException("Invalid or no version number found in the file extension.");
      }

      [SecuritySafeCritical]
      public void SetUmacCredentials(string userName,
                                     string userPassword,
                                     UmacUserMode userType)
      {
         foreach(KeyValuePair<string, IGlobal> entry in _globals)
         {
            // Only globals with major 18 or higher receive the credentials. Older ones are skipped
            // without error, so the call does nothing when no such global exists.
            if(entry.Value.PortalInfo.TechnicalVersion.Major >= 18)
            {
               entry.Value.SetUmacCredentials(userName,
                                              userPassword,
                                              userType);
            }
         }
      }

      [SecuritySafeCritical]
      public string EncryptUmacUmcConfig(string umacConfigPath,
                                         string secret,
                                         string secretEnvValueName)
      {
         string result = null;

         // Globals are asked from the highest major down, and the first non-null result is
         // returned. When every global returns null, or there are none, the method returns null.
         foreach(KeyValuePair<string, IGlobal> entry in _globals
                                                       .OrderByDescending(keySelector: entry =>
                                                                                          entry.Value.PortalInfo.TechnicalVersion.Major))
         {
            string encResult = entry.Value.EncryptUmacUmcConfig(umacConfigPath,
                                                                secret,
                                                                secretEnvValueName);
            if(encResult is not null)
            {
               return encResult;
            }
         }

         return result;
      }

      /// <summary>
      ///    Sets the log path.
      /// </summary>
      ///
      /// <param name="logFileFullPath"> Full pathname of the log file. </param>
      [SecuritySafeCritical]
      public void SetLogPath(string logFileFullPath)
      {
         // The same path is set on every global. After Dispose has set _globals to null,
         // enumerating it throws, so these forwarding calls belong before Dispose.
         foreach(KeyValuePair<string, IGlobal> entry in _globals)
         {
            entry.Value.SetLogPath(logFileFullPath);
         }
      }

      /// <summary>
      ///    Disables the console appender(s).
      /// </summary>
      [SecuritySafeCritical]
      public void DisableConsoleAppenders()
      {
         foreach(KeyValuePair<string, IGlobal> entry in _globals)
         {
            entry.Value.DisableConsoleAppenders();
         }
      }

      /// <summary>
      ///    Enables the console appender(s).
      /// </summary>
      [SecuritySafeCritical]
      public void EnableConsoleAppenders()
      {
         foreach(KeyValuePair<string, IGlobal> entry in _globals)
         {
            entry.Value.EnableConsoleAppenders();
         }
      }

      /// <summary>
      ///    Class destructor.
      /// </summary>
      ~Adapter()
      {
         // With disposing false the guard in Dispose(bool) skips all work, so the finalizer
         // releases nothing itself.
         Dispose(false);
      }

      /// <summary>
      ///    Performs application-defined tasks associated with freeing, releasing, or resetting
      ///    unmanaged resources.
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         // Suppressing finalization keeps the finalizer from running again for an object already
         // disposed.
         GC.SuppressFinalize(this);
      }

      /// <summary>
      ///    Releases unmanaged and - optionally - managed resources.
      /// </summary>
      ///
      /// <param name="disposing"> True (<c>true</c>) to release both managed and unmanaged
      ///                          resources; false (<c>false</c>) to release only unmanaged
      ///                          resources. </param>
      private void Dispose(bool disposing)
      {
         // Both fields are set to null inside this block, so a second Dispose() finds the guard
         // false and returns without unloading anything twice.
         if(disposing && _globals is not null && _appDomains is not null)
         {
            // dispose of globals
            _globals.Clear();
            _globals = null;

            // dispose of AddIns
            foreach(KeyValuePair<string, AppDomain> entry in _appDomains)
            {
               // Each AppDomain held in _appDomains is unloaded before the dictionary is cleared,
               // and the globals were dropped just before.
               AppDomain.Unload(entry.Value);
            }

            _appDomains.Clear();
            _appDomains = null;
         }
      }

      #endregion
   }
}
