/*
 * Exports a TIA Portal project's user management to a JSON file and imports such a file back into
 * a project. This covers custom roles with their engineering and per-device runtime rights,
 * project users, UMC user groups and UMC users. Export walks the configurator's collections, fills
 * one UmcUmacConfiguration and writes it with a single WriteJson call. Import reads the file and
 * checks an optional secret against a salted hash. It may then delete existing entries and protect
 * the project, and it creates custom device rights, custom roles, project users, UMC groups and
 * UMC users in that order, because later steps look up roles made by earlier ones. UMC groups and
 * users are fetched from the UMC server with credentials taken from the file.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.Umac;
using Siemens.TiaPortal.OpennessApi20.Contracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig;
using Siemens.TiaPortal.OpennessContracts.Models.UMAC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Device = Siemens.Engineering.HW.Device;
using OpennessAccessException = Siemens.TiaPortal.OpennessContracts.OpennessAccessException;

namespace Siemens.TiaPortal.OpennessApi20.Implementations
{
    /// <summary>
    /// One instance wraps one project's configurators. Import leaves the decryption state and the
    /// UMC server credentials in fields, so they remain on the instance for any later call.
    /// </summary>
    public class UmcUmacHelper
    {
        /// <summary>
        /// Source of every project-side collection read or changed here: custom and system roles,
        /// engineering and device rights, project users, UMC groups, UMC users and the anonymous
        /// account.
        /// </summary>
        private readonly UmacConfigurator _umacConfigurator;
        /// <summary>
        /// Only used to reach the UMC server, which happens only while UMC user groups or UMC users
        /// are imported.
        /// </summary>
        private readonly UmcServerConfigurator _umcServerConfigurator;
        private ILog _log = LogManager.GetLogger(typeof(UmcUmacHelper));
        /// <summary>
        /// Maps the device name used as a key in the file to its UMAC device. Export writes one
        /// entry per role for each key here. Import assigns runtime rights only to devices found
        /// here or, for a "*" key, to every entry of the matching type.
        /// </summary>
        private readonly Dictionary<string, UmacDevice> _umacDevices;
        /// <summary>
        /// Set together with _umcServerPassword by GetUmcServerCredentials, and only when the file
        /// holds both values. UmcServerAuthentication reads them whenever the server asks for a
        /// login.
        /// </summary>
        private string _umcServerUsername;
        private SecureString _umcServerPassword;
        private readonly ProjectBase _tiaProject;
        /// <summary>
        /// Set together with _secret once the secret passed to Import matches the file's hash.
        /// While true, project user and protector passwords from the file are decrypted before use.
        /// </summary>
        private bool _encrypted;
        /// <summary>
        /// Holds the checked secret, which is passed on to CryptoHelper.Decrypt with the file's
        /// salt and initialization vector.
        /// </summary>
        private string _secret;

        /// <summary>
        /// Every argument is required; a null one throws ArgumentNullException before any field is
        /// used.
        /// </summary>
        public UmcUmacHelper(UmacConfigurator umacConfigurator, UmcServerConfigurator umcServerConfigurator,  ProjectBase tiaProject, Dictionary<string, UmacDevice> umacDevices)
        {
            _umacConfigurator = umacConfigurator ?? throw new ArgumentNullException(nameof(umacConfigurator));
            _umcServerConfigurator = umcServerConfigurator ?? throw new ArgumentNullException(nameof(umcServerConfigurator));
            _umacDevices = umacDevices ?? throw new ArgumentNullException(nameof(umacDevices));
            _tiaProject = tiaProject ?? throw new ArgumentNullException(nameof(tiaProject));
        }

        /// <summary>
        /// This constructor uses an empty device dictionary, so no device rights are exported or
        /// assigned on import.
        /// </summary>
        public UmcUmacHelper(UmacConfigurator umacConfigurator, UmcServerConfigurator umcServerConfigurator, ProjectBase tiaProject)
        {
            _umacConfigurator = umacConfigurator ?? throw new ArgumentNullException(nameof(umacConfigurator));
            _umcServerConfigurator = umcServerConfigurator ?? throw new ArgumentNullException(nameof(umcServerConfigurator));
            _tiaProject = tiaProject ?? throw new ArgumentNullException(nameof(tiaProject));
            _umacDevices = new Dictionary<string, UmacDevice>();
        }

        #region Export

        /// <summary>
        /// Builds the whole configuration in memory and calls WriteJson only after all four
        /// collections have been read. If an engineering error is thrown midway, this call writes
        /// nothing to filePath.
        /// </summary>
        public void Export(string filePath)
        {
            try
            {
                _log.Info("Start exporting UMC and UMAC configuration of the TIA Portal project");

                UmcUmacConfiguration umcUmacConfiguration = new UmcUmacConfiguration();

                // Each custom role becomes an entry keyed by its Identifier. The entry holds the
                // role's engineering right identifiers and, for every device in _umacDevices, the
                // device rights the role holds there.
                foreach (CustomRole customRole in _umacConfigurator.CustomRoles)
                {
                    ImportConfigDefinition.CustomRoleDefinition customRoleDefinition = new ImportConfigDefinition.CustomRoleDefinition();
                    foreach (EngineeringFunctionRight engineeringFunctionRight in customRole.AssignedEngineeringRights)
                    {
                        customRoleDefinition.EngineeringFunctionRights.Add(engineeringFunctionRight.Identifier);
                    }

                    // An entry is written for every device even when the role holds no rights on
                    // it, which leaves an empty right list for that device.
                    foreach (KeyValuePair<string, UmacDevice> pair in _umacDevices)
                    {
                        ImportConfigDefinition.UmacDeviceFunctionRights umacDeviceFunctionRights = new ImportConfigDefinition.UmacDeviceFunctionRights();
                        foreach (DeviceFunctionRight functionRight in customRole.GetAssignedDeviceFunctionRights(pair.Value))
                        {
                            umacDeviceFunctionRights.AssignedDeviceFunctionRights.Add(functionRight.Identifier);

                            // Custom device rights are also collected once at top level with their
                            // group and comment, so Import can create them before it imports
                            // roles. The ContainsKey check keeps only the first copy: role A
                            // holding right "X" on PLC1 and role B holding "X" on HMI1 produce a
                            // single "X" entry.
                            if (functionRight is CustomDeviceFunctionRight customDeviceFunctionRightCasted)
                            {
                                if (umcUmacConfiguration.ImportConfig.CustomDeviceFunctionRights.ContainsKey(functionRight.Identifier) == false)
                                {
                                    ImportConfigDefinition.DeviceFunctionRuntimeRight deviceRuntimeRight = new ImportConfigDefinition.DeviceFunctionRuntimeRight();
                                    deviceRuntimeRight.Comment = customDeviceFunctionRightCasted.Comment;
                                    deviceRuntimeRight.Group = customDeviceFunctionRightCasted.Group;
                                    umcUmacConfiguration.ImportConfig.CustomDeviceFunctionRights.Add(customDeviceFunctionRightCasted.Identifier, deviceRuntimeRight);
                                }
                            }
                        }

                        // The device type picks the section: Plc goes to PLCs, Hmi goes to HMIs,
                        // and any other result goes to Devices. Import reads the sections back
                        // with Plc, Hmi and Other, so a "*" key under Devices only matches devices
                        // whose type is Other.
                        switch (BasicHelper.GetTypeOfDevice(pair.Value.Parent as Device))
                        {
                            case DeviceType.Plc:
                                customRoleDefinition.DeviceFunctionRights.PLCs.Add(pair.Key, umacDeviceFunctionRights);
                                break;
                            case DeviceType.Hmi:
                                customRoleDefinition.DeviceFunctionRights.HMIs.Add(pair.Key, umacDeviceFunctionRights);
                                break;
                            default:
                                customRoleDefinition.DeviceFunctionRights.Devices.Add(pair.Key, umacDeviceFunctionRights);
                                break;
                        }
                    }

                    customRoleDefinition.Comment = customRole.Comment;
                    umcUmacConfiguration.ImportConfig.CustomRoles.Add(customRole.Identifier, customRoleDefinition);
                    _log.Info("Export custom role " + customRole.Identifier);
                }

                foreach (ProjectUser projectUser in _umacConfigurator.ProjectUsers)
                {
                    // The anonymous account is listed among the project users. It is written only
                    // while active, so a file exported from a project with it switched off does
                    // not switch it on when imported.
                    if (projectUser.Name == "Anonymous" && !AnonymousUserIsActive())
                    {
                        _log.Info($"Skip export Anonymous project user, is not active");
                        continue;
                    }
                    ImportConfigDefinition.ProjectUserDefinition projectUserDefinition = new ImportConfigDefinition.ProjectUserDefinition();
                    // Every exported user gets an empty password. When the file is imported
                    // unedited, GetProjectUserPassword warns and passes an empty SecureString to
                    // Create.
                    projectUserDefinition.Password = "";
                    foreach (Role role in projectUser.Roles)
                    {
                        projectUserDefinition.Roles.Add(role.Identifier);
                    }

                    projectUserDefinition.Comment = projectUser.Comment;
                    projectUserDefinition.SessionTimeOut = projectUser.SessionTimeOut;
                    umcUmacConfiguration.ImportConfig.ProjectUsers.Add(projectUser.Name, projectUserDefinition);
                    _log.Info("Export project user " + projectUser.Name);
                }

                // UMC groups and UMC users are stored with only their name and role identifiers.
                // On import, all their other data is fetched from the UMC server by name.
                foreach (UmcUserGroup umcUserGroup in _umacConfigurator.UmcUserGroups)
                {
                    ImportConfigDefinition.UmcUserGroupDefinition umcUserGroupDefinition = new ImportConfigDefinition.UmcUserGroupDefinition();
                    foreach (Role role in umcUserGroup.Roles)
                    {
                        umcUserGroupDefinition.Roles.Add(role.Identifier);
                    }

                    umcUmacConfiguration.ImportConfig.UmcUserGroups.Add(umcUserGroup.Name, umcUserGroupDefinition);
                    _log.Info("Export umc user group " + umcUserGroup.Name);
                }

                foreach (UmcUser umcUser in _umacConfigurator.UmcUsers)
                {
                    ImportConfigDefinition.UmcUserDefinition umcUserDefinition = new ImportConfigDefinition.UmcUserDefinition();
                    foreach (Role role in umcUser.Roles)
                    {
                        umcUserDefinition.Roles.Add(role.Identifier);
                    }
                    umcUmacConfiguration.ImportConfig.UmcUsers.Add(umcUser.Name, umcUserDefinition);
                    _log.Info("Export umc user  " + umcUser.Name);
                }

                BasicHelper.WriteJson(filePath, umcUmacConfiguration);
                _log.Info("Finished exporting UMC and UMAC configuration to the TIA Portal project");

            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // Only Openness engineering errors are wrapped, with their message trimmed. Any
                // other exception, such as one from writing the file, leaves Export unchanged.
                OpennessAccessException tiaEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", tiaEx);
                throw tiaEx;
            }
        }
        #endregion

        #region Import
        /// <summary>
        /// The secret is optional and is needed only when the file carries a HashedSecret; the
        /// project users and protector password are then decrypted with it.
        /// </summary>
        public void Import(string importUmcUmacConfigFile, string secret = null)
        {
            try
            {
                _log.Info("Start importing UMC and UMAC configuration of the TIA Portal project");

                UmcUmacConfiguration configuration = BasicHelper.ReadJson<UmcUmacConfiguration>(importUmcUmacConfigFile);

                // A missing section counts as zero, and a section with zero entries skips its
                // import step, so the import methods below never receive a null section.
                int numberOfCustomRoles = configuration.ImportConfig.CustomRoles?.Count ?? 0;
                int numberOfProjectUsers = configuration.ImportConfig.ProjectUsers?.Count ?? 0;
                int numberOfUmcUserGroups = configuration.ImportConfig.UmcUserGroups?.Count ?? 0;
                int numberOfUmcUsers = configuration.ImportConfig.UmcUsers?.Count ?? 0;
                int numberOfCustomDeviceFunctionRight = configuration.ImportConfig.CustomDeviceFunctionRights?.Count ?? 0;
                
                // A non-empty HashedSecret marks the file as encrypted. The given secret, hashed
                // with the file's salt, must match exactly. A missing or wrong secret throws a
                // plain Exception before anything in the project changes, and the catch below does
                // not wrap it.
                if (!string.IsNullOrEmpty(configuration.EncryptionConfiguration?.HashedSecret))
                {
                    if (string.IsNullOrEmpty(secret))
                    {
                        _log.Error("Configuration is encrypted but no secret provided!");
                        throw new Exception("Configuration is encrypted but no secret provided!");
                    }

                    if (CryptoHelper.HashSecret(secret, configuration.EncryptionConfiguration.Salt) ==
                        configuration.EncryptionConfiguration.HashedSecret)
                    {
                        // These stay set after Import returns. GetProjectUserPassword and
                        // ProtectProject read them to decide whether to decrypt.
                        _encrypted = true;
                        _secret = secret;
                    }
                    else
                    {
                        _log.Error("Secrets does not match");
                        throw new Exception("Configuration is encrypted but provided secret does not match!");
                    }
                }

                // Each flag controls one category on its own, and the delete step runs only when
                // at least one flag is set.
                bool deleteProjectUsers = configuration.GeneralSettings.DeleteProjectUsersBeforeImporting;
                bool deleteUmcUserGroups = configuration.GeneralSettings.DeleteUmcUserGroupsBeforeImporting;
                bool deleteCustomRoles = configuration.GeneralSettings.DeleteCustomRolesBeforeImporting;
                bool deleteUmcUsers = configuration.GeneralSettings.DeleteUmcUsersBeforeImporting;
                // Deletion runs before protection and before any creation, so entries recreated
                // from the file are never removed by it.
                if (deleteProjectUsers || deleteUmcUserGroups || deleteCustomRoles || deleteUmcUsers)
                {
                    DeleteConfigurationFromSingleTiaProject(configuration.GeneralSettings.ProjectProtectorUsername, deleteProjectUsers, deleteUmcUserGroups, deleteCustomRoles, deleteUmcUsers);
                }
                // Runs on every import, before any right, role or user is created. It does nothing
                // when the project already has engineering function rights or when the file lacks
                // a protector name or password.
                ProtectProject(configuration);

                // Custom device rights are created before the roles that reference them are
                // imported. Custom roles come before every kind of user, because GetRoleByName
                // only finds roles already in the project and skips a missing one with an error
                // log.
                if (numberOfCustomDeviceFunctionRight > 0)
                {
                    _log.Info($"Import custom device function rights into TIA Portal project");
                    ImportCustomDeviceFunctionRights(configuration);
                    _log.Info($"Finished importing custom device function rights  into TIA Portal project");
                }
                
                if (numberOfCustomRoles > 0)
                {
                    _log.Info("Import custom roles into TIA Portal project");
                    ImportCustomRoles(configuration);
                    _log.Info("Finished importing custom roles into TIA Portal project");
                }

                if (numberOfProjectUsers > 0)
                {
                    _log.Info("Import project users into TIA Portal project");
                    ImportProjectUsers(configuration);
                    _log.Info("Finished importing project users into TIA Portal project");
                }

                if (numberOfUmcUserGroups > 0)
                {
                    // Credentials are read right before UMC data is needed. If the file lacks the
                    // name or the password, the fields keep their earlier values, and when they
                    // were never set GetUmcServer throws InvalidOperationException.
                    GetUmcServerCredentials(configuration.GeneralSettings);
                    _log.Info("Import UMC user groups into TIA Portal project");
                    ImportUmcUserGroups(configuration);
                    _log.Info("Finished importing UMC user groups into TIA Portal project");
                }

                if (numberOfUmcUsers > 0)
                {
                    // An InvalidOperationException from GetUmcServer is caught and logged per
                    // group in ImportUmcUserGroups. For UMC users nothing catches it, so it leaves
                    // Import unwrapped.
                    GetUmcServerCredentials(configuration.GeneralSettings);
                    _log.Info("Import UMC users into TIA Portal project");
                    ImportUmcUsers(configuration);
                    _log.Info("Finished importing UMC users into TIA Portal project");
                }

                _log.Info("Finished importing UMC and UMAC configuration to the TIA Portal project");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException tiaEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", tiaEx);
                throw tiaEx;
            }
        }

        /// <summary>
        /// Existing groups are kept unless OverwriteConfiguration is set. With overwrite, the
        /// project group is deleted and recreated from the server's current data, so its earlier
        /// roles are dropped and only the file's roles are added.
        /// </summary>
        private void ImportUmcUserGroups(UmcUmacConfiguration configuration)
        {
            foreach (var pair in configuration.ImportConfig.UmcUserGroups)
            {
                if (UmcUserGroupExists(pair.Key))
                {
                    if (configuration.GeneralSettings.OverwriteConfiguration)
                    {
                        _log.Info($"UMC user group \"{pair.Key}\" already exists and overwrite parameter is set. Removing UMC user group from project and recreating it with new configuration");
                        UmcUserGroup umcUserGroup = GetUmcUserGroupByName(pair.Key);
                        if (umcUserGroup != null)
                        {
                            umcUserGroup.Delete();
                            _log.Info($"UMC user group \"{pair.Key}\" was successfully removed from the project");
                        }
                    }
                    else
                    {
                        _log.Warn($"UMC user group \"{pair.Key}\" already exists in the project and overwrite parameter is not set. No changes will be made to this group");
                        continue;
                    }
                }
                
                // Any failure while creating the group or assigning one of its roles is logged,
                // and the loop moves on to the next group. Roles listed after the failing one are
                // not assigned.
                try
                {
                    ImportUmcUserGroup(pair.Key);
                    _log.Info($"UMC user group \"{pair.Key}\" was successfully imported");
                    _log.Info($"Assign Engineering function rights to newly created UMC user group");
                    foreach (string roleIdentifier in pair.Value.Roles)
                    {
                        AssignRoleToUmcUserGroup(pair.Key, roleIdentifier);
                    }
                }
                catch (Exception e)
                {
                    _log.Error($"Failed to import or to assign Role to UMC user group \"{pair.Key}\".... {e.Message}");
                }
            }
        }
        
        /// <summary>
        /// The group's data comes from the server's record. The file supplies only the group name
        /// and its roles.
        /// </summary>
        private void ImportUmcUserGroup(string umcUserGroupName)
        {
            UmcUserGroupInfo umcUserGroupInfo = GetUmcUserGroupInfoFromServer(umcUserGroupName);
            _umacConfigurator.UmcUserGroups.Create(umcUserGroupInfo);
        }
        
        /// <summary>
        /// When the server has no group of that name, the error is logged and null is still
        /// returned, then passed on to Create.
        /// </summary>
        private UmcUserGroupInfo GetUmcUserGroupInfoFromServer(string umcUserGroupName)
        {
            UmcUserGroupInfo umcUserGroupInfo = GetUmcServer().GetUserGroupByName(umcUserGroupName);
            if (umcUserGroupInfo == null)
            {
                _log.Error($"Failed to get information for UMC user group \"{umcUserGroupName}\": No UMC user group with that name exists on the server");
            }
            return umcUserGroupInfo;
        }
        
        /// <summary>
        /// Like the other lookup helpers here, a miss is logged as an error and null is returned,
        /// and the caller decides whether to skip the step.
        /// </summary>
        private UmcUserGroup GetUmcUserGroupByName(string umcUserGroupName)
        {
            UmcUserGroup umcUserGroup = _umacConfigurator.UmcUserGroups.Find(umcUserGroupName);
            if (umcUserGroup == null)
            {
                _log.Error($"Failed to get UMC user group \"{umcUserGroupName}\": No UMC user group with that name exists in the project");
            }
            return umcUserGroup;
        }
        
        /// <summary>
        /// If either the group or the role cannot be found, nothing is assigned; both misses have
        /// already been logged by the lookups.
        /// </summary>
        private void AssignRoleToUmcUserGroup(string umcUserGroupName, string roleIdentifier)
        {
            UmcUserGroup umcUserGroup = GetUmcUserGroupByName(umcUserGroupName);
            Role role = GetRoleByName(roleIdentifier);

            if (role != null && umcUserGroup != null)
            {
                umcUserGroup.Roles.Add(role);
                _log.Info($"Assigned engineering function right \"{roleIdentifier}\" to UMC user group \"{umcUserGroupName}\"");
            }
        }
        
        /// <summary>
        /// Turns the file's UMC server name and password into the stored credentials used by
        /// UmcServerAuthentication.
        /// </summary>
        private void GetUmcServerCredentials(GeneralSettingsDefinition generalSettings)
        {
            string umcServerUsername = "";
            SecureString umcServerPassword = null;

            if (string.IsNullOrEmpty(generalSettings.UmcServerUsername))
            {
                _log.Warn("No UMC server username is specified in the configuration file");
            }
            else
            {
                umcServerUsername = generalSettings.UmcServerUsername;
                _log.Info("UMC server username was successfully read from configuration file");
            }
            if (string.IsNullOrEmpty(generalSettings.UmcServerPassword))
            {
                _log.Warn("No UMC server password is specified in the configuration file");
            }
            else
            {
                // The server password is copied into the SecureString as written in the file.
                // Unlike project user and protector passwords, it never goes through
                // CryptoHelper.Decrypt.
                umcServerPassword = new SecureString();
                
                var value = generalSettings.UmcServerPassword;
                foreach (var chr in value)
                {
                    umcServerPassword.AppendChar(chr);
                }
                
                _log.Info("UMC server password was successfully read from configuration file");
            }
            // Both values must be present before the fields change. A file with only one of them
            // leaves the previous credentials, or none, in place.
            if (string.IsNullOrEmpty(umcServerUsername) == false && umcServerPassword != null && umcServerPassword.Length > 0)
            {
                _umcServerUsername = umcServerUsername;
                _umcServerPassword = umcServerPassword;
            }
        }

        /// <summary>
        /// Each call adds UmcServerAuthentication to the server's Authentication event. The handler
        /// reads the fields when the event fires, so it always supplies the credentials stored at
        /// that moment.
        /// </summary>
        private UmcServer GetUmcServer()
        {
            if (_umcServerUsername == null || _umcServerPassword == null)
            {
                throw new InvalidOperationException("Failed to access UMC server: UMC user name and password are not set");
            }

            UmcServer umcServer = _umcServerConfigurator.UmcServer;
            umcServer.Authentication += UmcServerAuthentication;
            return umcServer;
        }
        
        /// <summary>
        /// Copies the stored name and password into the credentials object the server passes with
        /// the event.
        /// </summary>
        private void UmcServerAuthentication(object sender, UmcAuthenticationEventArgs e)
        {
            e.UmcCredentials.Name = _umcServerUsername;
            e.UmcCredentials.SetPassword(_umcServerPassword);
        }
        
        private bool UmcUserGroupExists(string umcUserGroupName)
        {
            return _umacConfigurator.UmcUserGroups.Find(umcUserGroupName) != null;
        }

        /// <summary>
        /// The key "Anonymous" activates the built-in anonymous account instead of creating a user.
        /// Every other name is created with its password, comment and session timeout. In both
        /// cases each role listed for the user is then assigned.
        /// </summary>
        private void ImportProjectUsers(UmcUmacConfiguration configuration)
        {
            Dictionary<string, SecureString> Cred = new Dictionary<string, SecureString>(); 
            
            // All passwords are read, and decrypted if needed, before any user is touched. Any
            // exception thrown during decryption therefore surfaces before the project's users
            // change.
            foreach (var pair in configuration.ImportConfig.ProjectUsers)
            {
                GetProjectUserPassword(configuration, pair, Cred);
            }

            foreach (var pair in configuration.ImportConfig.ProjectUsers)
            {
                // With overwrite, an active anonymous account is first deactivated, which strips
                // all its roles, and then activated again, so it ends up with only the file's
                // roles. Without overwrite it is left exactly as it is, roles included.
                if (pair.Key.Equals("Anonymous"))
                {
                    if (AnonymousUserIsActive())
                    {
                        if (configuration.GeneralSettings.OverwriteConfiguration)
                        {
                            _log.Info("Anonymous user is already activated and overwrite parameter is set. Updating Anonymous user roles");
                            DeactivateAnonymousUser();
                        }
                        else
                        {
                            _log.Info("Anonymous user is already activated and overwrite parameter is not set. No changes will be made to this user");
                            continue;
                        }
                    }

                    // Also reached when the anonymous account was inactive, so a file that lists
                    // "Anonymous" switches it on whatever the overwrite setting.
                    _umacConfigurator.ActivateAnonymousUser();
                    _log.Info("Assign roles to Anonymous user");
                }
                else
                {
                    if (ProjectUserExists(pair.Key))
                    {
                        if (configuration.GeneralSettings.OverwriteConfiguration)
                        {
                            _log.Info($"Project user \"{pair.Key}\" already exists and overwrite parameter is set. Deleting project user and recreating it with new configuration");
                            try
                            {
                                // With overwrite, an existing user is replaced by deleting it and
                                // creating it again below.
                                GetProjectUserByName(pair.Key).Delete();
                            }
                            catch (Exception e)
                            {
                                // Two refusals are recognized by message text: deleting the
                                // logged-in user, and removing a user needed to keep a
                                // system-defined role assigned. In those cases the user is kept,
                                // and only its roles are brought in line with the file; its
                                // comment and session timeout are not updated. Any other error is
                                // rethrown.
                                if (e.Message.Contains("Logged-in user cannot delete / deactivate itself") ||
                                    e.Message.Contains("Operation failed. At least one user or user group must be assigned the system-defined role"))
                                {
                                    _log.Warn($"Project user \"{pair.Key}\" currently is logged-in, try to add new roles and removed not configured roles...");
                                    ImportAndRemovedRolesToLoggedInUser(pair.Key, pair.Value.Roles);
                                    continue;
                                }
                                throw;
                            }
                            _log.Info($"Project user \"{pair.Key}\" was successfully deleted");
                        }
                        else
                        {
                            _log.Warn($"Project user \"{pair.Key}\" already exists and overwrite parameter is not set. No changes will be made to this user");
                            continue;
                        }
                    }

                    // TryGetValue leaves the password null when there is no entry.
                    // GetProjectUserPassword omits an entry only for "Anonymous" with no password,
                    // which is handled above, so every name reaching this line has an entry.
                    SecureString password;
                    Cred.TryGetValue(pair.Key, out password);
                    
                    ProjectUser importUser = _umacConfigurator.ProjectUsers.Create(pair.Key, password);
                    importUser.Comment = pair.Value.Comment;
                    importUser.SessionTimeOut = pair.Value.SessionTimeOut;
                    _log.Info($"Project user \"{pair.Key}\" was successfully created");
                    _log.Info("Assign roles to newly created project user");
                }

                // Runs for the anonymous account and for newly created users alike. The logged-in
                // fallback and the no-overwrite cases skip it through continue.
                foreach (string roleIdentifier in pair.Value.Roles)
                {
                    AssignRoleToProjectUser(pair.Key, roleIdentifier);
                }
            }
        }

        private void AssignRoleToProjectUser(string userName, string roleIdentifier)
        {
            ProjectUser projectUser = GetProjectUserByName(userName);
            Role role = GetRoleByName(roleIdentifier);

            if (role != null && projectUser != null)
            {
                projectUser.Roles.Add(role);
                _log.Info($"Assigned role \"{roleIdentifier}\" to project user  \"{userName}\"");
            }
        }

        /// <summary>
        /// Brings a user's roles to exactly the given list without deleting the user. For example,
        /// current roles A and B with the list [B, C] add C and remove A, leaving B and C.
        /// </summary>
        private void ImportAndRemovedRolesToLoggedInUser(string userName, List<string> newRolesList)
        {
            var projectUser = GetProjectUserByName(userName);
            
            if (projectUser != null)
            {
                foreach (var roleIdentifier in newRolesList)
                {
                    Role role = GetRoleByName(roleIdentifier);
                    var existingRole = projectUser.Roles.Find(roleIdentifier);
                    if (role != null && existingRole == null)
                    {
                        projectUser.Roles.Add(role);
                        _log.Info($"Assigned role \"{roleIdentifier}\" to project user  \"{userName}\"");
                    }
                }
                // ToList takes a snapshot, so roles can be removed from the live collection while
                // the loop runs. Removal compares identifiers against the list.
                foreach (var existingRole in projectUser.Roles.Where(role => newRolesList.Contains(role.Identifier) == false).ToList())
                {
                    projectUser.Roles.Remove(existingRole);
                    _log.Info($"Removed role \"{existingRole.Name}\" from project user \"{userName}\"");
                }
            }
        }
        
        private ProjectUser GetProjectUserByName(string userName)
        {
            ProjectUser projectUser = _umacConfigurator.ProjectUsers.Find(userName);
            if (projectUser == null)
            {
                _log.Error($"Failed to get user with name \"{userName}\": No user with this name exists in the project");
            }
            return projectUser;
        }
        
        /// <summary>
        /// A null AnonymousUser counts as inactive.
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
        /// An empty password gives "Anonymous" no entry at all, while any other user gets an empty
        /// SecureString and a warning. A non-empty value is decrypted first when the file is
        /// encrypted.
        /// </summary>
        private void GetProjectUserPassword(UmcUmacConfiguration conf, KeyValuePair<string, ImportConfigDefinition.ProjectUserDefinition> projectUserDefinition,
            Dictionary<string, SecureString> credentials)
        {
            SecureString password = new SecureString();

            if (string.IsNullOrEmpty(projectUserDefinition.Value.Password))
            {
                if (projectUserDefinition.Key.Equals("Anonymous"))
                {
                    _log.Info("Anonymous user definition found in config file. Anonymous user will be created");
                    return;
                }
                _log.Warn($"No password is specified for project user \"{projectUserDefinition.Key}\" in the configuration file");
            }
            else
            {
                var value = projectUserDefinition.Value.Password;

                // Decryption uses the file's salt and initialization vector together with the
                // secret checked in Import.
                if (_encrypted)
                {
                    value = CryptoHelper.Decrypt(conf.EncryptionConfiguration.Salt, conf.EncryptionConfiguration.InitializationVector, _secret, value);
                }
                
                foreach (var chr in value)
                {
                    password.AppendChar(chr);
                }
            }
            
            credentials.Add(projectUserDefinition.Key, password);
        }

        /// <summary>
        /// For an existing role, overwrite clears only its engineering rights before reassigning
        /// them. Its comment is kept, and device rights from the file are added on top of those
        /// already assigned rather than replacing them.
        /// </summary>
        private void ImportCustomRoles(UmcUmacConfiguration configuration)
        {
            foreach (var pair in configuration.ImportConfig.CustomRoles)
            {
                if (CustomRoleExists(pair.Key))
                {
                    if (configuration.GeneralSettings.OverwriteConfiguration)
                    {
                        _log.Info($"Custom role \"{pair.Key}\" already exists and overwrite parameter is set. Updating role's engineering function rights according to the configuration file");
                        UnassignAllEngineeringFunctionRightsFromCustomRole(pair.Key);
                        _log.Info($"Successfully removed all previously assigned engineering function rights from custom role \"{pair.Key}\"");
                    }
                    else
                    {
                        _log.Warn($"Custom role \"{pair.Key}\" already exists and overwrite parameter is not set. No changes will be made to this role");
                        continue;
                    }
                }
                else
                {
                    // A missing comment becomes an empty string when the role is created.
                    _umacConfigurator.CustomRoles.Create(pair.Key, pair.Value.Comment ?? "");
                    _log.Info($"Custom role \"{pair.Key}\" was successfully created");
                }

                _log.Info($"Assign Engineering function rights to custom role \"{pair.Key}\"");
                foreach (var engineeringFunctionRightIdentifier in pair.Value.EngineeringFunctionRights)
                {
                    AssignEngineeringFunctionRightToCustomRole(pair.Key, engineeringFunctionRightIdentifier);
                }

                _log.Info($"Assign device runtime rights to custom role \"{pair.Key}\"");
                AssignDeviceRuntimeFunctionRightsToCustomRole(pair.Key, pair.Value.DeviceFunctionRights);
            }
        }

        /// <summary>
        /// Each section is paired with a device type. The type matters only for "*" keys and for
        /// the log text.
        /// </summary>
        private void AssignDeviceRuntimeFunctionRightsToCustomRole(string customRoleName, ImportConfigDefinition.DeviceFunctionRights deviceFunctionRights)
        {
            foreach (var pair in deviceFunctionRights.PLCs)
            {
                AssignDeviceRuntimeFunctionRightToDevice(customRoleName, pair.Key, pair.Value, DeviceType.Plc);
            }
            foreach (var pair in deviceFunctionRights.HMIs)
            {
                AssignDeviceRuntimeFunctionRightToDevice(customRoleName, pair.Key, pair.Value, DeviceType.Hmi);
            }

            foreach (var pair in deviceFunctionRights.Devices)
            {
                AssignDeviceRuntimeFunctionRightToDevice(customRoleName, pair.Key, pair.Value, DeviceType.Other);
            }
        }
        /// <summary>
        /// A "*" key applies the rights to every device in _umacDevices whose type equals the
        /// section's type. Any other key must name a device in _umacDevices, or a warning is logged
        /// and nothing is assigned, which happens for every key when the helper was built without a
        /// device dictionary. For example, "*" under PLCs with devices P1 (Plc) and H1 (Hmi)
        /// assigns to P1 only.
        /// </summary>
        private void AssignDeviceRuntimeFunctionRightToDevice(string customRoleName, string umacDeviceName, ImportConfigDefinition.UmacDeviceFunctionRights deviceFunctionRights, DeviceType deviceType)
        {
            if (umacDeviceName == "*")
            {
                foreach (var pair in _umacDevices)
                {
                    if (BasicHelper.GetTypeOfDevice(pair.Value.Parent as Device) == deviceType)
                    {
                        foreach (string engineeringFunctionRightIdentifier in deviceFunctionRights.AssignedDeviceFunctionRights)
                        {
                            AssignDeviceRuntimeFunctionRightToCustomRole(pair.Key, customRoleName, engineeringFunctionRightIdentifier, deviceType);
                        }
                    }
                }
            }
            else if (_umacDevices.ContainsKey(umacDeviceName))
            {
                foreach (string engineeringFunctionRightIdentifier in deviceFunctionRights.AssignedDeviceFunctionRights)
                {
                    AssignDeviceRuntimeFunctionRightToCustomRole(umacDeviceName, customRoleName, engineeringFunctionRightIdentifier, deviceType);
                }
            }
            else
            {
                _log.Warn($"Device \"{umacDeviceName}\" does not exist, function rights can not be assigned");
            }
        }

        /// <summary>
        /// Follows the same keep-or-replace flow as UMC groups but has no surrounding try. A server
        /// or creation error for one user therefore ends the whole import instead of moving on to
        /// the next user.
        /// </summary>
        private void ImportUmcUsers(UmcUmacConfiguration configuration)
        {
            foreach (var pair in configuration.ImportConfig.UmcUsers)
            {
                if (UmcUserExists(pair.Key))
                {
                    if (configuration.GeneralSettings.OverwriteConfiguration)
                    {
                        _log.Info($"UMC user \"{pair.Key}\" already exists and overwrite parameter is set. Removing UMC user from project and recreating it with new configuration");
                        UmcUser umcUser = GetUmcUserByName(pair.Key);
                        if (umcUser != null)
                        {
                            umcUser.Delete();
                            _log.Info($"UMC user \"{pair.Key}\" was successfully removed from the project");
                        }
                    }
                    else
                    {
                        _log.Warn($"UMC user \"{pair.Key}\" already exists in the project and overwrite parameter is not set. No changes will be made to this group");
                        continue;
                    }
                }
                // Also reached after an existing user was deleted under overwrite, so the user is
                // recreated from the server's current data.
                ImportUmcUser(pair.Key);
                _log.Info($"UMC user \"{pair.Key}\" was successfully imported");
                _log.Info($"Assign Engineering function rights to newly created UMC user");
                foreach (string roleIdentifier in pair.Value.Roles)
                {
                    AssignRoleToUmcUser(pair.Key, roleIdentifier);
                }
            }
        }
        
        private bool UmcUserExists(string umcUserName)
        {
            return _umacConfigurator.UmcUsers.Find(umcUserName) != null;
        }
        
        private UmcUser GetUmcUserByName(string umcUserName)
        {
            UmcUser umcUser = _umacConfigurator.UmcUsers.Find(umcUserName);
            if (umcUser == null)
            {
                _log.Error($"Failed to get UMC user \"{umcUserName}\": No UMC user with that name exists in the project");
            }
            return umcUser;
        }
        
        private void ImportUmcUser(string umcUserName)
        {
            UmcUserInfo umcUserInfo = GetUmcUserInfoFromServer(umcUserName);
            _umacConfigurator.UmcUsers.Create(umcUserInfo);
        }
        
        private UmcUserInfo GetUmcUserInfoFromServer(string umcUserName)
        {
            UmcUserInfo umcUserInfo = GetUmcServer().GetUserByName(umcUserName);
            if (umcUserInfo == null)
            {
                _log.Error($"Failed to get information for UMC user \"{umcUserName}\": No UMC user with that name exists on the server");
            }
            return umcUserInfo;
        }
        
        private void AssignRoleToUmcUser(string umcUserName, string roleIdentifier)
        {
            UmcUser umcUser = GetUmcUserByName(umcUserName);
            Role role = GetRoleByName(roleIdentifier);

            if (role != null && umcUser != null)
            {
                umcUser.Roles.Add(role);
                _log.Info($"Assigned engineering function right \"{roleIdentifier}\" to UMC user \"{umcUserName}\"");
            }
        }

        /// <summary>
        /// Relies on the role existing. ImportCustomRoles calls this only after it has found or
        /// created the role.
        /// </summary>
        private void AssignEngineeringFunctionRightToCustomRole(string customRoleName, string engineeringFunctionRightIdentifier)
        {
            CustomRole customRole = GetCustomRoleByName(customRoleName);
            EngineeringFunctionRight engineeringFunctionRight = GetEngineeringFunctionRightByIdentifier(engineeringFunctionRightIdentifier);

            if (engineeringFunctionRight != null)
            {
                customRole.AssignedEngineeringRights.Add(engineeringFunctionRight);
                _log.Info($"Assigned engineering function right \"{engineeringFunctionRightIdentifier}\" to custom role \"{customRoleName}\"");
            }
        }

        /// <summary>
        /// The right is looked up among the rights the named device offers, and a missing right is
        /// logged and skipped. The device is read from _umacDevices by direct indexing, so callers
        /// pass only keys present there.
        /// </summary>
        private void AssignDeviceRuntimeFunctionRightToCustomRole(string umacDeviceName, string customRoleName, string engineeringFunctionRightIdentifier, DeviceType deviceType)
        {
            CustomRole customRole = GetCustomRoleByName(customRoleName);
            DeviceFunctionRight deviceFunctionRight = GetDeviceFunctionRuntimeRightByIdentifier(umacDeviceName, engineeringFunctionRightIdentifier);

            if (deviceFunctionRight != null)
            {
                customRole.AssignDeviceFunctionRight(_umacDevices[umacDeviceName], deviceFunctionRight);
                _log.Info($"Assigned device runtime right \"{engineeringFunctionRightIdentifier}\" to custom role \"{customRoleName}\" on the \"{deviceType}\" device \"{umacDeviceName}\"");
            }
        }

        /// <summary>
        /// Searches only the given device's available rights. If nothing is found it logs the miss
        /// and returns null.
        /// </summary>
        private DeviceFunctionRight GetDeviceFunctionRuntimeRightByIdentifier(string umacDeviceName, string deviceFunctionRightIdentifier)
        {
            DeviceFunctionRight deviceFunctionRigh = _umacDevices[umacDeviceName].AvailableDeviceFunctionRights.Find(deviceFunctionRightIdentifier);

            if (deviceFunctionRigh == null)
            {
                _log.Error($"Failed to get device runtime function right with identifier \"{deviceFunctionRightIdentifier}\": No device runtime function right with this identifier exists on the device: \"{umacDeviceName}\"");
            }

            return deviceFunctionRigh;
        }
        
        private EngineeringFunctionRight GetEngineeringFunctionRightByIdentifier(string engineeringFunctionRightIdentifier)
        {
            EngineeringFunctionRight engineeringFunctionRight = _umacConfigurator.EngineeringFunctionRights.Find(engineeringFunctionRightIdentifier);
            if (engineeringFunctionRight == null)
            {
                _log.Error($"Failed to get engineering function right with identifier \"{engineeringFunctionRightIdentifier}\": No engineering function right with this identifier exists in the project");
            }
            return engineeringFunctionRight;
        }
        
        /// <summary>
        /// ToList takes a snapshot so that removals do not disturb the loop. A false result from
        /// Remove is only logged, and the loop continues with the next right.
        /// </summary>
        private void UnassignAllEngineeringFunctionRightsFromCustomRole(string customRoleName)
        {
            CustomRole customRole = GetCustomRoleByName(customRoleName);

            foreach (var engineeringFunctionRight in customRole.AssignedEngineeringRights.ToList())
            {
                if (customRole.AssignedEngineeringRights.Remove(engineeringFunctionRight) == false)
                {
                    _log.Error($"Failed to unassign engineering function right \"{engineeringFunctionRight.Identifier}\" from custom role \"{customRoleName}\": Unknown error");
                }
            }
        }
        
        private CustomRole GetCustomRoleByName(string customRoleName)
        {
            CustomRole customRole = _umacConfigurator.CustomRoles.Find(customRoleName);
            if (customRole == null)
            {
                _log.Error($"Failed to get custom role with identifier \"{customRoleName}\": No custom role with this name exists in the project");
            }
            return customRole;
        }
        
        private bool CustomRoleExists(string identifier)
        {
            return _umacConfigurator.CustomRoles.Find(identifier) != null;
        }
        
        /// <summary>
        /// Existing custom device rights are never changed, whatever the overwrite setting. Only a
        /// right that is absent is created, with the file's group and comment.
        /// </summary>
        private void ImportCustomDeviceFunctionRights(UmcUmacConfiguration configuration)
        {
            foreach (var pair in configuration.ImportConfig.CustomDeviceFunctionRights)
            {
                if (CustomDeviceFunctionRightExists(pair.Key))
                {
                    _log.Warn($"Custom device function right \"{pair.Key}\" already exists in the project");
                    continue;
                }

                _umacConfigurator.CustomDeviceFunctionRights.Create(pair.Key, pair.Value.Group, pair.Value.Comment);
                _log.Info($"Custom device function right \"{pair.Key}\" was successfully imported");
            }
        }
        
        /// <summary>
        /// An exception from Find is logged as a warning and treated as "not found", so the caller
        /// then tries to create the right.
        /// </summary>
        private bool CustomDeviceFunctionRightExists(string functionRightName)
        {
            try
            {
                return (_umacConfigurator.CustomDeviceFunctionRights.Find(functionRightName) != null);
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to get custom device function right \"{functionRightName}\": No custom device function right with that name exists in the project, exception: {ex.Message}");
            }
            
            return false;
        }

        /// <summary>
        /// System roles are searched before custom roles, so a custom role with the same identifier
        /// as a system role is never returned here.
        /// </summary>
        private Role GetRoleByName(string roleIdentifier)
        {
            Role roleByName = _umacConfigurator.SystemRoles.Find(roleIdentifier);

            if (roleByName == null)
            {
                roleByName = _umacConfigurator.CustomRoles.Find(roleIdentifier);
            }

            if (roleByName == null)
            {
                _log.Error($"Failed to get role with identifier \"{roleIdentifier}\": No system or custom role with this identifier/name exists in the project");
            }

            return roleByName;
        }

        #endregion

        #region Delete
        /// <summary>
        /// Each enabled category is copied into a list first and deleted from that list, so the
        /// live collection is not changed while it is being enumerated. The order is UMC groups,
        /// UMC users, project users, and custom roles last, after the users that held them.
        /// </summary>
        private void DeleteConfigurationFromSingleTiaProject(string protectorUserName, bool deleteProjectUsers, bool deleteUmcUserGroups, bool deleteCustomRoles, bool deleteUmcUsers)
        {
            _log.Info("Delete existing configuration from TIA Portal project according to configuration file");

            if (deleteUmcUserGroups)
            {
                _log.Info($"Remove UMC user groups from the project");
                var umcUserGroups = new List<UmcUserGroup>();
                foreach (UmcUserGroup umcUserGroup in _umacConfigurator.UmcUserGroups)
                {
                    umcUserGroups.Add(umcUserGroup);
                }
                foreach (var umcUserGroup in umcUserGroups)
                {
                    _log.Info($"Remove UMC user group {umcUserGroup.Name}");
                    umcUserGroup.Delete();
                }
                _log.Info($"Finished removing UMC user groups from TIA Portal project");
            }
            
            if (deleteUmcUsers)
            {
                _log.Info($"Remove UMC users from the project");
                var umcUsers = new List<UmcUser>();
                foreach (UmcUser umcUser in _umacConfigurator.UmcUsers)
                {
                    umcUsers.Add(umcUser);
                }
                foreach (var umcUser in umcUsers)
                {
                    _log.Info($"Remove UMC user {umcUser.Name}");
                    umcUser.Delete();
                }
                _log.Info($"Finished removing UMC users from TIA Portal project");
            }
            if (deleteProjectUsers)
            {
                _log.Info($"Delete local project users");
                var projectUsers = new List<ProjectUser>();
                foreach (ProjectUser projectUser in _umacConfigurator.ProjectUsers)
                {
                    // The user whose credentials are set in UmacCredentialsSetter is skipped, and
                    // the anonymous account is deactivated instead of deleted. Every other project
                    // user is queued for deletion.
                    Credentials credentials = UmacCredentialsSetter.CredentialsAreSet ? UmacCredentialsSetter.GetCredentials() : null;
                    if (credentials != null && projectUser.Name == credentials.UserName)
                    {
                        _log.Info("Skip currently logged in user");
                    }
                    else if (projectUser.Name == "Anonymous")
                    {
                        if (AnonymousUserIsActive())
                        {
                            _log.Info("Deactivate Anonymous user");
                            DeactivateAnonymousUser();
                        }
                    }
                    else
                    {
                        projectUsers.Add(projectUser);
                    }
                }
                
                foreach (var projectUser in projectUsers)
                {
                    _log.Info($"Delete project user {projectUser.Name}");
                    try
                    {
                        projectUser.Delete();
                    }
                    catch (Exception e)
                    {
                        // Only the logged-in-user refusal is tolerated here. The system-role
                        // message that ImportProjectUsers accepts is not, so that error is
                        // rethrown and stops the import.
                        if (e.Message.Contains("Logged-in user cannot delete / deactivate itself"))
                        {
                            _log.Warn($"Project user \"{projectUser.Name}\" currently is logged-in, delete this user is not possible...");
                            continue;
                        }
                        throw;
                    }
                }
                _log.Info($"Finished deleting project users from TIA Portal project");
            }
            
            if (deleteCustomRoles)
            {
                _log.Info($"Delete custom roles");
                var customRoles = new List<CustomRole>();
                foreach (CustomRole customRole in _umacConfigurator.CustomRoles)
                {
                    customRoles.Add(customRole);
                }

                foreach (var customRole in customRoles)
                {
                    _log.Info($"Delete custom role {customRole.Name}");
                    customRole.Delete();
                }

                _log.Info($"Finished deleting custom roles from TIA Portal project");
            }
        }

        /// <summary>
        /// Removes every role of the anonymous account through a snapshot and then deactivates it.
        /// Both callers here invoke it only after AnonymousUserIsActive returned true.
        /// </summary>
        private void DeactivateAnonymousUser()
        {
            if (!_umacConfigurator.AnonymousUser.IsActive)
            {
                _log.Info("Failed to deactivate anonymous user: Anonymous user is already deactivated");
            }

            foreach (Role role in _umacConfigurator.AnonymousUser.Roles.ToList())
            {
                _umacConfigurator.AnonymousUser.Roles.Remove(role);
            }

            _umacConfigurator.AnonymousUser.Deactivate();
        }
        #endregion

        #region Protect Project

        /// <summary>
        /// Reads the protector name and password from the general settings, decrypting the password
        /// when the file is encrypted. Missing values are only logged as warnings.
        /// </summary>
        private void ProtectProject(UmcUmacConfiguration umacConfiguration)
        {
            string username = "";
            SecureString password = new SecureString();
            GeneralSettingsDefinition generalSettings = umacConfiguration.GeneralSettings;

            if (string.IsNullOrEmpty(generalSettings.ProjectProtectorUsername))
            {
                _log.Warn("No project username is specified in the configuration file\n");
            }
            else
            {
                _log.Info("Project username was successfully read from configuration file");
                username = generalSettings.ProjectProtectorUsername;
            }

            if (string.IsNullOrEmpty(generalSettings.ProjectProtectorPassword))
            {
                _log.Warn("No project password is specified in the configuration");
            }
            else
            {
                string value = generalSettings.ProjectProtectorPassword;
                // The decrypted text replaces the file's value before it is copied into the
                // SecureString.
                if (_encrypted)
                {
                    value = CryptoHelper.Decrypt(
                        umacConfiguration.EncryptionConfiguration.Salt,
                        umacConfiguration.EncryptionConfiguration.InitializationVector, _secret,
                        generalSettings.ProjectProtectorPassword);
                }
                
                foreach (var chr in value)
                {
                    password.AppendChar(chr);
                }

                _log.Info("Project password was successfully read from configuration file");
            }
            
            // Existing engineering function rights are taken to mean the project is already
            // protected, and then no protection is attempted.
            if (_umacConfigurator.EngineeringFunctionRights.Count > 0)
            {
                _log.Info($"Project is already protected, protector user {username} will not be added, skip protection... ");
            }
            else
            {
                // A name and a non-empty password are both required; otherwise the method returns
                // without protecting, with only the earlier warnings logged.
                if (string.IsNullOrEmpty(username) == false && password.Length > 0)
                {
                    try
                    {
                        // A throwaway user is created with the protector password and deleted at
                        // once. If creating it throws, ProtectProject is never reached and the
                        // catch below reports the error.
                        string dummyName = "ThisIsTestProtectorUserToDelete";
                        _umacConfigurator.ProjectUsers.Create(dummyName, password).Delete();
                        _tiaProject.ProtectProject(username, password);
                        _log.Info("Project successfully protected");
                    }
                    catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
                    {
                     
                        _log.Error("Could not protect the project with user: " + username);
                        
                        // When the engineering error carries exactly one detail message, that text
                        // becomes the message of the thrown OpennessAccessException instead of the
                        // general message.
                        if (((EngineeringException)ex).DetailMessageData.Count == 1)
                        {
                            var text = ((EngineeringException)ex).DetailMessageData[0].Text;
                            _log.Error(text.Trim());
                            throw new OpennessAccessException(text);
                        }
                        
                        throw new OpennessAccessException(ex.Message?.Trim());
                    }
                }
            }
        }
        #endregion
    }
}
