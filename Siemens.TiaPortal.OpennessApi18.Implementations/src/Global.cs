/*
 * Starts or attaches to TIA Portal processes through the Openness API and returns them wrapped as
 * Portal and Project objects, from a MarshalByRefObject that can be called across application
 * domains. OpenPortal and AttachToPortal pick a process by user-interface mode. OpenAttachProject
 * first looks for a process already holding the requested project, then for an idle process, and
 * only then starts a new one before opening or upgrading the file. Chosen processes are recorded
 * in GlobalDataService.Instance.TiaProcess. UMAC credentials stored through SetUmacCredentials
 * before OpenAttachProject are copied into a field read by the authentication handlers, and
 * failures in the main steps are logged and rethrown as OpennessAccessException after disposing
 * any portal already obtained.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HW;
using Siemens.Engineering.Multiuser;
using Siemens.Engineering.SW;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;

namespace Siemens.TiaPortal.OpennessApi18.Implementations
{
    /// <summary>
    /// The access point for the TIA Portal Openness for V18
    /// </summary>
    /// <seealso cref="IGlobal" />
    public sealed class Global : MarshalByRefObject, IGlobal
    {
        /// <summary>
        /// Static yet assigned on every constructor run, so all instances share the logger fetched
        /// last; the instance methods rely on the constructor having set it.
        /// </summary>
        private static ILog _log;
        /// <summary>
        /// Write-once backing field: the setter rejects both a second assignment and null, so once
        /// set it does not change for this instance.
        /// </summary>
        private IPortalInfo _portalInfo;
        /// <summary>
        /// Snapshot of the UMAC credentials taken at the start of each OpenAttachProject call and
        /// refreshed by UmacDelegate; while it is null, OnAuthentication supplies no user data.
        /// </summary>
        private Siemens.TiaPortal.OpennessContracts.Models.UMAC.Credentials _umacCredentials;

        /// <summary>
        /// Gets or sets the portal information.
        /// </summary>
        /// <value>The portal information.</value>
        /// <exception cref="InvalidOperationException">The PortalInfo can only be set once per appDomain.</exception>
        /// <exception cref="ArgumentNullException">The PortalInfo cannot be null.</exception>
        public IPortalInfo PortalInfo
        {
            get => _portalInfo;
            set
            {
                // A second assignment fails even when it passes the same value, because only the
                // presence of an earlier value is checked.
                if (_portalInfo != null)
                {
                    throw new InvalidOperationException();
                }

                // Null is checked after the once-only check, so assigning null to an already set
                // property reports InvalidOperationException, not ArgumentNullException.
                _portalInfo = value ?? throw new ArgumentNullException(nameof(value));
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Global"/> class.
        /// </summary>
        public Global()
        {
            // Logging is configured before the logger is fetched, so the logger picks up that
            // configuration.
            Logger.Setup();
            _log = LogManager.GetLogger(typeof(Global));
        }

        /// <summary>
        /// Deactivates the LifeTimeService of the AppDomain it is running in,
        /// because it should never be collected by the Garbage-Collector.
        /// </summary>
        /// <returns>null</returns>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // A null lease gives the remoted object an unlimited lifetime, so a proxy held in
            // another application domain does not expire while idle.
            return null;
        }

        /// <summary>
        /// Attaches the profinet openness to the external Portal. Or starts a new one. 
        /// </summary>
        /// <param name="portalMode">The portal mode.</param>
        /// <returns>
        /// A wrapping object, representing the port.
        /// </returns>
        /// <exception cref="OpennessAccessException">
        /// ReSharper disable once InheritDoc
        /// </exception>
        [SecuritySafeCritical]
        public IPortal OpenPortal(PortalMode portalMode)
        {
            _log.Info("Start TIA Portal, please acknowledge the security dialog. ");
            TiaPortalProcess tiaProcess = null;
            Siemens.Engineering.TiaPortal tiaPortal = null;
            try
            {
                // ExistingOrWithUserInterface follows the same path as WithUserInterface here:
                // each case reuses the first running process of the requested mode that has no
                // project open, and otherwise starts a new instance in that mode.
                switch (portalMode)
                {
                    case PortalMode.WithUserInterface:
                        _log.Info("With user interface");
                        // The ProjectPath == null condition limits reuse to idle instances, so
                        // this method never takes over a process that already has a project open.
                        tiaProcess = Siemens.Engineering.TiaPortal.GetProcesses().FirstOrDefault(e =>
                            e.Mode == TiaPortalMode.WithUserInterface && e.ProjectPath == null);
                        tiaPortal = tiaProcess == null ? new Siemens.Engineering.TiaPortal(TiaPortalMode.WithUserInterface) : tiaProcess.Attach();
                        break;
                    case PortalMode.WithoutUserInterface:
                        _log.Info("Without user interface");
                        tiaProcess = Siemens.Engineering.TiaPortal.GetProcesses()
                            .FirstOrDefault(e => e.Mode == TiaPortalMode.WithoutUserInterface && e.ProjectPath == null);
                        // empty instance
                        tiaPortal = tiaProcess == null ? new Siemens.Engineering.TiaPortal(TiaPortalMode.WithoutUserInterface) : tiaProcess.Attach();
                        break;
                    case PortalMode.ExistingOrWithUserInterface:
                        _log.Info("Any user interface, so open with the user interface");
                        tiaProcess = Siemens.Engineering.TiaPortal.GetProcesses().FirstOrDefault(e =>
                            e.Mode == TiaPortalMode.WithUserInterface && e.ProjectPath == null);
                        tiaPortal = tiaProcess == null ? new Siemens.Engineering.TiaPortal(TiaPortalMode.WithUserInterface) : tiaProcess.Attach();
                        break;
                    // Values outside the enum are logged and thrown unwrapped, because the catch
                    // filter below converts only Engineering and non-recoverable exceptions.
                    default:
                        var argumentOutOfRangeException = new ArgumentOutOfRangeException(nameof(portalMode), portalMode,
                            null);
                        _log.Error("", argumentOutOfRangeException);
                        throw argumentOutOfRangeException;
                }

                // Only a freshly started portal is registered in GlobalDataService; when an
                // existing process was attached, this method leaves the stored process as it was.
                if (tiaProcess == null)
                {
                    tiaProcess = tiaPortal.GetCurrentProcess();
                    GlobalDataService.Instance.TiaProcess = tiaProcess;
                }

            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // The portal is disposed whether it was started or attached here, and then the
                // failure is rethrown with the engine message trimmed.
                tiaPortal?.Dispose();
                OpennessAccessException openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }

            return new Portal(tiaPortal);
        }

        /// <summary>
        /// Attaches the profinet openness to an already running Portal! This means off the portal is also closed when openness is disposed..
        /// </summary>
        /// <param name="portalMode">The portal mode.</param>
        /// <returns>
        /// A wrapping object, representing the portal.
        /// </returns>
        /// <exception cref="OpennessAccessException">
        /// ReSharper disable once InheritDoc
        /// </exception>
        [SecuritySafeCritical]
        public IPortal AttachToPortal(PortalMode portalMode)
        {
            _log.Info("Try to attach to the running TIA Portal instance.., please acknowledge the security dialog.");

            TiaPortalProcess tiaProcess = null;
            Siemens.Engineering.TiaPortal tiaPortal = null;
            try
            {
                // Unlike OpenPortal, the UI and headless cases also accept processes that already
                // have a project open, and no new instance is ever started.
                switch (portalMode)
                {
                    case PortalMode.WithUserInterface:
                        _log.Info("With user interface");
                        tiaProcess = Siemens.Engineering.TiaPortal.GetProcesses()
                            .FirstOrDefault(e => e.Mode == TiaPortalMode.WithUserInterface);
                        break;
                    case PortalMode.WithoutUserInterface:
                        _log.Info("Without user interface");
                        tiaProcess = Siemens.Engineering.TiaPortal.GetProcesses()
                            .FirstOrDefault(e => e.Mode == TiaPortalMode.WithoutUserInterface);
                        break;
                    case PortalMode.ExistingOrWithUserInterface:
                        _log.Info("Search for any instances");
                        // search for instance without project
                        tiaProcess = Siemens.Engineering.TiaPortal.GetProcesses().FirstOrDefault(e =>
                            e.Mode == TiaPortalMode.WithoutUserInterface && e.ProjectPath == null);
                        // For ExistingOrWithUserInterface the fallback order is: idle headless,
                        // then idle with UI, then any with UI, then any headless. For example, if
                        // one headless process and one UI process both hold projects, the UI
                        // process is chosen.
                        if (tiaProcess == null)
                        {
                            tiaProcess = Siemens.Engineering.TiaPortal.GetProcesses().FirstOrDefault(e =>
                                             e.Mode == TiaPortalMode.WithUserInterface && e.ProjectPath == null) ??
                                         Siemens.Engineering.TiaPortal.GetProcesses().FirstOrDefault(e =>
                                             e.Mode == TiaPortalMode.WithUserInterface) ??
                                         Siemens.Engineering.TiaPortal.GetProcesses().FirstOrDefault(e =>
                                             e.Mode == TiaPortalMode.WithoutUserInterface);
                        }
                        break;
                    default:
                        var argumentOutOfRangeException = new ArgumentOutOfRangeException(nameof(portalMode), portalMode,
                            null);
                        _log.Error("", argumentOutOfRangeException);
                        throw argumentOutOfRangeException;
                }

                // The process is recorded before Attach is called, so it stays registered even if
                // attaching throws.
                if (tiaProcess != null)
                {
                    GlobalDataService.Instance.TiaProcess = tiaProcess;
                    tiaPortal = tiaProcess.Attach();
                }
                else
                {
                    _log.Error("Failed, no TIA instances found");
                    // When no instance is running, the method returns null instead of throwing, so
                    // callers must check the result.
                    return null;
                }

            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                tiaPortal?.Dispose();
                OpennessAccessException openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }

            return new Portal(tiaPortal);
        }

        /// <summary>
        /// Opens a project, if the project is already been opened tries to attach by this project.
        /// Tries to attache to a random open TIA Portal instance.
        /// In the PortalMode ExistingOrWithUserInterface, the project will first be searched.
        /// If the project is not found, an instance with a user interface will be searched.
        /// If no instance with user interface is found, an instance without user interface is searched.
        /// 
        /// </summary>
        /// <param name="projectFilePath">The project.</param>
        /// <param name="portalMode">The portal mode.</param>
        /// <param name="serverProjectView">Opening the project as server project,
        /// only possible for projects that are single user only.</param>
        /// <returns>
        /// The Wrapped TIA Portal project object
        /// </returns>
        /// <exception cref="OpennessAccessException">
        /// projectFilePath cannot be null.
        /// or
        /// Project not found.
        /// </exception>
        [SecuritySafeCritical]
        public IProject OpenAttachProject(string projectFilePath, PortalMode portalMode = PortalMode.WithoutUserInterface,
            bool serverProjectView = false)
        {
            _log.Info("Try to attach to the running TIA Portal instance.., please acknowledge the security dialog. ");

            // Null, empty and whitespace-only paths are rejected first; this check and the file
            // and extension checks below sit outside the try, so their exceptions reach the caller
            // unwrapped.
            if (string.IsNullOrWhiteSpace(projectFilePath))
            {
                throw new ArgumentNullException(nameof(projectFilePath));
            }

            Siemens.Engineering.TiaPortal tiaPortal = null;
            ProjectBase tiaProject = null;
            LocalSession localSession = null;

            // The snapshot is reset on every call, so OnAuthentication uses only credentials that
            // are set at the time of this call.
            _umacCredentials = null;
            if (UmacCredentialsSetter.CredentialsAreSet)
            {
                _umacCredentials = UmacCredentialsSetter.GetCredentials();
            }

            FileInfo filePath = new FileInfo(projectFilePath);

            if (!File.Exists(filePath.FullName))
            {
                throw new FileNotFoundException(null, projectFilePath);
            }

            // The extension is matched by prefix: ".ap" followed by anything counts as a
            // single-user project, and ".als" followed by anything as a local session file. For
            // example, ".apx" and ".alsx" pass, while ".zip" is rejected.
            if (!filePath.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase) &&
                !filePath.Extension.StartsWith(".als", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The file type is not supported.");
            }

            // Only WithUserInterface maps to a UI instance; both WithoutUserInterface and
            // ExistingOrWithUserInterface start a headless instance when a new one has to be
            // created.
            TiaPortalMode portalTiaMode = TiaPortalMode.WithoutUserInterface;

            if (portalMode == PortalMode.WithUserInterface)
            {
                portalTiaMode = TiaPortalMode.WithUserInterface;
            }

            try
            {
                //find Project by path
                foreach (var process in Siemens.Engineering.TiaPortal.GetProcesses())
                {
                    // Full paths are compared case-insensitively through ToLower; a match means
                    // the project is already open in that process, and that portal's first project
                    // is taken.
                    if (process.ProjectPath?.FullName.ToLower() == filePath.FullName.ToLower())
                    {
                        tiaPortal = process.Attach();
                        GlobalDataService.Instance.TiaProcess = process;
                        tiaProject = tiaPortal.Projects.First();
                        _log.Info("Attach to already open project");
                        break;
                    }

                    // The requested file name is placed one directory above the process's project
                    // path to test whether the requested file is that process's session file. For
                    // example, project path C:\w\s\p.x and request C:\w\p.als give
                    // C:\w\s\..\p.als, which normalizes to C:\w\p.als and matches.
                    if (process.ProjectPath?.Directory != null)
                    {
                        var path = Path.Combine(process.ProjectPath.Directory.FullName, "..", Path.GetFileName(projectFilePath));

                        if ((Path.GetFullPath(path).ToLower() == projectFilePath.ToLower()))
                        {
                            tiaPortal = process.Attach();
                            GlobalDataService.Instance.TiaProcess = process;

                            // Only the local session whose project path equals the process's
                            // project path is used; if none matches, tiaProject stays null and the
                            // steps below run with tiaPortal already set.
                            foreach (var session in tiaPortal.LocalSessions)
                            {
                                if (session.Project.Path.FullName == process.ProjectPath?.FullName)
                                {
                                    _log.Info("Attaching to already running local session");
                                    localSession = session;
                                    tiaProject = session.Project;
                                    break;
                                }
                            }

                            break;
                        }
                    }

                    // Scanning stops once a project has been found; a process matched by the
                    // session check has already left the loop through the break above.
                    if (tiaProject != null)
                    {
                        break;
                    }
                }

                // No process holds the requested project, so the code looks for an idle process,
                // one with no project open, whose mode fits portalMode.
                if (tiaProject == null)
                {
                    foreach (var process in Siemens.Engineering.TiaPortal.GetProcesses())
                    {
                        if (process.ProjectPath == null)
                        {
                            var shouldAttach = false;

                            switch (portalMode)
                            {
                                case PortalMode.WithUserInterface:
                                    shouldAttach = process.Mode == TiaPortalMode.WithUserInterface;
                                    break;
                                case PortalMode.WithoutUserInterface:
                                    shouldAttach = process.Mode == TiaPortalMode.WithoutUserInterface;
                                    break;
                                // ExistingOrWithUserInterface takes the first idle process of
                                // either mode, in the order GetProcesses returns them.
                                case PortalMode.ExistingOrWithUserInterface:
                                    shouldAttach = true;
                                    break;
                                default:
                                    shouldAttach = false;
                                    break;

                            }

                            if (shouldAttach)
                            {
                                _log.Info("Attach to already running TIA Portal instance");
                                tiaPortal = process.Attach();
                                GlobalDataService.Instance.TiaProcess = process;
                                // The handler is subscribed only on this path and on a newly
                                // started portal, so a portal attached because it already held the
                                // project does not get OnAuthentication.
                                tiaPortal.Authentication += OnAuthentication;
                                break;
                            }
                        }
                    }

                    //if no portal exists, create one
                    if (tiaPortal == null)
                    {
                        if (portalTiaMode == TiaPortalMode.WithUserInterface)
                        {
                            _log.Info("Start TIA Portal with user interface ");
                        }
                        else
                        {
                            _log.Info("Start TIA Portal without user interface ");
                        }

                        // Authentication is subscribed right after construction, before any
                        // project is opened in this portal, so the stored credentials can answer
                        // its requests.
                        tiaPortal = new Siemens.Engineering.TiaPortal(portalTiaMode);
                        tiaPortal.Authentication += OnAuthentication;
                        GlobalDataService.Instance.TiaProcess = tiaPortal.GetCurrentProcess();

                        // A fresh instance is checked for a primary project, first among
                        // single-user projects and then among local sessions.
                        tiaProject = tiaPortal.Projects.FirstOrDefault(e => e.IsPrimary);

                        if (tiaProject == null)
                        {
                            localSession = tiaPortal.LocalSessions.FirstOrDefault(e => e.Project.IsPrimary);
                            if (localSession != null)
                            {
                                tiaProject = localSession.Project;
                            }
                        }

                        //if project is not active upgrade/open a new one
                        if (tiaProject == null)
                        {
                            _log.Info($"Open project with upgrade {filePath}");
                            // ".ap" files are opened through OpenWithUpgrade with UmacDelegate
                            // supplying credentials; other files open as a local session, as a
                            // server project when serverProjectView is true.
                            if (filePath.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase))
                            {
                                tiaProject = tiaPortal.Projects.OpenWithUpgrade(filePath, UmacDelegate);
                            }
                            else
                            {
                                // The server project view is honoured on every session open.
                                localSession = serverProjectView
                                    ? tiaPortal.LocalSessions.OpenServerProject(filePath)
                                    : tiaPortal.LocalSessions.Open(filePath);
                                tiaProject = localSession.Project;
                            }
                        }
                        else if (tiaProject.Path.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase) 
                                 ? !tiaProject.Path.FullName.Equals(filePath.FullName, StringComparison.OrdinalIgnoreCase)
                                 : !tiaProject.Path.ToLocalSessionFileInfo(true).FullName.Equals(filePath.FullName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Reached only when an open primary project is not the requested file;
                            // for a non-.ap project, its session file path from
                            // ToLocalSessionFileInfo(true) is what gets compared. A modified
                            // project is never closed: NotSupportedException is thrown, the catch
                            // below converts it, and the portal is disposed.
                            _log.Info("Close unmodified project");

                            if (localSession != null)
                            {
                                if (localSession.Project.IsModified)
                                {
                                    throw new NotSupportedException("An unsaved project is still open.");
                                }

                                localSession.Close();
                            }
                            else
                            {
                                if (tiaProject.IsModified)
                                {
                                    throw new NotSupportedException("An unsaved project is still open.");
                                }

                                ((Siemens.Engineering.Project)tiaProject).Close();
                            }

                            _log.Info($"Open project with upgrade {filePath}");
                            if (filePath.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase))
                            {
                                tiaProject = tiaPortal.Projects.OpenWithUpgrade(filePath, UmacDelegate);
                            }
                            else
                            {
                                localSession = serverProjectView
                                    ? tiaPortal.LocalSessions.OpenServerProject(filePath)
                                    : tiaPortal.LocalSessions.Open(filePath);
                                tiaProject = localSession.Project;
                            }
                        }
                    }

                    // Reached with a null project when a portal was attached but held no matching
                    // project; the file is then opened in that portal the same way as in a new
                    // one.
                    if (tiaProject == null)
                    {
                        if (filePath.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase))
                        {
                            _log.Info("Open project with upgrade");
                            tiaProject = tiaPortal.Projects.OpenWithUpgrade(filePath, UmacDelegate);
                        }
                        else
                        {
                            _log.Info("Open project from local session");
                            localSession = serverProjectView
                                ? tiaPortal.LocalSessions.OpenServerProject(filePath)
                                : tiaPortal.LocalSessions.Open(filePath);
                            tiaProject = localSession.Project;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this catch converts every exception from the try,
                // including the unsaved-project NotSupportedException, and disposes whichever
                // portal was obtained, whether attached or new.
                tiaPortal?.Dispose();
                OpennessAccessException openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }

            // None of the paths produced a project without throwing, so the failure is reported
            // with a hint about missing packages or licences.
            if (tiaProject == null)
            {
                OpennessAccessException openEx = new OpennessAccessException("The TIA Portal project is not supported. Are TIA Portal packages, hardware support packages, GSD files, or licenses missing?");
                _log.Error("", openEx);
                throw openEx;
            }

            // localSession is set only on the paths that opened or matched a local session;
            // otherwise Project receives null for it.
            return new Project(localSession, tiaProject);
        }


        /// <summary>
        /// This methods sets the UMAC security credentials.
        /// IMPORTANT: This function must be called before OpenAttachProject().
        /// </summary>
        /// <param name="userName">The user name</param>
        /// <param name="userPassword">The user password</param>
        /// <param name="userType">The user authentication type</param>
        /// <exception cref="OpennessAccessException"></exception>
        public void SetUmacCredentials(string userName, string userPassword, UmacUserMode userType)
        {
            try
            {
                _log.Info("Set Credentials for user: " + userName);
                // The credentials are stored in UmacCredentialsSetter, not in this instance; they
                // take effect for later OpenAttachProject calls, which copy them at their start,
                // and for UmacDelegate.
                UmacCredentialsSetter.SetCredentials(userName, userPassword, userType);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only Engineering and non-recoverable exceptions are wrapped; any other exception
                // from the setter propagates unchanged.
                OpennessAccessException openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }
        }

        /// <summary>
        /// Encrypt a UMAC UMC file
        /// </summary>
        /// <param name="umacConfigPath">The path to the UMC config file</param>
        /// <param name="secret">The secret string used to encrypt the file</param>
        /// <param name="secretEnvValueName">The name of the environment variable containing the secret used to encrypt the file</param>
        /// <returns>The encrypted UMC file</returns>
        /// <exception cref="OpennessAccessException"></exception>
        public string EncryptUmacUmcConfig(string umacConfigPath, string secret, string secretEnvValueName)
        {
            string umacEncFilePath = null;
            try
            {
                string finalSecret = null;

                // The environment variable is read only when no secret argument is given; an unset
                // or empty variable is logged and leaves finalSecret null. For example, an empty
                // secret with an unset variable ends in the "No secret provided" exception.
                if (string.IsNullOrEmpty(secret) && !string.IsNullOrEmpty(secretEnvValueName))
                {
                    _log.Info("Read secret from environment variable: " + secretEnvValueName);
                    string envSecret = Environment.GetEnvironmentVariable(secretEnvValueName);
                    if (string.IsNullOrEmpty(envSecret))
                    {
                        _log.Error("No value found in " + secretEnvValueName);
                    }
                    else
                    {
                        finalSecret = envSecret;
                    }
                }

                // A given secret takes precedence over the environment variable.
                if (!string.IsNullOrEmpty(secret))
                {
                    _log.Info("Set secret...");
                    finalSecret = secret;
                }

                // The secret is validated before the config path, so a missing secret is reported
                // even when the path is also invalid.
                if (finalSecret == null)
                {
                    OpennessAccessException openEx = new OpennessAccessException("No secret provided");
                    _log.Error("", openEx);
                    throw openEx;
                }
                
                // These argument and file exceptions are not Engineering exceptions, so the catch
                // filter lets them through unwrapped.
                if (string.IsNullOrWhiteSpace(umacConfigPath))
                {
                    throw new ArgumentNullException(nameof(umacConfigPath));
                }
                if (!File.Exists(umacConfigPath))
                {
                    throw new FileNotFoundException(null, umacConfigPath);
                }
                // The method returns whatever CryptoHelper.EncryptConfig gives back for this file
                // and secret.
                umacEncFilePath = CryptoHelper.EncryptConfig(umacConfigPath, finalSecret);
                _log.Info("Encryption done");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", openEx);
                throw openEx;
            }

            return umacEncFilePath;
        }

        public void SetLogPath(string logFileFullPath)
        {
            // A null or empty path is ignored and leaves the current log location unchanged.
            if (!string.IsNullOrEmpty(logFileFullPath))
            {
                Logger.ChangeLogDirectory(logFileFullPath);
            }
        }

        /// <summary>
        /// Switches console output on the logging configuration that the constructor sets up
        /// through Logger.Setup.
        /// </summary>
        public void DisableConsoleAppenders()
        {
            Logger.DisableConsoleAppenders();
        }

        public void EnableConsoleAppenders()
        {
            Logger.EnableConsoleAppenders();
        }

        #region Private Methods
        /// <summary>
        /// Handles the portal's Authentication event, which OpenAttachProject subscribes to. It
        /// fills the request from the credentials snapshot when one exists and always selects
        /// implicit Openness authentication.
        /// </summary>
        private void OnAuthentication(object sender, AuthenticationEventArgs e)
        {
            if (_umacCredentials != null)
            {
                e.UmacCredentials.Name = _umacCredentials.UserName;
                e.UmacCredentials.SetPassword(_umacCredentials.Password);

                // LocalUser maps to a project user and GlobalUser to a global user; any other mode
                // falls back to a project user.
                switch (_umacCredentials.UserMode)
                {
                    case UmacUserMode.LocalUser:
                        e.UmacCredentials.Type = UmacUserType.Project;
                        break;
                    case UmacUserMode.GlobalUser:
                        e.UmacCredentials.Type = UmacUserType.Global;
                        break;
                    default:
                        e.UmacCredentials.Type = UmacUserType.Project;
                        break;
                }
            }

            // The provider is set even when no credentials are stored, so the provider choice does
            // not depend on whether a user was given.
            e.AuthenticationTypeProvider = AuthenticationTypeProvider.OpennessImplicit;
        }
        /// <summary>
        /// Credential callback passed to OpenWithUpgrade. It fills the supplied object from
        /// UmacCredentialsSetter when credentials are set, otherwise from three environment
        /// variables, and does nothing when the engine passes null.
        /// </summary>
        private void UmacDelegate(UmacCredentials umacCredentials)
        {
            SecureString password = new SecureString();
            string userName = "";
            string userType = "";
            if (umacCredentials != null)
            {
                if (UmacCredentialsSetter.CredentialsAreSet)
                {
                    // This also refreshes the snapshot that OnAuthentication reads, so both
                    // handlers see the same credentials.
                    _umacCredentials = UmacCredentialsSetter.GetCredentials();
                    umacCredentials.Name = _umacCredentials.UserName;
                    umacCredentials.SetPassword(_umacCredentials.Password);

                    switch (_umacCredentials.UserMode)
                    {
                        case UmacUserMode.LocalUser:
                            umacCredentials.Type = UmacUserType.Project;
                            break;
                        case UmacUserMode.GlobalUser:
                            umacCredentials.Type = UmacUserType.Global;
                            break;
                        default:
                            umacCredentials.Type = UmacUserType.Project;
                            break;
                    }
                }
                else
                {
                    try
                    {
                        // The user name, password and type are read from the environment; if any
                        // of the three is missing or empty, the method returns and leaves the
                        // credentials object untouched, treating the project as unsecured.
                        userName = Environment.GetEnvironmentVariable("UPGRADER_P_UN");
                        string pw = Environment.GetEnvironmentVariable("UPGRADER_P_PW");
                        userType = Environment.GetEnvironmentVariable("UPGRADER_P_TYPE");
                        if (string.IsNullOrEmpty(pw) || string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(userType))
                        {
                            // no security needed.
                            return;
                        }
                        // The password variable is Base64-decoded by BasicHelper into a
                        // SecureString.
                        password = BasicHelper.DecodeBase64String(pw);
                        _log.Info("Found credentials for the user: " + userName + " with type: " + userType);
                    }
                    catch (Exception exception)
                    {
                        // A failure while reading or decoding is logged and swallowed, and the
                        // code below continues with whatever values were obtained before it.
                        _log.Error("Problem retrieving credentials for the project security " + exception.Message);
                    }

                    if (string.IsNullOrEmpty(userName) && password.Length == 0 && string.IsNullOrEmpty(userType))
                    {
                        umacCredentials = null;
                    }

                    // The comparison is exact and case-sensitive: only "Global" selects a global
                    // user, and any other value, for example "global", selects a project user.
                    if (userType == "Global")
                    {
                        umacCredentials.Type = UmacUserType.Global;
                    }
                    else
                    {
                        umacCredentials.Type = UmacUserType.Project;
                    }

                    umacCredentials.Name = userName;
                    umacCredentials.SetPassword(password);
                }
            }
        }

        #endregion
    }
}
