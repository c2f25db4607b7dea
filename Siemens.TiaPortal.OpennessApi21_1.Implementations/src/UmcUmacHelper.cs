/*
 * Exports the user-management configuration of a project to a JSON file and imports such a file
 * back into a project. The configuration covers custom roles with their engineering and per-device
 * rights, project users, UMC user groups and UMC users. Export walks the configurator collections,
 * fills one UmcUmacConfiguration object and writes it once. Import reads that object, verifies an
 * optional secret, optionally deletes existing entries, tries to protect the project, then creates
 * custom device function rights, custom roles, project users, UMC groups and UMC users in that
 * order, with later steps looking up what earlier steps created. Instance fields carry the
 * verified secret and the UMC server credentials between these steps, and EngineeringException or
 * NonRecoverableException is rethrown as OpennessAccessException.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.Umac;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig;
using Siemens.TiaPortal.OpennessContracts.Models.UMAC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations;

/// <summary>
/// Holds one configurator pair, one project and one device map for its lifetime. Import sets the
/// encryption flag, the secret and the server credentials on the instance, and later calls on the
/// same instance do not reset them.
/// </summary>
public class UmcUmacHelper
{
    /// <summary>
    /// The UMAC configurator supplies the project's roles, users, groups and rights; the UMC server
    /// configurator supplies the server used to fetch UMC groups and users during import.
    /// </summary>
    private readonly UmacConfigurator _umacConfigurator;
    private readonly UmcServerConfigurator _umcServerConfigurator;
    /// <summary>
    /// Used only to protect the project during import.
    /// </summary>
    private readonly ProjectBase _tiaProject;
    /// <summary>
    /// Maps the device name used as a key in the JSON file to its UmacDevice. Export writes one
    /// entry per key for each custom role, and import resolves named devices and the "*" wildcard
    /// only against these keys.
    /// </summary>
    private readonly Dictionary<string, UmacDevice> _umacDevices;
    /// <summary>
    /// Most lookups below log an error here and return null rather than throw, so the log is where
    /// missing names show up.
    /// </summary>
    private ILog _log = LogManager.GetLogger(typeof(UmcUmacHelper));

    /// <summary>
    /// Set together by GetUmcServerCredentials, and only when both a username and a non-empty
    /// password are configured; GetUmcServer refuses to run while either is null.
    /// </summary>
    private string? _umcServerUsername;
    private SecureString? _umcServerPassword;

    /// <summary>
    /// Set together with _secret, and only after the supplied secret, hashed with the file's salt,
    /// matches the stored hash. While it is true, project user and protector passwords are
    /// decrypted with _secret before use.
    /// </summary>
    private bool _encrypted;
    private string _secret;

    /// <summary>
    /// This constructor is the only one that sets the device map; with the other one, the device
    /// map is empty.
    /// </summary>
    public UmcUmacHelper(UmacConfigurator umacConfigurator, UmcServerConfigurator umcServerConfigurator, ProjectBase tiaProject, Dictionary<string, UmacDevice> umacDevices)
    {
        _umacConfigurator = umacConfigurator ?? throw new ArgumentNullException(nameof(umacConfigurator));
        _umcServerConfigurator = umcServerConfigurator ?? throw new ArgumentNullException(nameof(umcServerConfigurator));
        // The caller's dictionary is kept by reference, so changes the caller makes to it later
        // are seen here.
        _umacDevices = umacDevices ?? throw new ArgumentNullException(nameof(umacDevices));
        _tiaProject = tiaProject ?? throw new ArgumentNullException(nameof(tiaProject));
    }

    /// <summary>
    /// Without a device map an empty one is used, so no device rights are exported or assigned on
    /// import.
    /// </summary>
    public UmcUmacHelper(UmacConfigurator umacConfigurator, UmcServerConfigurator umcServerConfigurator, ProjectBase tiaProject)
    {
        _umacConfigurator = umacConfigurator ?? throw new ArgumentNullException(nameof(umacConfigurator));
        _umacDevices = new Dictionary<string, UmacDevice>();
        _umcServerConfigurator = umcServerConfigurator ?? throw new ArgumentNullException(nameof(umcServerConfigurator));
        _tiaProject = tiaProject ?? throw new ArgumentNullException(nameof(tiaProject));
    }

    /// <summary>
    /// Builds the whole configuration in memory and writes the file only at the end, so a failure
    /// before WriteJson leaves no file written by this call. Passwords are never exported: every
    /// project user is written with an empty Password.
    /// </summary>
    public void Export(string filePath)
    {
        try
        {
            _log.Info("Start exporting UMC and UMAC configuration of the TIA Portal project");

            var umcUmacConfiguration = new UmcUmacConfiguration();
            var exportedRoles = 0;
            var exportedUsers = 0;
            var exportedUmcGroups = 0;
            var exportedUmcUsers = 0;

            // Each custom role entry lists its engineering right identifiers and, for every device
            // in the map, the rights assigned on that device; a device with no assigned rights
            // still gets an empty entry.
            foreach (var customRole in _umacConfigurator.CustomRoles)
            {
                var roleConfig = new ImportConfigDefinition.CustomRoleDefinition();

                foreach (var engineeringFunctionRight in customRole.AssignedEngineeringRights)
                {
                    roleConfig.EngineeringFunctionRights.Add(engineeringFunctionRight.Identifier);
                    _log.Debug($"  Engineering right '{engineeringFunctionRight.Identifier}' added to custom role '{customRole.Identifier}'");
                }

                foreach (var umacDevice in _umacDevices)
                {
                    var umacDeviceFunctionRights = new ImportConfigDefinition.UmacDeviceFunctionRights();

                    foreach (var deviceFunctionRight in customRole.GetAssignedDeviceFunctionRights(umacDevice.Value))
                    {
                        umacDeviceFunctionRights.AssignedDeviceFunctionRights.Add(deviceFunctionRight.Identifier);
                        _log.Debug($"  Device function right '{deviceFunctionRight.Identifier}' added for device '{umacDevice.Key}' on role '{customRole.Identifier}'");

                        // Only custom device rights are collected into the top-level
                        // CustomDeviceFunctionRights section, once per identifier. If two roles
                        // use the same custom right, the first one seen supplies its comment and
                        // group.
                        if (deviceFunctionRight is CustomDeviceFunctionRight cdfr && !umcUmacConfiguration.ImportConfig.CustomDeviceFunctionRights.ContainsKey(deviceFunctionRight.Identifier))
                        {
                            var customDeviceFunctionRight = new ImportConfigDefinition.DeviceFunctionRuntimeRight
                            {
                                Comment = cdfr.Comment,
                                Group = cdfr.Group,
                            };
                            umcUmacConfiguration.ImportConfig.CustomDeviceFunctionRights.Add(cdfr.Identifier, customDeviceFunctionRight);
                        }
                    }

                    // The device's parent decides the section. For example, a device whose parent
                    // is classified as PLC goes under PLCs, HMI goes under HMIs, and any other
                    // type goes under Devices; import reads these same three sections back with
                    // the matching DeviceType.
                    switch (BasicHelper.GetTypeOfDevice(umacDevice.Value.Parent as Siemens.Engineering.HW.Device))
                    {
                        case DeviceType.PLC:
                            roleConfig.DeviceFunctionRights.PLCs.Add(umacDevice.Key, umacDeviceFunctionRights);
                            break;
                        case DeviceType.HMI:
                            roleConfig.DeviceFunctionRights.HMIs.Add(umacDevice.Key, umacDeviceFunctionRights);
                            break;
                        default:
                            roleConfig.DeviceFunctionRights.Devices.Add(umacDevice.Key, umacDeviceFunctionRights);
                            break;
                    }
                }

                roleConfig.Comment = customRole.Comment;
                umcUmacConfiguration.ImportConfig.CustomRoles.Add(customRole.Identifier, roleConfig);
                _log.Debug($"Exported custom role '{customRole.Identifier}'");
                exportedRoles++;
            }

            foreach (var projectUser in _umacConfigurator.ProjectUsers)
            {
                // The Anonymous user is exported only while it is active, so an inactive one is
                // absent from the file and an import of that file will not activate it.
                if (projectUser.Name == "Anonymous" && !AnonymousUserIsActive())
                {
                    _log.Debug("Skip export Anonymous project user, is not active");
                    continue;
                }

                // On import, an empty password produces a warning and the user is created with an
                // empty SecureString.
                var userConfig = new ImportConfigDefinition.ProjectUserDefinition
                {
                    Password = ""
                };

                foreach (var role in projectUser.Roles)
                {
                    userConfig.Roles.Add(role.Identifier);
                    _log.Debug($"  Role '{role.Identifier}' added to project user '{projectUser.Name}'");
                }

                userConfig.Comment = projectUser.Comment;
                userConfig.IsRuntimeSessionTimeoutActive = projectUser.IsRuntimeSessionTimeoutActive;
                userConfig.SessionTimeOut = projectUser.SessionTimeOut;
                umcUmacConfiguration.ImportConfig.ProjectUsers.Add(projectUser.Name, userConfig);
                _log.Debug($"Exported project user '{projectUser.Name}'");
                exportedUsers++;
            }

            // UMC user groups and UMC users are exported only by name with their role identifiers;
            // import fetches the rest of their data from the UMC server.
            foreach (var umcUserGroup in _umacConfigurator.UmcUserGroups)
            {
                var umcUserGroupConfig = new ImportConfigDefinition.UmcUserGroupDefinition();

                foreach (var role in umcUserGroup.Roles)
                {
                    umcUserGroupConfig.Roles.Add(role.Identifier);
                    _log.Debug($"  Role '{role.Identifier}' added to UMC user group '{umcUserGroup.Name}'");
                }

                umcUmacConfiguration.ImportConfig.UmcUserGroups.Add(umcUserGroup.Name, umcUserGroupConfig);
                _log.Debug($"Exported UMC user group '{umcUserGroup.Name}'");
                exportedUmcGroups++;
            }

            foreach (var umcUser in _umacConfigurator.UmcUsers)
            {
                var umcUserConfig = new ImportConfigDefinition.UmcUserDefinition();

                foreach (var role in umcUser.Roles)
                {
                    umcUserConfig.Roles.Add(role.Identifier);
                    _log.Debug($"  Role '{role.Identifier}' added to UMC user '{umcUser.Name}'");
                }

                umcUmacConfiguration.ImportConfig.UmcUsers.Add(umcUser.Name, umcUserConfig);
                _log.Debug($"Exported UMC user '{umcUser.Name}'");
                exportedUmcUsers++;
            }

            BasicHelper.WriteJson(filePath, umcUmacConfiguration);
            _log.Info($"Finished exporting UMC/UMAC configuration — {exportedRoles} custom role(s), {exportedUsers} project user(s), {exportedUmcGroups} UMC user group(s), {exportedUmcUsers} UMC user(s)");
        }
        catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
        {
            // Only these two exception types are wrapped, with the message trimmed; any other
            // exception leaves Export unchanged.
            var ex2 = new OpennessAccessException(ex.Message?.Trim());
            _log.Error("", ex2);
            throw ex2;
        }
    }

    /// <summary>
    /// The steps run in a fixed order: secret check, optional deletion, protection, custom device
    /// rights, custom roles, project users, UMC groups, UMC users. Later steps find objects made by
    /// earlier ones; for example, roles assigned to users are looked up among system and custom
    /// roles. When secret is null or empty, only an unencrypted file can be imported.
    /// </summary>
    public void Import(string importUmcUmacConfigFile, string secret = null)
    {
        try
        {
            _log.Info("Start importing UMC and UMAC configuration of the TIA Portal project");
            // The counts below treat a missing section as zero, so the import step for that
            // section is skipped.
            var umacConfiguration = BasicHelper.ReadJson<UmcUmacConfiguration>(importUmcUmacConfigFile);

            var customRoleCount = umacConfiguration.ImportConfig.CustomRoles?.Count ?? 0;
            var projectUserCount = umacConfiguration.ImportConfig.ProjectUsers?.Count ?? 0;
            var umcUserGroupCount = umacConfiguration.ImportConfig.UmcUserGroups?.Count ?? 0;
            var umcUserCount = umacConfiguration.ImportConfig.UmcUsers?.Count ?? 0;
            var customDeviceRuntimeRightsCount = umacConfiguration.ImportConfig.CustomDeviceFunctionRights?.Count ?? 0;
            _log.Debug($"Configuration parsed — {customRoleCount} custom role(s), {projectUserCount} project user(s), {umcUserGroupCount} UMC user group(s), {umcUserCount} UMC user(s), {customDeviceRuntimeRightsCount} custom device function right(s)");

            // A file counts as encrypted only when HashedSecret is non-empty. The supplied secret
            // is hashed with the file's salt and compared by string equality with the stored hash.
            // Both failure cases throw a plain Exception, which the catch below does not wrap.
            if (!string.IsNullOrEmpty(umacConfiguration.EncryptionConfiguration?.HashedSecret))
            {
                if (string.IsNullOrEmpty(secret))
                {
                    _log.Error("Configuration is encrypted but no secret provided!");
                    throw new Exception("Configuration is encrypted but no secret provided!");
                }

                var hashedSecret = CryptoHelper.HashSecret(secret, umacConfiguration.EncryptionConfiguration.Salt);
                if (hashedSecret == umacConfiguration.EncryptionConfiguration.HashedSecret)
                {
                    // These must be set before ProtectProject and ImportProjectUsers run, because
                    // both decrypt passwords only when _encrypted is true.
                    _encrypted = true;
                    _secret = secret;
                    _log.Debug("Encryption secret verified successfully");
                }
                else
                {
                    _log.Error("Secrets does not match");
                    throw new Exception("Configuration is encrypted but provided secret does not match!");
                }
            }

            var deleteProjectUsers = umacConfiguration.GeneralSettings.DeleteProjectUsersBeforeImporting;
            var deleteUmcUserGroups = umacConfiguration.GeneralSettings.DeleteUmcUserGroupsBeforeImporting;
            var deleteCustomRoles = umacConfiguration.GeneralSettings.DeleteCustomRolesBeforeImporting;
            var deleteUmcUsers = umacConfiguration.GeneralSettings.DeleteUmcUsersBeforeImporting;
            _log.Debug($"General settings — DeleteProjectUsers={deleteProjectUsers}, DeleteUmcUserGroups={deleteUmcUserGroups}, DeleteCustomRoles={deleteCustomRoles}, DeleteUmcUsers={deleteUmcUsers}, OverwriteConfiguration={umacConfiguration.GeneralSettings.OverwriteConfiguration}");

            // Deletion runs before protection and creation. An entry deleted here is then
            // recreated from the file instead of being skipped as existing, even with overwrite
            // off.
            if (deleteProjectUsers || deleteUmcUserGroups || deleteCustomRoles || deleteUmcUsers)
            {
                DeleteConfigurationFromSingleTiaProject(
                    umacConfiguration.GeneralSettings.ProjectProtectorUsername,
                    deleteProjectUsers,
                    deleteUmcUserGroups,
                    deleteCustomRoles,
                    deleteUmcUsers);
            }

            // protectionApplied is true only when this call protected the project.
            // ImportProjectUsers uses it to update the protector user instead of skipping that
            // user as already existing.
            var protectionApplied = ProtectProject(umacConfiguration);

            // Custom device function rights are created before custom roles, which may assign
            // device rights by identifier.
            if (customDeviceRuntimeRightsCount > 0)
            {
                _log.Info($"Start importing {customDeviceRuntimeRightsCount} custom device function right(s) into TIA Portal project");
                ImportCustomDeviceFunctionRights(umacConfiguration);
                _log.Info("Finished importing custom device function rights into TIA Portal project");
            }

            if (customRoleCount > 0)
            {
                _log.Info($"Start importing {customRoleCount} custom role(s) into TIA Portal project");
                ImportCustomRoles(umacConfiguration);
                _log.Info("Finished importing custom roles into TIA Portal project");
            }

            if (projectUserCount > 0)
            {
                _log.Info($"Start importing {projectUserCount} project user(s) into TIA Portal project");
                ImportProjectUsers(umacConfiguration, protectionApplied);
                _log.Info("Finished importing project users into TIA Portal project");
            }

            if (umcUserGroupCount > 0)
            {
                // Credentials are read before each UMC step because groups and users are both
                // fetched from the UMC server, and GetUmcServer throws InvalidOperationException
                // without them. For groups that exception is caught and logged per group; for
                // users it leaves Import.
                GetUmcServerCredentials(umacConfiguration.GeneralSettings);
                _log.Info($"Start importing {umcUserGroupCount} UMC user group(s) into TIA Portal project");
                ImportUmcUserGroups(umacConfiguration);
                _log.Info("Finished importing UMC user groups into TIA Portal project");
            }

            if (umcUserCount > 0)
            {
                GetUmcServerCredentials(umacConfiguration.GeneralSettings);
                _log.Info($"Start importing {umcUserCount} UMC user(s) into TIA Portal project");
                ImportUmcUsers(umacConfiguration);
                _log.Info("Finished importing UMC users into TIA Portal project");
            }

            _log.Info("Finished importing UMC and UMAC configuration to the TIA Portal project");
        }
        catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
        {
            var ex2 = new OpennessAccessException(ex.Message?.Trim());
            _log.Error("", ex2);
            throw ex2;
        }
    }
    
    /// <summary>
    /// For each group in the file, an existing group is skipped without overwrite, or deleted and
    /// fetched again from the server with overwrite. Failures while fetching, creating or assigning
    /// roles are logged and the loop moves on, so a group can end up created with only some of its
    /// roles.
    /// </summary>
    private void ImportUmcUserGroups(UmcUmacConfiguration configuration)
    {
        foreach (var umcUserGroup in configuration.ImportConfig.UmcUserGroups)
        {
            if (UmcUserGroupExists(umcUserGroup.Key))
            {
                if (configuration.GeneralSettings.OverwriteConfiguration)
                {
                    _log.Debug($"UMC user group \"{umcUserGroup.Key}\" already exists and overwrite parameter is set. Removing and recreating");
                    var umcUserGroupToRemove = GetUmcUserGroupByName(umcUserGroup.Key);
                    if (umcUserGroupToRemove != null)
                    {
                        // The group is deleted and then recreated from fresh server data, so
                        // afterwards its roles are only those listed in the file.
                        umcUserGroupToRemove.Delete();
                        _log.Debug($"UMC user group \"{umcUserGroup.Key}\" removed from the project");
                    }
                }
                else
                {
                    _log.Warn($"UMC user group \"{umcUserGroup.Key}\" already exists in the project and overwrite parameter is not set. No changes will be made to this group");
                    continue;
                }
            }

            try
            {
                ImportUmcUserGroup(umcUserGroup.Key);
                _log.Debug($"UMC user group \"{umcUserGroup.Key}\" was successfully imported");
                _log.Debug($"Assign roles to UMC user group \"{umcUserGroup.Key}\"");
                foreach (var role in umcUserGroup.Value.Roles)
                {
                    AssignRoleToUmcUserGroup(umcUserGroup.Key, role);
                }
            }
            catch (Exception e)
            {
                _log.Error($"Failed to import or to assign Role to UMC user group \"{umcUserGroup.Key}\".... {e.Message}");
            }
        }
    }

    private void ImportUmcUserGroup(string umcUserGroupName)
    {
        _log.Debug($"Retrieving UMC user group \"{umcUserGroupName}\" from UMC server");
        var umcGroupInfo = GetUmcUserGroupInfoFromServer(umcUserGroupName);
        // Create receives whatever the server lookup returned, including null when the server has
        // no such group. Any exception from Create is caught by ImportUmcUserGroups.
        _umacConfigurator.UmcUserGroups.Create(umcGroupInfo);
    }

    private UmcUserGroupInfo GetUmcUserGroupInfoFromServer(string umcUserGroupName)
    {
        // GetUmcServer throws when no credentials are stored. A null result means the server has
        // no group with that name; it is logged and returned as is.
        UmcUserGroupInfo? result = GetUmcServer().GetUserGroupByName(umcUserGroupName);
        if (result == null)
        {
            _log.Error($"Failed to get information for UMC user group \"{umcUserGroupName}\": No UMC user group with that name exists on the server");
        }
        return result;
    }
    
    /// <summary>
    /// Returns null, after logging an error, when the project has no such group; callers check for
    /// null.
    /// </summary>
    private UmcUserGroup GetUmcUserGroupByName(string umcUserGroupName)
    {
        var result = _umacConfigurator.UmcUserGroups.Find(umcUserGroupName);
        if (result == null)
        {
            _log.Error($"Failed to get UMC user group \"{umcUserGroupName}\": No UMC user group with that name exists in the project");
        }
        return result;
    }

    /// <summary>
    /// When either the group or the role is missing, nothing is assigned and only the lookup errors
    /// are logged.
    /// </summary>
    private void AssignRoleToUmcUserGroup(string umcUserGroupName, string roleIdentifier)
    {
        var userGroupToEdit = GetUmcUserGroupByName(umcUserGroupName);
        var roleToAssign = GetRoleByName(roleIdentifier);
        if (roleToAssign != null && userGroupToEdit != null)
        {
            userGroupToEdit.Roles.Add(roleToAssign);
            _log.Debug($"Assigned role \"{roleIdentifier}\" to UMC user group \"{umcUserGroupName}\"");
        }
    }
    
    /// <summary>
    /// Copies the username and password from the general settings into the instance fields. The
    /// fields are replaced only when both values are non-empty; for example, a username with an
    /// empty password leaves the earlier values, or null, in place, and the warnings are the only
    /// sign.
    /// </summary>
    private void GetUmcServerCredentials(GeneralSettingsDefinition generalSettings)
    {
        string username = "";
        SecureString? password = null;

        // Get and normalize general username
        if (string.IsNullOrEmpty(generalSettings.UmcServerUsername))
        {
            _log.Warn("No UMC server username is specified in the configuration file");
        }
        else
        {
            username = generalSettings.UmcServerUsername;

            _log.Debug("UMC server username was successfully read from configuration file");
        }

        // Get and normalize general password
        if (string.IsNullOrEmpty(generalSettings.UmcServerPassword))
        {
            _log.Warn("No UMC server password is specified in the configuration file");
        }
        else
        {
            // Each character is appended to a SecureString, the type that SetPassword receives in
            // the authentication handler.
            password = new SecureString();
            var pwd = generalSettings.UmcServerPassword;
            foreach (var c in pwd)
            {
                password.AppendChar(c);
            }

            _log.Debug("UMC server password was successfully read from configuration file");
        }
        
        if (!string.IsNullOrEmpty(username) && password != null && password.Length > 0)
        {
            _umcServerUsername = username;
            _umcServerPassword = password;
        }
    }
    
    /// <summary>
    /// Each call adds UmcServerAuthentication to the server's Authentication event before returning
    /// the server, so the stored credentials are supplied when the server asks for them.
    /// </summary>
    private UmcServer GetUmcServer()
    {
        if (_umcServerUsername == null || _umcServerPassword == null)
        {
            throw new InvalidOperationException("Failed to access UMC server: UMC user name and password are not set");
        }

        var umcServer = _umcServerConfigurator.UmcServer;
        umcServer.Authentication += UmcServerAuthentication;
        _log.Debug("UMC server connection established");
        return umcServer;
    }

    /// <summary>
    /// Answers the server's authentication request with the username and password stored by
    /// GetUmcServerCredentials.
    /// </summary>
    private void UmcServerAuthentication(object? sender, UmcAuthenticationEventArgs e)
    {
        e.UmcCredentials.Name = _umcServerUsername;
        e.UmcCredentials.SetPassword(_umcServerPassword);
    }
    
    private bool UmcUserGroupExists(string umcUserGroupName)
    {
        return _umacConfigurator.UmcUserGroups.Find(umcUserGroupName) != null;
    }
    
    /// <summary>
    /// Passwords for all users are collected first, so every entry is decrypted before any user is
    /// created. Then, for each entry, Anonymous is activated rather than created. An existing user
    /// is skipped, edited, or deleted and recreated, depending on overwrite and protection, and a
    /// new user is created with its password and properties.
    /// </summary>
    private void ImportProjectUsers(UmcUmacConfiguration configuration, bool protectionApplied)
    {
        var credentials = new Dictionary<string, SecureString>();
        foreach (var projectUserDefinition in configuration.ImportConfig.ProjectUsers)
        {
            GetProjectUserPassword(configuration, projectUserDefinition, credentials);
        }

        foreach (var projectUser in configuration.ImportConfig.ProjectUsers)
        {
            // The name "Anonymous" selects the built-in anonymous user, which is activated rather
            // than created; any password in its entry is not used.
            if (projectUser.Key.Equals("Anonymous"))
            {
                if (AnonymousUserIsActive())
                {
                    if (configuration.GeneralSettings.OverwriteConfiguration)
                    {
                        _log.Debug("Anonymous user is already activated and overwrite parameter is set. Updating Anonymous user roles");
                        // Deactivation also strips its roles, so after reactivation it holds only
                        // the roles listed in the file.
                        DeactivateAnonymousUser();
                    }
                    else
                    {
                        _log.Debug("Anonymous user is already activated and overwrite parameter is not set. No changes will be made to this user");
                        continue;
                    }
                }

                // Reached when Anonymous was inactive, or was just deactivated under overwrite.
                _umacConfigurator.ActivateAnonymousUser();
                _log.Debug("Assign roles to Anonymous user");
            }
            else
            {
                if (ProjectUserExists(projectUser.Key))
                {
                    if (configuration.GeneralSettings.OverwriteConfiguration)
                    {
                        _log.Debug($"Project user \"{projectUser.Key}\" already exists and overwrite parameter is set. Deleting and recreating");
                        try
                        {
                            var userToDelete = GetProjectUserByName(projectUser.Key);
                            userToDelete.Delete();
                        }
                        catch (Exception ex)
                        {
                            // Deletion fails for the logged-in user or for the last holder of a
                            // system-defined role. When the message text matches either case, the
                            // user is edited in place: its properties are set and its roles are
                            // made equal to the file's list. Any other failure is rethrown.
                            if (ex.Message.Contains("Logged-in user cannot delete / deactivate itself") ||
                                ex.Message.Contains("Operation failed. At least one user or user group must be assigned the system-defined role"))
                            {
                                _log.Warn($"Project user \"{projectUser.Key}\" currently is logged-in, try to assign properties, add new roles and removed not configured roles...");
                                var projectUserToEdit = GetProjectUserByName(projectUser.Key);
                                AssignPropertiesToUser(projectUserToEdit, projectUser.Value);
                                ImportAndRemovedRolesToLoggedInUser(projectUserToEdit, projectUser.Value.Roles);
                                continue;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        _log.Debug($"Project user \"{projectUser.Key}\" was successfully deleted");
                    }
                    else
                    {
                        // Without overwrite, an existing user is changed only when this import
                        // protected the project and the protector user has an entry in the file.
                        // In that case the protector user's properties are set from that entry,
                        // and this entry's roles other than EngineeringAdministrator are added to
                        // this entry's user. Otherwise the user is left unchanged.
                        if (protectionApplied
                            && configuration.GeneralSettings.ProjectProtectorUsername != null
                            && configuration.ImportConfig.ProjectUsers.TryGetValue(configuration.GeneralSettings.ProjectProtectorUsername, out var protectorUserDefinition)
                            && !configuration.GeneralSettings.OverwriteConfiguration)
                        {
                            var protectorUser = GetProjectUserByName(configuration.GeneralSettings.ProjectProtectorUsername);
                            if (protectorUser == null)
                            {
                                // When the protector user cannot be found in the project, this
                                // entry is skipped.
                                continue;
                            }

                            AssignPropertiesToUser(protectorUser, protectorUserDefinition);
                            _log.Debug($"Assigned properties to protector user \"{configuration.GeneralSettings.ProjectProtectorUsername}\" after protection.");

                            foreach (var role in projectUser.Value.Roles)
                            {
                                if (role != "EngineeringAdministrator")
                                {
                                    AssignRoleToProjectUser(projectUser.Key, role);
                                }
                            }
                            continue;
                        }
                        else
                        {
                            _log.Warn($"Project user \"{projectUser.Key}\" already exists and overwrite parameter is not set. No changes will be made to this user");
                            continue;
                        }
                    }
                }

                // TryGetValue leaves null only for names without an entry in credentials; a
                // non-Anonymous user without a password has an empty SecureString entry.
                credentials.TryGetValue(projectUser.Key, out var projectUserPassword);
                var newUser = _umacConfigurator.ProjectUsers.Create(projectUser.Key, projectUserPassword);
                _log.Debug($"Project user \"{projectUser.Key}\" was successfully created");
                _log.Debug($"Assign roles to project user \"{projectUser.Key}\"");
                AssignPropertiesToUser(newUser, projectUser.Value);
            }

            // Runs only for Anonymous and for newly created users; edited and skipped users have
            // already continued to the next entry.
            foreach (var role in projectUser.Value.Roles)
            {
                AssignRoleToProjectUser(projectUser.Key, role);
            }
        }
    }
    
    /// <summary>
    /// Comment and session timeout are always overwritten. The runtime session timeout is switched
    /// only when its current state differs from the definition, so Activate or Deactivate is never
    /// called on a user already in that state.
    /// </summary>
    private static void AssignPropertiesToUser(ProjectUser userToEdit, ImportConfigDefinition.ProjectUserDefinition projectUserDefinition)
    {
        userToEdit.Comment = projectUserDefinition.Comment;
        userToEdit.SessionTimeOut = projectUserDefinition.SessionTimeOut;
        if (projectUserDefinition.IsRuntimeSessionTimeoutActive && !userToEdit.IsRuntimeSessionTimeoutActive)
        {
            userToEdit.ActivateRuntimeSessionTimeout();
        }
        if (!projectUserDefinition.IsRuntimeSessionTimeoutActive && userToEdit.IsRuntimeSessionTimeoutActive)
        {
            userToEdit.DeactivateRuntimeSessionTimeout();
        }
    }

    /// <summary>
    /// Both objects are looked up by name for each role, so a missing user or role only logs an
    /// error and that role is skipped.
    /// </summary>
    private void AssignRoleToProjectUser(string userName, string roleIdentifier)
    {
        var userToEdit = GetProjectUserByName(userName);
        var roleToAssign = GetRoleByName(roleIdentifier);
        if (roleToAssign != null && userToEdit != null)
        {
            userToEdit.Roles.Add(roleToAssign);
            _log.Debug($"Assigned role \"{roleIdentifier}\" to project user \"{userName}\"");
        }
    }

    /// <summary>
    /// Makes the user's roles equal the given list without deleting the user. Roles in the list
    /// that are not yet assigned are added, then every assigned role whose identifier is not in the
    /// list is removed. For example, roles [A, B] with the list [B, C] become [B, C]. A null user
    /// is ignored, and list entries naming unknown roles are skipped.
    /// </summary>
    private void ImportAndRemovedRolesToLoggedInUser(ProjectUser? projectUser, List<string> newRolesList)
    {
        if (projectUser is not null)
        {
            foreach (var newRole in newRolesList)
            {
                var roleToAssign = GetRoleByName(newRole);
                var alreadyAssignedRole = projectUser.Roles.Find(newRole);
                if (roleToAssign is not null && alreadyAssignedRole is null)
                {
                    projectUser.Roles.Add(roleToAssign);
                    _log.Debug($"Assigned role \"{newRole}\" to project user \"{projectUser.Name}\"");
                }
            }

            // ToList takes a snapshot of the roles to remove before Remove changes the collection.
            foreach (var role in projectUser.Roles.Where(role => !newRolesList.Contains(role.Identifier)).ToList())
            {
                projectUser.Roles.Remove(role);
                _log.Debug($"Removed role \"{role.Name}\" from project user \"{projectUser.Name}\"");
            }
        }
    }
    
    /// <summary>
    /// Returns null, after logging an error, when no user has that name.
    /// </summary>
    private ProjectUser? GetProjectUserByName(string userName)
    {
        var result = _umacConfigurator.ProjectUsers.Find(userName);
        if (result == null)
        {
            _log.Error($"Failed to get user with name \"{userName}\": No user with this name exists in the project");
        }
        return result;
    }
    
    /// <summary>
    /// Returns false when the configurator has no AnonymousUser object at all.
    /// </summary>
    private bool AnonymousUserIsActive()
    {
        return _umacConfigurator.AnonymousUser != null && _umacConfigurator.AnonymousUser.IsActive;
    }
    
    private bool ProjectUserExists(string userName)
    {
        return _umacConfigurator.ProjectUsers.Find(userName) != null;
    }
    
    /// <summary>
    /// Adds an entry keyed by user name to credentials, except for Anonymous when its password is
    /// empty. An empty password is stored as an empty SecureString after a warning. Otherwise the
    /// text is copied character by character, after being decrypted when the file is encrypted.
    /// </summary>
    private void GetProjectUserPassword(UmcUmacConfiguration conf, KeyValuePair<string, ImportConfigDefinition.ProjectUserDefinition> projectUserDefinition, Dictionary<string, SecureString> credentials)
    {
        var projectUserPassword = new SecureString();

        if (string.IsNullOrEmpty(projectUserDefinition.Value.Password))
        {
            if (projectUserDefinition.Key.Equals("Anonymous"))
            {
                _log.Debug("Anonymous user definition found in config file. Anonymous user will be created");
                return;
            }

            _log.Warn($"No password is specified for project user \"{projectUserDefinition.Key}\" in the configuration file");
        }
        else
        {
            var pwd = projectUserDefinition.Value.Password;

            // If encrypted - we need to decode the password
            if (_encrypted)
            {
                // Decryption uses the file's salt and initialization vector with the verified
                // secret; ProtectProject makes the same call for the protector password.
                pwd = CryptoHelper.Decrypt(conf.EncryptionConfiguration.Salt, conf.EncryptionConfiguration.InitializationVector, _secret, pwd);
            }

            foreach (var c in pwd)
            {
                projectUserPassword.AppendChar(c);
            }
        }

        credentials.Add(projectUserDefinition.Key, projectUserPassword);
    }

    /// <summary>
    /// An existing role is skipped without overwrite. With overwrite, its engineering rights are
    /// cleared and reassigned from the file, its comment and existing device rights are kept, and
    /// the file's device rights are added. A new role is created with the file's comment, or with
    /// an empty comment when that is null.
    /// </summary>
    private void ImportCustomRoles(UmcUmacConfiguration configuration)
    {
        foreach (var customRole in configuration.ImportConfig.CustomRoles)
        {
            if (CustomRoleExists(customRole.Key))
            {
                if (configuration.GeneralSettings.OverwriteConfiguration)
                {
                    _log.Debug($"Custom role \"{customRole.Key}\" already exists and overwrite parameter is set. Updating engineering function rights");
                    UnassignAllEngineeringFunctionRightsFromCustomRole(customRole.Key);
                    _log.Debug($"Removed all previously assigned engineering function rights from custom role \"{customRole.Key}\"");
                }
                else
                {
                    _log.Warn($"Custom role \"{customRole.Key}\" already exists and overwrite parameter is not set. No changes will be made to this role");
                    continue;
                }
            }
            else
            {
                _umacConfigurator.CustomRoles.Create(customRole.Key, customRole.Value.Comment ?? "");
                _log.Debug($"Custom role \"{customRole.Key}\" was successfully created");
            }

            _log.Debug($"Assign engineering function rights to custom role \"{customRole.Key}\"");
            foreach (var engineeringFunctionRight in customRole.Value.EngineeringFunctionRights)
            {
                AssignEngineeringFunctionRightToCustomRole(customRole.Key, engineeringFunctionRight);
            }

            _log.Debug($"Assign device runtime rights to custom role \"{customRole.Key}\"");
            AssignDeviceRuntimeFunctionRightsToCustomRole(customRole.Key, customRole.Value.DeviceFunctionRights);
        }
    }

    /// <summary>
    /// The section decides which DeviceType the "*" wildcard matches: PLCs match PLC devices, HMIs
    /// match HMI devices, and Devices match devices whose type is Unknown.
    /// </summary>
    private void AssignDeviceRuntimeFunctionRightsToCustomRole(string customRoleName, ImportConfigDefinition.DeviceFunctionRights deviceFunctionRights)
    {
        foreach (var plc in deviceFunctionRights.PLCs)
        {
            AssignDeviceRuntimeFunctionRightToDevice(customRoleName, plc.Key, plc.Value, DeviceType.PLC);
        }
        foreach (var hmi in deviceFunctionRights.HMIs)
        {
            AssignDeviceRuntimeFunctionRightToDevice(customRoleName, hmi.Key, hmi.Value, DeviceType.HMI);
        }
        foreach (var device in deviceFunctionRights.Devices)
        {
            AssignDeviceRuntimeFunctionRightToDevice(customRoleName, device.Key, device.Value, DeviceType.Unknown);
        }
    }

    private void AssignDeviceRuntimeFunctionRightToDevice(string customRoleName, string umacDeviceName, ImportConfigDefinition.UmacDeviceFunctionRights deviceFunctionRights, DeviceType deviceType)
    {
        // For example, with map entries PLC_1 (a PLC) and HMI_1 (an HMI), the key "*" under PLCs
        // with rights [r1, r2] assigns r1 and r2 to the role on PLC_1 only.
        if (umacDeviceName == "*")
        {
            // Assign the device function rights to all devices of the given type
            foreach (var umacDevice in _umacDevices)
            {
                var deviceTypeActual = BasicHelper.GetTypeOfDevice(umacDevice.Value.Parent as Siemens.Engineering.HW.Device);
                if (deviceTypeActual == deviceType)
                {
                    foreach (var deviceRuntimeRight in deviceFunctionRights.AssignedDeviceFunctionRights)
                    {
                        AssignDeviceRuntimeFunctionRightToCustomRole(umacDevice.Key, customRoleName, deviceRuntimeRight, deviceType);
                    }
                }
            }
        }
        else if (_umacDevices.ContainsKey(umacDeviceName))
        {
            // A named device only has to be a key in the map; its actual type is not compared with
            // the section it came from.
            foreach (var deviceRuntimeRight in deviceFunctionRights.AssignedDeviceFunctionRights)
            {
                AssignDeviceRuntimeFunctionRightToCustomRole(umacDeviceName, customRoleName, deviceRuntimeRight, deviceType);
            }
        }
        else
        {
            // An unknown device name only produces a warning, and the rest of the role import
            // continues.
            _log.Warn($"Device \"{umacDeviceName}\" does not exist, function rights can not be assigned");
        }
    }
    
    /// <summary>
    /// Follows the same pattern as the UMC user groups: an existing user is skipped, or deleted and
    /// fetched again from the server, depending on overwrite. Unlike the group import, there is no
    /// catch per user, so a failed fetch or create ends the whole Import.
    /// </summary>
    private void ImportUmcUsers(UmcUmacConfiguration configuration)
    {
        foreach (var umcUser in configuration.ImportConfig.UmcUsers)
        {
            if (UmcUserExists(umcUser.Key))
            {
                if (configuration.GeneralSettings.OverwriteConfiguration)
                {
                    _log.Debug($"UMC user \"{umcUser.Key}\" already exists and overwrite parameter is set. Removing and recreating");
                    var umcuserToRemove = GetUmcUserByName(umcUser.Key);
                    if (umcuserToRemove != null)
                    {
                        umcuserToRemove.Delete();
                        _log.Debug($"UMC user \"{umcUser.Key}\" was successfully removed from the project");
                    }
                }
                else
                {
                    _log.Warn($"UMC user \"{umcUser.Key}\" already exists in the project and overwrite parameter is not set. No changes will be made to this group");
                    continue;
                }
            }

            ImportUmcUser(umcUser.Key);
            _log.Debug($"UMC user \"{umcUser.Key}\" was successfully imported");
            _log.Debug($"Assign roles to UMC user \"{umcUser.Key}\"");
            foreach (var role in umcUser.Value.Roles)
            {
                AssignRoleToUmcUser(umcUser.Key, role);
            }
        }
    }
    
    private bool UmcUserExists(string umcUserName)
    {
        return _umacConfigurator.UmcUsers.Find(umcUserName) != null;
    }
    
    private UmcUser? GetUmcUserByName(string umcUserName)
    {
        var result = _umacConfigurator.UmcUsers.Find(umcUserName);
        if (result == null)
        {
            _log.Error($"Failed to get UMC user \"{umcUserName}\": No UMC user with that name exists in the project");
        }
        return result;
    }

    private void ImportUmcUser(string umcUserName)
    {
        _log.Debug($"Retrieving UMC user \"{umcUserName}\" from UMC server");
        var umcUserInfo = GetUmcUserInfoFromServer(umcUserName);
        _umacConfigurator.UmcUsers.Create(umcUserInfo);
    }
    
    private UmcUserInfo? GetUmcUserInfoFromServer(string umcUserName)
    {
        // GetUmcServer throws when no credentials are stored; a null result is logged and passed
        // on to Create.
        var result = GetUmcServer().GetUserByName(umcUserName);
        if (result == null)
        {
            _log.Error($"Failed to get information for UMC user \"{umcUserName}\": No UMC user with that name exists on the server");
        }
        return result;
    }

    private void AssignRoleToUmcUser(string umcUserName, string roleIdentifier)
    {
        var userToEdit = GetUmcUserByName(umcUserName);
        var roleToAssign = GetRoleByName(roleIdentifier);
        if (roleToAssign != null && userToEdit != null)
        {
            userToEdit.Roles.Add(roleToAssign);
            _log.Debug($"Assigned role \"{roleIdentifier}\" to UMC user \"{umcUserName}\"");
        }
    }

    /// <summary>
    /// An unknown right identifier is logged and skipped.
    /// </summary>
    private void AssignEngineeringFunctionRightToCustomRole(string customRoleName, string engineeringFunctionRightIdentifier)
    {
        var customRoleToEdit = GetCustomRoleByName(customRoleName);
        var engineeringFunctionRightToAssign = GetEngineeringFunctionRightByIdentifier(engineeringFunctionRightIdentifier);
        if (engineeringFunctionRightToAssign != null)
        {
            customRoleToEdit.AssignedEngineeringRights.Add(engineeringFunctionRightToAssign);
            _log.Debug($"Assigned engineering function right \"{engineeringFunctionRightIdentifier}\" to custom role \"{customRoleName}\"");
        }
    }
    
    /// <summary>
    /// umacDeviceName is always a key of _umacDevices here, because both call sites take it from
    /// the map or check it with ContainsKey, so the indexer does not throw.
    /// </summary>
    private void AssignDeviceRuntimeFunctionRightToCustomRole(string umacDeviceName, string customRoleName, string engineeringFunctionRightIdentifier, DeviceType deviceType)
    {
        var customRoleToEdit = GetCustomRoleByName(customRoleName);
        var deviceFunctionRuntimeRightToAssign = GetDeviceFunctionRuntimeRightByIdentifier(umacDeviceName, engineeringFunctionRightIdentifier);
        if (deviceFunctionRuntimeRightToAssign != null)
        {
            customRoleToEdit.AssignDeviceFunctionRight(_umacDevices[umacDeviceName], deviceFunctionRuntimeRightToAssign);
            _log.Debug($"Assigned device runtime right \"{engineeringFunctionRightIdentifier}\" to custom role \"{customRoleName}\" on the \"{deviceType}\" device \"{umacDeviceName}\"");
        }
    }

    private DeviceFunctionRight? GetDeviceFunctionRuntimeRightByIdentifier(string umacDeviceName, string deviceFunctionRightIdentifier)
    {
        // Only the rights available on this one device are searched, so the same identifier is
        // resolved separately for each device.
        var result = _umacDevices[umacDeviceName].AvailableDeviceFunctionRights.Find(deviceFunctionRightIdentifier);
        if (result == null)
        {
            _log.Error($"Failed to get device runtime function right with identifier \"{deviceFunctionRightIdentifier}\": No device runtime function right with this identifier exists on the device: \"{umacDeviceName}\"");
        }
        return result;
    }

    private EngineeringFunctionRight? GetEngineeringFunctionRightByIdentifier(string engineeringFunctionRightIdentifier)
    {
        var result = _umacConfigurator.EngineeringFunctionRights.Find(engineeringFunctionRightIdentifier);
        if (result == null)
        {
            _log.Error($"Failed to get engineering function right with identifier \"{engineeringFunctionRightIdentifier}\": No engineering function right with this identifier exists in the project");
        }
        return result;
    }

    /// <summary>
    /// Used only under overwrite. It clears every engineering right of the role so the file's list
    /// replaces them; a failed Remove is logged and the loop goes on.
    /// </summary>
    private void UnassignAllEngineeringFunctionRightsFromCustomRole(string customRoleName)
    {
        var customRoleToEdit = GetCustomRoleByName(customRoleName);
        foreach (var engineeringFunctionRight in customRoleToEdit.AssignedEngineeringRights.ToList())
        {
            // The rights are copied to a list first, because Remove changes
            // AssignedEngineeringRights.
            if (!customRoleToEdit.AssignedEngineeringRights.Remove(engineeringFunctionRight))
            {
                _log.Error($"Failed to unassign engineering function right \"{engineeringFunctionRight.Identifier}\" from custom role \"{customRoleName}\": Unknown error");
            }
            else
            {
                _log.Debug($"Unassigned engineering function right \"{engineeringFunctionRight.Identifier}\" from custom role \"{customRoleName}\"");
            }
        }
    }

    /// <summary>
    /// Returns null, after logging an error, when the project has no custom role with that name.
    /// </summary>
    private CustomRole GetCustomRoleByName(string customRoleName)
    {
        var result = _umacConfigurator.CustomRoles.Find(customRoleName);
        if (result == null)
        {
            _log.Error($"Failed to get custom role with identifier \"{customRoleName}\": No custom role with this name exists in the project");
        }
        return result;
    }

    private bool CustomRoleExists(string identifier)
    {
        return _umacConfigurator.CustomRoles.Find(identifier) != null;
    }
    
    /// <summary>
    /// Existing rights are kept unchanged, including their group and comment; only identifiers that
    /// are missing are created.
    /// </summary>
    private void ImportCustomDeviceFunctionRights(UmcUmacConfiguration configuration)
    {
        foreach (var customDeviceFunctionRight in configuration.ImportConfig.CustomDeviceFunctionRights)
        {
            if (CustomDeviceFunctionRightExists(customDeviceFunctionRight.Key))
            {
                _log.Warn($"Custom device function right \"{customDeviceFunctionRight.Key}\" already exists in the project");
            }
            else
            {
                _umacConfigurator.CustomDeviceFunctionRights.Create(customDeviceFunctionRight.Key, customDeviceFunctionRight.Value.Group, customDeviceFunctionRight.Value.Comment);
                _log.Debug($"Custom device function right \"{customDeviceFunctionRight.Key}\" was successfully imported");
            }
        }
    }
    
    /// <summary>
    /// An exception from Find is logged as a warning and treated as "not existing", so Create is
    /// then attempted.
    /// </summary>
    private bool CustomDeviceFunctionRightExists(string functionRightName)
    {
        try
        {
            return _umacConfigurator.CustomDeviceFunctionRights.Find(functionRightName) != null;
        }
        catch (Exception ex)
        {
            _log.Warn($"Failed to get custom device function right \"{functionRightName}\": No custom device function right with that name exists in the project, exception: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// System roles are searched first, so if a custom role shared an identifier with a system
    /// role, the system role would be returned.
    /// </summary>
    private Role? GetRoleByName(string roleIdentifier)
    {
        Role? result = _umacConfigurator.SystemRoles.Find(roleIdentifier);
        if (result == null)
        {
            // check custom roles
            result = _umacConfigurator.CustomRoles.Find(roleIdentifier);
        }

        if (result == null)
        {
            _log.Error($"Failed to get role with identifier \"{roleIdentifier}\": No system or custom role with this identifier/name exists in the project");
        }
        return result;
    }

    /// <summary>
    /// Deletes whole collections in the order UMC user groups, UMC users, project users, custom
    /// roles, each only when its flag is set. Items are first copied into a list so that the
    /// configurator collection is not changed while it is being enumerated.
    /// </summary>
    private void DeleteConfigurationFromSingleTiaProject(string protectorUserName, bool deleteProjectUsers, bool deleteUmcUserGroups, bool deleteCustomRoles, bool deleteUmcUsers)
    {
        _log.Info("Start deleting existing configuration from TIA Portal project");

        if (deleteUmcUserGroups)
        {
            var userGroupsToDelete = new List<UmcUserGroup>();
            foreach (var item in _umacConfigurator.UmcUserGroups)
            {
                userGroupsToDelete.Add(item);
            }
            _log.Debug($"Removing {userGroupsToDelete.Count} UMC user group(s) from the project");
            foreach (var item in userGroupsToDelete)
            {
                _log.Debug($"  Remove UMC user group '{item.Name}'");
                item.Delete();
            }
            _log.Debug("Finished removing UMC user groups");
        }

        if (deleteUmcUsers)
        {
            var umcUsersToDelete = new List<UmcUser>();
            foreach (var item in _umacConfigurator.UmcUsers)
            {
                umcUsersToDelete.Add(item);
            }
            _log.Debug($"Removing {umcUsersToDelete.Count} UMC user(s) from the project");
            foreach (var item in umcUsersToDelete)
            {
                _log.Debug($"  Remove UMC user '{item.Name}'");
                item.Delete();
            }
            _log.Debug("Finished removing UMC users");
        }

        if (deleteProjectUsers)
        {
            var projectUsersToDelete = new List<ProjectUser>();
            foreach (var item in _umacConfigurator.ProjectUsers)
            {
                // When stored credentials are set, only the logged-in user reaches the continue;
                // all others go on to the Anonymous check and the delete list.
                if (UmacCredentialsSetter.CredentialsAreSet && item.Name == UmacCredentialsSetter.GetCredentials().UserName)
                {
                    _log.Debug("Skip currently logged in user");
                    continue;
                }
                else
                {
                    // Anonymous is never deleted; when active it is deactivated, which also strips
                    // its roles.
                    if (item.Name == "Anonymous")
                    {
                        if (AnonymousUserIsActive())
                        {
                            _log.Debug("Deactivate Anonymous user");
                            DeactivateAnonymousUser();
                        }
                        continue;
                    }
                }
                projectUsersToDelete.Add(item);
            }
            _log.Debug($"Deleting {projectUsersToDelete.Count} project user(s)");
            foreach (var item in projectUsersToDelete)
            {
                _log.Debug($"  Delete project user '{item.Name}'");

                try
                {
                    item.Delete();
                }
                catch (Exception ex)
                {
                    // Only the logged-in-user failure is tolerated, matched by message text; any
                    // other delete failure stops the deletion pass and leaves Import.
                    if (ex.Message.Contains("Logged-in user cannot delete / deactivate itself"))
                    {
                        _log.Warn($"Project user \"{item.Name}\" currently is logged-in, delete this user is not possible...");
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            _log.Debug("Finished deleting project users");
        }

        if (deleteCustomRoles)
        {
            var customRolesToDelete = new List<CustomRole>();
            foreach (var item in _umacConfigurator.CustomRoles)
            {
                customRolesToDelete.Add(item);
            }
            _log.Debug($"Deleting {customRolesToDelete.Count} custom role(s)");
            foreach (var item in customRolesToDelete)
            {
                _log.Debug($"  Delete custom role '{item.Name}'");
                item.Delete();
            }
            _log.Debug("Finished deleting custom roles");
        }

        _log.Info("Finished deleting existing configuration from TIA Portal project");
    }

    /// <summary>
    /// Does nothing when the user is already inactive. Otherwise it removes every role before
    /// calling Deactivate, so a later reactivation starts with no roles.
    /// </summary>
    private void DeactivateAnonymousUser()
    {
        if (!_umacConfigurator.AnonymousUser.IsActive)
        {
            _log.Debug("Anonymous user is already deactivated");
            return;
        }

        // Roles are copied to a list first, as in the delete passes, because Remove changes
        // AnonymousUser.Roles.
        foreach (var item in _umacConfigurator.AnonymousUser.Roles.ToList())
        {
            _umacConfigurator.AnonymousUser.Roles.Remove(item);
            _log.Debug($"  Removed role '{item.Identifier}' from Anonymous user");
        }
        _umacConfigurator.AnonymousUser.Deactivate();
        _log.Debug("Anonymous user deactivated");
    }
    
    /// <summary>
    /// Returns true only when this call protected the project. It returns false without protecting
    /// when the username or password setting is empty, when the password comes out empty, or when
    /// any engineering function right already exists. The password is first used to create and
    /// delete a throwaway project user, so a password that user creation rejects fails before
    /// ProtectProject is called.
    /// </summary>
    private bool ProtectProject(UmcUmacConfiguration umacConfiguration)
    {
        // Protect the project
        string projectProtectorUsername = "";
        var projectProtectorPassword = new SecureString();
        var umacSettings = umacConfiguration.GeneralSettings;

        if (string.IsNullOrEmpty(umacSettings.ProjectProtectorUsername))
        {
            _log.Warn("No project username is specified in the configuration file\n");
            // Without a username nothing is protected, and the password setting is not read.
            return false;
        }
        _log.Debug("Project username was successfully read from configuration file");
        projectProtectorUsername = umacSettings.ProjectProtectorUsername;

        //Validate project protection password
        if (string.IsNullOrEmpty(umacSettings.ProjectProtectorPassword))
        {
            _log.Warn("No project password is specified in the configuration");
            return false;
        }
        
        var protectorPassword = umacSettings.ProjectProtectorPassword;

        // If encrypted - we need to decode the password
        if (_encrypted)
        {
            // The stored value is decrypted with the file's salt and initialization vector;
            // without encryption the setting is used as plain text.
            protectorPassword = CryptoHelper.Decrypt(umacConfiguration.EncryptionConfiguration.Salt, umacConfiguration.EncryptionConfiguration.InitializationVector, _secret, umacSettings.ProjectProtectorPassword);
        }

        foreach (var c in protectorPassword)
        {
            projectProtectorPassword.AppendChar(c);
        }
        _log.Debug("Project password was successfully read from configuration file");

        //Do not protect the project if engineering function rights already exist, because at least one protection exists
        if (_umacConfigurator.EngineeringFunctionRights.Count > 0)
        {
            _log.Info($"Project is already protected, protector user {projectProtectorUsername} will not be added, skip protection... ");
            return false;
        }
        
        //Protect the project if username and password are not empty
        if (!string.IsNullOrEmpty(projectProtectorUsername) && projectProtectorPassword.Length > 0)
        {
            try
            {
                //check if username and password are valid by creating a fake user
                var fakeUserName = "ThisIsTestProtectorUserToDelete";
                _umacConfigurator.ProjectUsers.Create(fakeUserName, projectProtectorPassword).Delete();
                
                //protect the project after you have successfully tested the username and password
                _tiaProject.ProtectProject(projectProtectorUsername, projectProtectorPassword);
                _log.Info("Project successfully protected");
                return true;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error($"Could not protect the project with user: {projectProtectorUsername}");
                // When the exception carries exactly one detail message, that text becomes the
                // OpennessAccessException message; otherwise the trimmed exception message is
                // used.
                if (((EngineeringException)ex).DetailMessageData.Count == 1)
                {
                    var message = ((EngineeringException)ex).DetailMessageData[0].Text;
                    _log.Error(message.Trim());
                    throw new OpennessAccessException(message);
                }
                else
                {
                    throw new OpennessAccessException(ex.Message?.Trim());
                }
            }
        }
        else
        {
            // Reached only when the password came out empty, since the username is known to be
            // non-empty at this point.
            return false;
        }
    }
}
