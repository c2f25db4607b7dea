using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Entry point for opening or attaching to portals and projects and for session-wide settings
    /// such as logging and UMAC credentials.
    /// </summary>
    public interface IGlobal
    {
        /// <summary>
        /// Must be set before the assembly resolve handlers run, since they read the library path
        /// from it.
        /// </summary>
        IPortalInfo PortalInfo { get; set; }

        /// <summary>
        ///     Launches a new instance of the TIA Portal.
        /// </summary>
        /// <param name="portalMode"> The mode. </param>
        /// <returns> The TIA Portal. </returns>
        IPortal OpenPortal(PortalMode portalMode);

        /// <summary>
        ///     Attaches to a running instance of the TIA Portal.
        /// </summary>
        /// <param name="portalMode"> The mode. </param>
        /// <returns> The TIA Portal. </returns>
        IPortal AttachToPortal(PortalMode portalMode);

        /// <summary>
        ///     Opens the specified project.
        /// </summary>
        /// <param name="projectFilePath"> The project file path. </param>
        /// <param name="portalMode"> The mode. </param>
        /// <param name="serverProjectView"></param>
        /// <returns> The specific project. </returns>
        IProject OpenAttachProject(
            string projectFilePath,
            PortalMode portalMode,
            bool serverProjectView = false
        );

        /// <summary>
        /// Credentials used when opening UMAC-protected projects; the mode selects a project or
        /// global user.
        /// </summary>
        void SetUmacCredentials(string userName, string userPassword, UmacUserMode userType);

        /// <summary>
        /// Encrypts the UMC/UMAC configuration
        /// </summary>
        /// <param name="umacConfigPath">path to json file containing the UMC/UMAC configurations</param>
        /// <param name="secret">hashed UMC configuration passphrase</param>
        /// <param name="secretEnvValueName">var name of environment variable containing hased UMC configuration passphrase</param>
        /// <returns>encrypted UMC/UMAC configurations</returns>
       string EncryptUmacUmcConfig(string umacConfigPath, string secret, string secretEnvValueName);

        /// <summary>
        /// Changes the path of the log file written by the session.
        /// </summary>
        void SetLogPath(string logFileFullPath);

        /// <summary>
        /// Console output of the logger can be turned off and on again independently of file
        /// logging.
        /// </summary>
        void DisableConsoleAppenders();

        void EnableConsoleAppenders();
    }
}
