/*
 * Starts or attaches to engineering portal processes, opens project files in a new or running
 * portal, and stores project-protection (UMAC) credentials for later sign-in. Because it derives
 * from MarshalByRefObject and its lease never expires, it can be used through a proxy from another
 * AppDomain. OpenPortal and AttachToPortal pick a running process or start one and wrap the result
 * in Portal. OpenAttachProject searches running processes for the requested file, reuses an idle
 * portal or starts one, and wraps the result in Project. Credentials pass from SetUmacCredentials
 * or SetUmacCredentialsByConfig into UmacCredentialsSetter and are copied into _umacCredentials
 * when a project is opened, so they must be set before OpenAttachProject to take effect.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Multiuser;
using System;
using System.IO;
using System.Linq;
using System.Security;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig;
using Siemens.TiaPortal.OpennessContracts.Models.UMAC;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    using TiaPortal = Siemens.Engineering.TiaPortal;

    // ReSharper disable once UnusedMember.Global
    public sealed class Global : MarshalByRefObject, IGlobal
    {
        // needed for accessing IPortalInfo from external to avoid nested objects for loading objects of remote AppDomains.
        // Therefore reference are loaded directly in its own AppDomain
        public IPortalInfo PortalInfo
        {
            get => _portalInfo;
            // Set-once property: the first assignment must be non-null or ArgumentNullException is
            // thrown, and any later assignment throws InvalidOperationException, even one that
            // passes the same instance again.
            set => _portalInfo = _portalInfo == null
                ? value ?? throw new ArgumentNullException(nameof(value))
                : throw new InvalidOperationException();
        }

        /// <summary>
        /// The Log File of the current project.
        /// </summary>
        private static ILog _log;

        /// <summary>
        /// Backing field for PortalInfo; it stays null until the first successful set.
        /// </summary>
        private IPortalInfo _portalInfo;

        /// <summary>
        /// Credentials used for portal sign-in. OpenAttachProject clears and refills this field on
        /// every call, UmacDelegate may overwrite it, and OnAuthentication reads it. The attribute
        /// hides it from debugger variable windows.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Credentials _umacCredentials;

        public Global()
        {
            // Logger.Setup runs before the logger is fetched, so the logger is configured when it
            // is obtained. _log is static, so every new Global replaces the one logger that all
            // instances share.
            Logger.Setup();
            _log = LogManager.GetLogger(typeof(Global));
        }

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so a proxy held in another AppDomain
        /// keeps this object alive instead of losing it after the default idle timeout.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Opens a TIA portal either with user interface or without.
        /// Starts the TIA portal process either with user interface (or tries to reuse an existing instance) or without user interface
        /// </summary>
        /// <param name="portalMode">Specifies the mode in which the portal should be opened.</param>
        [SecuritySafeCritical]
        public IPortal OpenPortal(PortalMode portalMode)
        {
            // Reuses the first running process of the requested mode that has no project open, or
            // starts a new portal in that mode. AnyUserInterface behaves exactly like
            // WithUserInterface here.
            _log.Info("Start TIA Portal, please acknowledge the security dialog. ");

            TiaPortalProcess portalProcess = null;
            TiaPortal portal = null;

            try
            {
                switch (portalMode)
                {
                    case PortalMode.WithUserInterface:
                        _log.Debug("With user interface");
                        // The ProjectPath == null filter means an instance that is already working
                        // on a project is never taken over. With no match, FirstOrDefault yields
                        // null and a new portal is started on the next line.
                        portalProcess = TiaPortal.GetProcesses().FirstOrDefault(e => e.Mode == TiaPortalMode.WithUserInterface && e.ProjectPath == null);
                        portal = portalProcess == null ? new TiaPortal(TiaPortalMode.WithUserInterface) : portalProcess.Attach();
                        break;
                    case PortalMode.WithoutUserInterface:
                        _log.Debug("Without user interface");
                        portalProcess = TiaPortal.GetProcesses().FirstOrDefault(e => e.Mode == TiaPortalMode.WithoutUserInterface && e.ProjectPath == null);
                        portal = portalProcess == null ? new TiaPortal(TiaPortalMode.WithoutUserInterface) : portalProcess.Attach();
                        break;
                    case PortalMode.AnyUserInterface:
                        _log.Debug("Any user interface, so open with the user interface");
                        portalProcess = TiaPortal.GetProcesses().FirstOrDefault(e => e.Mode == TiaPortalMode.WithUserInterface && e.ProjectPath == null);
                        portal = portalProcess == null ? new TiaPortal(TiaPortalMode.WithUserInterface) : portalProcess.Attach();
                        break;
                    default:
                        // An unknown enum value is logged and rethrown unchanged, because the
                        // catch filter below accepts only EngineeringException and
                        // NonRecoverableException.
                        var x = new ArgumentOutOfRangeException(nameof(portalMode), portalMode, null);
                        _log.Error("", x);
                        throw x;
                }

                portalProcess ??= portal.GetCurrentProcess();
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // If the constructor or Attach threw, portal is still null and nothing is
                // disposed. A portal that was already obtained is released before the wrapped
                // exception leaves the method.
                portal?.Dispose();
                // Engineering failures are turned into OpennessAccessException carrying only the
                // trimmed message. Any other exception type passes through unwrapped.
                var x = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", x);
                throw x;
            }

            // The raw portal is exposed to callers only through the contract-level Portal wrapper.
            var siemensPortal = new Portal(portal);
            _log.Info("TIA Portal started successfully");
            return siemensPortal;
        }

        [SecuritySafeCritical]
        public IPortal AttachToPortal(PortalMode portalMode)
        {
            // Unlike OpenPortal, this method never starts a portal. It only attaches to a process
            // that already exists, and for the specific modes it accepts a process even if a
            // project is open.
            _log.Info("Try to attach to the running TIA Portal instance.., please acknowledge the security dialog.");

            TiaPortalProcess portalProcess = null;
            TiaPortal portal = null;

            try
            {
                switch (portalMode)
                {
                    case PortalMode.WithUserInterface:
                        _log.Debug("With user interface");
                        portalProcess = TiaPortal.GetProcesses().FirstOrDefault(e => e.Mode == TiaPortalMode.WithUserInterface);
                        break;
                    case PortalMode.WithoutUserInterface:
                        _log.Debug("Without user interface");
                        portalProcess = TiaPortal.GetProcesses().FirstOrDefault(e => e.Mode == TiaPortalMode.WithoutUserInterface);
                        break;
                    case PortalMode.AnyUserInterface:
                        _log.Debug("Search for any instances");
                        // For AnyUserInterface the fallback order is: headless with no project,
                        // then UI with no project, then any UI instance, then any headless
                        // instance. Example: if only a UI portal and a headless portal exist, both
                        // with projects, the first two queries yield null and the third picks the
                        // UI portal. Each step calls GetProcesses again.
                        var primaryProcess = TiaPortal.GetProcesses().FirstOrDefault(e=>e.Mode==TiaPortalMode.WithoutUserInterface && e.ProjectPath==null);
                        primaryProcess ??= TiaPortal.GetProcesses().FirstOrDefault(e => e.Mode == TiaPortalMode.WithUserInterface && e.ProjectPath == null);
                        primaryProcess ??= TiaPortal.GetProcesses().FirstOrDefault(e => e.Mode == TiaPortalMode.WithUserInterface);
                        primaryProcess ??= TiaPortal.GetProcesses().FirstOrDefault(e => e.Mode == TiaPortalMode.WithoutUserInterface);
                        portalProcess = primaryProcess;
                        break;
                    default:
                        var x = new ArgumentOutOfRangeException(nameof(portalMode), portalMode, null);
                        _log.Error("", x);
                        throw x;
                }

                if (portalProcess != null)
                {
                    portal = portalProcess.Attach();
                }
                else
                {
                    _log.Error("Failed, no TIA instances found");
                    // A missing instance is reported as null rather than as an exception, so
                    // callers must check the result.
                    return null;
                }
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // Same cleanup and wrapping as in OpenPortal: Attach is the only call here that
                // can throw an engineering exception, so portal is normally null at this point.
                portal?.Dispose();
                var x = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", x);
                throw x;
            }

            var siemensPortal = new Portal(portal);
            _log.Info("Successfully attached to TIA Portal");
            return siemensPortal;
        }

        [SecuritySafeCritical]
        public IProject OpenAttachProject(string projectFilePath, PortalMode portalMode = PortalMode.WithoutUserInterface, bool serverProjectView = false)
        {
            _log.Info($"Start opening project '{projectFilePath}', please acknowledge the security dialog.");
            // Validation happens after the log line, so a blank path is still logged before
            // ArgumentNullException is thrown.
            if (string.IsNullOrWhiteSpace(projectFilePath)) throw new ArgumentNullException(nameof(projectFilePath));

            TiaPortal tiaPortal = null;
            ProjectBase project = null;
            LocalSession localSession = null;

            // Credentials are cleared first so that a previous call's credentials are not reused.
            // If credentials were registered through SetUmacCredentials, a copy is kept for
            // OnAuthentication.
            _umacCredentials = null;
            if (UmacCredentialsSetter.CredentialsAreSet)
            {
                _umacCredentials = UmacCredentialsSetter.GetCredentials();
                _log.Debug("UMAC credentials are set");
            }

            // FileInfo resolves a relative path against the current directory, and existence is
            // checked on that full path.
            var projectFile = new FileInfo(projectFilePath);
            if (!File.Exists(projectFile.FullName))
            {
                throw new FileNotFoundException(null, projectFilePath);
            }

            // The extension is matched by prefix and case-insensitively, so any extension
            // beginning with .ap or .als is accepted, for example '.AP1' or '.als9'. A file named
            // 'x.zip' fails with NotSupportedException before any portal is touched.
            if (!(projectFile.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase) ||
                  projectFile.Extension.StartsWith(".als", StringComparison.OrdinalIgnoreCase)))
            {
                throw new NotSupportedException("The file type is not supported.");
            }

            // The preferred mode is used only when a new portal has to be started.
            // AnyUserInterface falls into the headless branch.
            TiaPortalMode preferredPortalMode;
            if (portalMode == PortalMode.WithUserInterface)
            {
                preferredPortalMode = TiaPortalMode.WithUserInterface;
            }
            else
            {
                // also use preferred portal mode if portal mode is AnyUserInterface
                preferredPortalMode = TiaPortalMode.WithoutUserInterface;
            }
            
            _log.Debug($"Preferred portal mode: {preferredPortalMode}");

            // Lookup order: first a running portal that already has this exact file or its local
            // session open, then an idle portal matching the mode, and only then a newly started
            // portal.
            try
            {
                // Check running portals
                foreach (var process in TiaPortal.GetProcesses())
                {
                    // Already opened project, same path
                    if (process.ProjectPath?.FullName.ToLower() == projectFile.FullName.ToLower())
                    {
                        // Exact match on the full path, made case-insensitive by lowering both
                        // sides. The portal's first project is taken as the requested one.
                        tiaPortal = process.Attach();
                        project = tiaPortal.Projects.First();
                        _log.Debug("Attach to already open project");
                        break;
                    }
                    
                    // in case the process is local session, the ProjectPath is the path to the session-project
                    // we have to check the parent directory and add the project file to it
                    if (process.ProjectPath?.Directory?.FullName != null &&
                        Path.GetFullPath(Path.Combine(process.ProjectPath.Directory.FullName,@"..",Path.GetFileName(projectFilePath))).ToLower() == projectFilePath.ToLower())
                    {
                        // A local-session project lives one directory below the session file.
                        // Example: ProjectPath D:\work\sess\p.als gives directory D:\work\sess;
                        // adding '..' and the requested file name 'plant.als' yields
                        // D:\work\plant.als. This is compared with projectFilePath exactly as
                        // passed, so only an absolute path in the same form matches.
                        tiaPortal = process.Attach();
                        // The project file is already open, we have to identify the project
                        // identify the local session with the same path

                        foreach (var ls in tiaPortal.LocalSessions)
                        {
                            // The session whose project path equals the process's ProjectPath is
                            // chosen, and this comparison is case-sensitive. If none matches,
                            // project stays null while tiaPortal remains attached, and the later
                            // steps open the file in that portal.
                            if (ls.Project.Path.FullName == process.ProjectPath?.FullName)
                            {
                                _log.Debug("Attaching to already running local session");
                                localSession = ls;
                                project = ls.Project;
                                break;
                            }
                        }

                        // The search stops once the parent-directory test matches, whether or not
                        // a session was found.
                        break;
                    }


                    if (project!=null)
                        break;
                }

                // One more pass through to find portals without projects that meet required filter
                if (project == null)
                {
                    // Check running portals
                    foreach (var process in TiaPortal.GetProcesses())
                    {
                        // Project is not yet open
                        if (process.ProjectPath == null)
                        {
                            // The second pass considers only portals with no project open. The
                            // default branch never launches, so an unknown mode skips reuse and
                            // leads to a new portal being started.
                            var launch = false;
                            switch (portalMode)
                            {
                                case PortalMode.WithUserInterface:
                                    launch = process.Mode == TiaPortalMode.WithUserInterface;
                                    break;
                                case PortalMode.WithoutUserInterface:
                                    launch = process.Mode == TiaPortalMode.WithoutUserInterface;
                                    break;
                                case PortalMode.AnyUserInterface:
                                    launch = true; // Just take first one we find
                                    break;
                                default:
                                    launch = false;
                                    break;
                            }
                            // Take the first instance that is not running a project
                            if (launch)
                            {
                                _log.Debug("Attach to already running TIA Portal instance");
                                tiaPortal = process.Attach();
                                // Only portals attached here or started below are subscribed to
                                // OnAuthentication. Portals attached in the first pass are not
                                // subscribed.
                                tiaPortal.Authentication += OnAuthentication;
                                break;
                            }
                           
                        }
                    }
                    
                    // No idle portal matched, so a new portal is started in the preferred mode
                    // with the authentication handler attached.
                    if (tiaPortal == null)
                    {
                        // Still not found any open portals, start a new one
                        if (preferredPortalMode == TiaPortalMode.WithUserInterface)
                        {
                            _log.Debug("Start TIA Portal with user interface");
                        }
                        else
                        {
                            _log.Debug("Start TIA Portal without user interface");
                        }
                        
                        tiaPortal = new TiaPortal(preferredPortalMode);
                        tiaPortal.Authentication += OnAuthentication;
                        
                        // The new portal is checked for a primary project, first among plain
                        // projects and then among local sessions.
                        project = tiaPortal.Projects.FirstOrDefault(e => e.IsPrimary);

                        if (project == null)
                        {
                            // Check primary portal if possible
                            localSession = tiaPortal.LocalSessions.FirstOrDefault(e => e.Project.IsPrimary);
                            if (localSession != null)
                                project=localSession.Project;
                        }

                        if (project == null)
                        {
                            // No project open yet, do it
                            _log.Debug($"Open project with upgrade {projectFile}");
                            if (projectFile.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase))
                            {
                                // Archive-style .ap files are opened through OpenWithUpgrade,
                                // which calls UmacDelegate whenever protected-project credentials
                                // are needed.
                                project = tiaPortal.Projects.OpenWithUpgrade(projectFile, UmacDelegate);
                            }
                            else
                            {
                                // Any other accepted extension is opened as a local session.
                                // serverProjectView chooses the server project view instead of the
                                // normal session.
                                localSession = serverProjectView
                                    ? tiaPortal.LocalSessions.OpenServerProject(projectFile)
                                    : tiaPortal.LocalSessions.Open(projectFile); 
                                project = localSession.Project;
                            }
                        }
                        // Project is open but differs from the one to be opened
                        else if (project.Path.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase)
                            ? !project.Path.FullName.Equals(projectFile.FullName, StringComparison.OrdinalIgnoreCase)
                            : !project.Path.ToLocalSessionFileInfo(true).FullName.Equals(projectFile.FullName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Close open project and open required one
                            _log.Debug("Close unmodified project");
                            // This branch runs when the primary project's file differs from the
                            // requested one; a session project is compared through its local
                            // session file. A session is closed when one exists, otherwise the
                            // plain project is closed, and a modified project stops the process.
                            if (localSession != null)
                            {
                                if (localSession.Project.IsModified)
                                {
                                    // An unsaved project is never closed here. The
                                    // NotSupportedException is wrapped by the catch-all below,
                                    // which also disposes the portal.
                                    throw new NotSupportedException("An unsaved project is still open.");
                                }
                                localSession.Close();    
                            }
                            else
                            {
                                if (project.IsModified)
                                {
                                    throw new NotSupportedException("An unsaved project is still open.");
                                }

                                ((Siemens.Engineering.Project)project).Close();
                            }
                            // After closing the other project, the requested file is opened with
                            // the same extension rule as in the first open path.
                            _log.Debug($"Open project with upgrade {projectFile}");
                            if (projectFile.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase))
                            {
                                project = tiaPortal.Projects.OpenWithUpgrade(projectFile, UmacDelegate);
                            }
                            else
                            {
                                // As in the first open path, serverProjectView selects the
                                // server project view.
                                localSession = serverProjectView
                                    ? tiaPortal.LocalSessions.OpenServerProject(projectFile)
                                    : tiaPortal.LocalSessions.Open(projectFile);
                                project = localSession.Project;
                            }
                        }
                    }
                }

                // Still not open
                if (project == null)
                {
                    // Reached when an existing portal was attached but holds no matching project:
                    // either an idle portal from the second pass, or a first-pass local-session
                    // match with no session found.
                    if (projectFile.Extension.StartsWith(".ap", StringComparison.OrdinalIgnoreCase))
                    {
                        _log.Debug("Open project with upgrade");
                        project = tiaPortal.Projects.OpenWithUpgrade(projectFile, UmacDelegate);
                    }
                    else
                    {
                        _log.Debug("Open project from local session");
                        localSession = serverProjectView
                            ? tiaPortal.LocalSessions.OpenServerProject(projectFile)
                            : tiaPortal.LocalSessions.Open(projectFile);
                        project = localSession.Project;
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike the other methods, this catch wraps every exception, including argument
                // and unsaved-project errors. It also disposes whichever portal was attached or
                // started.
                tiaPortal?.Dispose();
                var x = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", x);
                throw x;
            }

            // Reached when every path above ends without a project, for example when an open call
            // returns null instead of throwing.
            if (project == null)
            {
                var x = new OpennessAccessException("The TIA Portal project is not supported. Are TIA Portal packages, hardware support packages, GSD files, or licenses missing?");
                _log.Error("", x);
                throw x;
            }
            // localSession is null for projects opened directly and set for session projects, so
            // the wrapper receives both and can tell the two cases apart.
            var siemensProject = new Project(localSession, project);
            _log.Info($"Project opened successfully: {projectFile.Name}");
            return siemensProject;
        }

        public void SetUmacCredentials(string userName, string userPassword, UmacUserMode userType)
        {
            try
            {
                _log.Info("Start setting UMAC credentials for user: " + userName);
                // Stores the credentials globally in UmacCredentialsSetter, where a later
                // OpenAttachProject and UmacDelegate pick them up.
                UmacCredentialsSetter.SetCredentials(userName, userPassword, userType);
                _log.Info("Finished setting UMAC credentials");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // Only engineering exceptions are wrapped; argument or other errors from the
                // setter propagate as they are.
                var x = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", x);
                throw x;
            }
        }

        public string EncryptUmacUmcConfig(string umacConfigPath, string secret, string secretEnvValueName)
        {
            string result = null;
            try
            {
                _log.Info("Start encrypting UMC/UMAC configuration");
                // A non-empty secret parameter always wins. The environment variable is consulted
                // only when the parameter is null or empty.
                string userSecret = null;

                // The environment variable is read only when no secret is passed; a passed
                // secret takes precedence.
                if (string.IsNullOrEmpty(secret) && !string.IsNullOrEmpty(secretEnvValueName))
                {
                    _log.Debug("Read secret from environment variable: " + secretEnvValueName);
                    var envValue = Environment.GetEnvironmentVariable(secretEnvValueName);
                    if(string.IsNullOrEmpty(envValue))
                    {
                        // An unset or empty variable is only logged here; the missing secret is
                        // rejected a few lines below.
                        _log.Error("No value found in " + secretEnvValueName);
                    }
                    else
                    {
                        userSecret = envValue;
                    }
                }
                if (!string.IsNullOrEmpty(secret))
                {
                    _log.Debug("Set secret from parameter");
                    userSecret = secret;
                }

                // Example: secret is empty and the variable name is set but the variable is
                // undefined, so userSecret stays null and OpennessAccessException is thrown. This
                // exception is not an engineering exception, so the catch filter lets it through
                // unwrapped.
                if (userSecret == null)
                {
                    var x = new OpennessAccessException("No secret provided");
                    _log.Error("", x);
                    throw x;
                }

                // The path is validated only after the secret, so a missing secret is reported
                // first even when the path is also invalid.
                if (string.IsNullOrWhiteSpace(umacConfigPath))
                    throw new ArgumentNullException(nameof(umacConfigPath));
                if (!File.Exists(umacConfigPath))
                    throw new FileNotFoundException(null, umacConfigPath);
                // The encrypted configuration returned by CryptoHelper is the method's result;
                // null is returned only if an exception is thrown.
                result = CryptoHelper.EncryptConfig(umacConfigPath, userSecret);
                _log.Info("Finished encrypting UMC/UMAC configuration");


            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var x = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", x);
                throw x;
            }

            return result;
        }

        public void SetUmacCredentialsByConfig(string umacConfigPath, UmacUserMode userType, string secret, string secretEnvValueName)
        {
            try
            {
                _log.Info("Start setting UMAC credentials from configuration file");
                // Unlike EncryptUmacUmcConfig, a missing secret is not an error by itself; it only
                // fails when the configuration turns out to be encrypted.
                string userSecret = null;

                // Same choice of secret source as in EncryptUmacUmcConfig. Here a missing secret
                // is tolerated as long as the config is not encrypted.
                if (string.IsNullOrEmpty(secret) && !string.IsNullOrEmpty(secretEnvValueName))
                {
                    _log.Debug("Read secret from environment variable: " + secretEnvValueName);
                    var envValue = Environment.GetEnvironmentVariable(secretEnvValueName);
                    if(string.IsNullOrEmpty(envValue))
                    {
                        _log.Error("No value found in " + secretEnvValueName);
                    }
                    else
                    {
                        userSecret = envValue;
                    }

                }
                if (!string.IsNullOrEmpty(secret))
                {
                    _log.Debug("Set secret from parameter");
                    userSecret = secret;

                }

                if (string.IsNullOrWhiteSpace(umacConfigPath))
                    throw new ArgumentNullException(nameof(umacConfigPath));
                if (!File.Exists(umacConfigPath))
                    throw new FileNotFoundException(null, umacConfigPath);
                _log.Debug("Read config file: " + umacConfigPath);
                // The user name is always taken as stored. The password is used as stored unless
                // an encryption section with a hashed secret is present.
                var configData = BasicHelper.ReadJson<UmcUmacConfiguration>(umacConfigPath);
                var username = configData.GeneralSettings.ProjectProtectorUsername;

                var password = configData.GeneralSettings.ProjectProtectorPassword;

                // A non-empty HashedSecret marks the stored password as encrypted. Without that
                // section, the plain password from the file is used.
                if (!string.IsNullOrEmpty(configData.EncryptionConfiguration?.HashedSecret))
                {
                    if (string.IsNullOrEmpty(userSecret))
                    {
                        _log.Error("Configuration is encrypted but no secret provided!");
                        throw new Exception("Configuration is encrypted but no secret provided!");
                    }
                    // The supplied secret is hashed with the stored salt and compared with the
                    // stored hash. Only on a match is the password decrypted using the salt,
                    // initialization vector and secret.
                    var secretHash = CryptoHelper.HashSecret(userSecret, configData.EncryptionConfiguration.Salt);

                    if (secretHash == configData.EncryptionConfiguration.HashedSecret)
                    {
                        if (secretHash == configData.EncryptionConfiguration.HashedSecret)
                        {
                            password = CryptoHelper.Decrypt(configData.EncryptionConfiguration.Salt,
                                configData.EncryptionConfiguration.InitializationVector, userSecret,
                                configData.GeneralSettings.ProjectProtectorPassword);
                            _log.Debug("Configuration decrypted successfully");
                        }
                    }
                    else
                    {
                        _log.Error("Secrets does not match");
                        // A wrong secret throws a plain Exception. The catch filter accepts only
                        // engineering exceptions, so it reaches the caller unwrapped.
                        throw new Exception("Configuration is encrypted but provided secret does not match!");
                    }
                }

                _log.Debug("Set credentials for user: " + username);
                // Credentials loaded from the file end up in the same global store as those from
                // SetUmacCredentials and replace them.
                UmacCredentialsSetter.SetCredentials(username, password, userType);
                _log.Info("Finished setting UMAC credentials from configuration file");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var x = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", x);
                throw x;
            }
        }

        public void SetLogPath(string logFileFullPath)
        {
            // A null or empty path is ignored silently and the current log directory stays in use.
            if (!string.IsNullOrEmpty(logFileFullPath))
                Logger.ChangeLogDirectory(logFileFullPath);
        }

        public void DisableConsoleAppenders()
        {
            // Passes straight through to Logger, so the change affects console output for all
            // logging in the process.
            Logger.DisableConsoleAppenders();
        }

        public void EnableConsoleAppenders()
        {
            Logger.EnableConsoleAppenders();
        }

        /// <summary>
        /// Fills the portal's authentication request from credentials captured in
        /// OpenAttachProject. Without credentials, only the authentication type is set.
        /// </summary>
        private void OnAuthentication(object sender, AuthenticationEventArgs e)
        {
            // Credentials are copied into the request only when OpenAttachProject found some
            // registered.
            if (_umacCredentials != null)
            {
                e.UmacCredentials.Name = _umacCredentials.UserName;
                e.UmacCredentials.SetPassword(_umacCredentials.Password);

                // UserMode values other than Global, including unknown ones, map to a local UMAC
                // user.
                switch (_umacCredentials.UserMode)
                {
                    case UmacUserMode.Local:
                        e.UmacCredentials.Type = UmacUserType.Local;
                        break;
                    case UmacUserMode.Global:
                        e.UmacCredentials.Type = UmacUserType.Global;
                        break;
                    default:
                        e.UmacCredentials.Type = UmacUserType.Local;
                        break;
                }
            }

            // The authentication provider is always forced to Windows authentication, whether or
            // not UMAC credentials were filled in above.
            e.AuthenticationTypeProvider = AuthenticationTypeProvider.ForceWindowsAuthentication;
        }

        private void UmacDelegate(UmacCredentials umacCredentials)
        {
            // Callback for OpenWithUpgrade. Registered credentials take priority; otherwise three
            // environment variables are tried; if neither source applies, the request is left as
            // it came in.
            var pw = new SecureString();
            var un = "";
            var type = "";
            if (umacCredentials != null)
            {
                // Set credentials defined by the user in OpennessStudio
                if (UmacCredentialsSetter.CredentialsAreSet)
                {
                    // Refreshing _umacCredentials here keeps OnAuthentication in step with the
                    // credentials handed to the upgrade.
                    _umacCredentials = UmacCredentialsSetter.GetCredentials();
                    umacCredentials.Name = _umacCredentials.UserName;
                    umacCredentials.SetPassword(_umacCredentials.Password);

                    switch (_umacCredentials.UserMode)
                    {
                        case UmacUserMode.Local:
                            umacCredentials.Type = UmacUserType.Local;
                            break;
                        case UmacUserMode.Global:
                            umacCredentials.Type = UmacUserType.Global;
                            break;
                        default:
                            umacCredentials.Type = UmacUserType.Local;
                            break;
                    }
                    return;
                }

                try
                {
                    // All three variables must be non-empty. If any one is missing, the method
                    // returns without touching the request.
                    un = Environment.GetEnvironmentVariable("UPGRADER_P_UN");
                    var pwEncoded = Environment.GetEnvironmentVariable("UPGRADER_P_PW");
                    type = Environment.GetEnvironmentVariable("UPGRADER_P_TYPE");
                    if (string.IsNullOrEmpty(pwEncoded) || 
                        string.IsNullOrEmpty(un) || 
                        string.IsNullOrEmpty(type))
                    {
                        return; // We didn't set env variables
                    }

                    // The password variable holds Base64 text that is decoded into a SecureString.
                    pw = BasicHelper.DecodeBase64String(pwEncoded);
                    _log.Debug("Found credentials for the user: " + un+ " with type: "+type);
                }
                catch (Exception ex)
                {
                    // A failure while reading or decoding is only logged. Execution continues with
                    // whatever values were read before the failure.
                    _log.Error("Problem retrieving credentials for the project security " + ex.Message);
                }

                // updater.exe won't want any environment variables, exit delegate leaving credentials as-is
                if (string.IsNullOrEmpty(un) && pw.Length == 0 && string.IsNullOrEmpty(type))
                {
                    umacCredentials = null;
                }
                // The comparison is exact and case-sensitive: only "Global" selects a global user,
                // so "global" or any other value gives a local user.
                if(type=="Global")
                    umacCredentials.Type = UmacUserType.Global;
                else
                    umacCredentials.Type = UmacUserType.Local;
                
                umacCredentials.Name = un;
                umacCredentials.SetPassword(pw);
            }
        }

        public void SetLogLevel(ConsoleLogLevel consoleLogLevel)
        {
            // Delegates to Logger, which applies the console level to all logging in the process.
            Logger.SetLogLevel(consoleLogLevel);
        }
    }
}
