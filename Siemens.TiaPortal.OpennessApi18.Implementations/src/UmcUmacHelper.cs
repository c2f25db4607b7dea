/*
 * Copies user-management settings between a TIA Portal project and a JSON configuration file, in
 * both directions. Export reads the project's custom roles, project users, UMC user groups and UMC
 * users through the UMAC configurator, builds a UmcUmacConfiguration and writes it with
 * BasicHelper.WriteJson. Import reads such a file, checks an optional secret and may clear
 * existing entries. It then protects the project and creates custom device function rights, custom
 * roles, project users, UMC user groups and UMC users in that order, so each step can assign roles
 * made by an earlier one. UMC entries are looked up on the UMC server with credentials from the
 * file, which are kept in fields between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.Umac;
using Siemens.TiaPortal.OpennessApi18.Implementations;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig.ImportConfigDefinition;
using Siemens.TiaPortal.OpennessContracts.Models.UMAC;

namespace Siemens.TiaPortal.OpennessApi18.Implementations
{
  /// <summary>
  /// Holds the project, its two configurators and a name-keyed device map. One instance can run
  /// both Export and Import. Import leaves decryption state and UMC server credentials in fields,
  /// and the private helpers it calls read them from there.
  /// </summary>
  public class UmcUmacHelper
  {
    /// <summary>
    /// Set by GetUmcServerCredentials only when the file gives both a name and a non-empty
    /// password. GetUmcServer refuses to run while either is null, and UmcServerAuthentication
    /// passes both to the server.
    /// </summary>
    private string _umcServerUsername;
    private SecureString _umcServerPassword;

    /// <summary>
    /// Set by Import when the file carries a hashed secret that matches the given secret. While
    /// true, project user passwords and the protector password are decrypted with _secret before
    /// use. Nothing in this class resets these two fields, so they stay set for later calls on the
    /// same instance.
    /// </summary>
    private bool _encrypted;
    private string _secret;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly UmacConfigurator _umacConfigurator;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly UmcServerConfigurator _umcServerConfigurator;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly Siemens.Engineering.ProjectBase _tiaProject;
    /// <summary>
    /// Maps device names, as used as keys in the file's PLC, HMI and device sections, to UMAC
    /// devices. Export writes one entry per key, and import resolves names and the "*" wildcard
    /// against it.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly Dictionary<string, UmacDevice> _umacDevices;
    private ILog _log = LogManager.GetLogger(typeof (UmcUmacHelper));

    /// <summary>
    /// Uses the caller's device dictionary, so export and import can handle device function rights
    /// for those devices. Every argument is required; a null one raises ArgumentNullException.
    /// </summary>
    public UmcUmacHelper(
      UmacConfigurator umacConfigurator,
      UmcServerConfigurator umcServerConfigurator,
      Siemens.Engineering.ProjectBase tiaProject,
      Dictionary<string, UmacDevice> umacDevices)
    {
      this._umacConfigurator = umacConfigurator ?? throw new ArgumentNullException(nameof (umacConfigurator));
      this._umcServerConfigurator = umcServerConfigurator ?? throw new ArgumentNullException(nameof (umcServerConfigurator));
      this._umacDevices = umacDevices ?? throw new ArgumentNullException(nameof (umacDevices));
      this._tiaProject = tiaProject ?? throw new ArgumentNullException(nameof (tiaProject));
    }

    /// <summary>
    /// Works like the other constructor but starts with an empty device dictionary. Export then
    /// writes no device rights, and import finds no device for any named or wildcard device entry.
    /// </summary>
    public UmcUmacHelper(
      UmacConfigurator umacConfigurator,
      UmcServerConfigurator umcServerConfigurator,
      Siemens.Engineering.ProjectBase tiaProject)
    {
      this._umacConfigurator = umacConfigurator ?? throw new ArgumentNullException(nameof (umacConfigurator));
      this._umcServerConfigurator = umcServerConfigurator ?? throw new ArgumentNullException(nameof (umcServerConfigurator));
      this._tiaProject = tiaProject ?? throw new ArgumentNullException(nameof (tiaProject));
      this._umacDevices = new Dictionary<string, UmacDevice>();
    }

    /// <summary>
    /// Builds the whole configuration in memory and writes the file only as the last step, so a
    /// failure before that step writes nothing. Engineering and non-recoverable exceptions are
    /// logged and rethrown as OpennessAccessException with the trimmed message. Any other exception
    /// passes through unchanged.
    /// </summary>
    public void Export(string filePath)
    {
      try
      {
        this._log.Info("Start exporting UMC and UMAC configuration of the TIA Portal project");
        UmcUmacConfiguration umcUmacConfiguration = new UmcUmacConfiguration();
        // Each custom role becomes one CustomRoleDefinition keyed by its identifier. It holds the
        // role's engineering right identifiers and, for each known device, the device function
        // rights assigned on that device.
        foreach (CustomRole customRole in (IEnumerable<CustomRole>) this._umacConfigurator.CustomRoles)
        {
          CustomRoleDefinition roleDefinition = new CustomRoleDefinition();
          foreach (EngineeringFunctionRight functionRight in (IEnumerable<EngineeringFunctionRight>) customRole.AssignedEngineeringRights)
            roleDefinition.EngineeringFunctionRights.Add(functionRight.Identifier);
          // Devices come from the constructor that takes the device dictionary; otherwise the
          // dictionary is empty here.
          foreach (KeyValuePair<string, UmacDevice> umacDevice in this._umacDevices)
          {
            UmacDeviceFunctionRights deviceFunctionRights = new UmacDeviceFunctionRights();
            // Custom device function rights found here are also collected, with their group and
            // comment, into ImportConfig.CustomDeviceFunctionRights, so an import can recreate
            // them before any role refers to them. The ContainsKey check keeps one entry per
            // identifier when several roles or devices carry the same right.
            foreach (DeviceFunctionRight assignedDeviceFunctionRight in (IEnumerable<DeviceFunctionRight>) customRole.GetAssignedDeviceFunctionRights(umacDevice.Value))
            {
              deviceFunctionRights.AssignedDeviceFunctionRights.Add(assignedDeviceFunctionRight.Identifier);
              if (assignedDeviceFunctionRight is CustomDeviceFunctionRight && !umcUmacConfiguration.ImportConfig.CustomDeviceFunctionRights.ContainsKey(assignedDeviceFunctionRight.Identifier))
              {
                CustomDeviceFunctionRight deviceFunctionRight = (CustomDeviceFunctionRight) assignedDeviceFunctionRight;
                DeviceFunctionRuntimeRight functionRuntimeRight = new DeviceFunctionRuntimeRight()
                {
                  Comment = deviceFunctionRight.Comment,
                  Group = deviceFunctionRight.Group
                };
                umcUmacConfiguration.ImportConfig.CustomDeviceFunctionRights.Add(deviceFunctionRight.Identifier, functionRuntimeRight);
              }
            }
            // The device's parent hardware decides the section. PLC and HMI each have their own
            // map, and any other type goes to Devices. Import reads these three maps back with the
            // matching DeviceType.
            switch (BasicHelper.GetTypeOfDevice(umacDevice.Value.Parent as Siemens.Engineering.HW.Device))
            {
              case DeviceType.PLC:
                roleDefinition.DeviceFunctionRights.PLCs.Add(umacDevice.Key, deviceFunctionRights);
                break;
              case DeviceType.HMI:
                roleDefinition.DeviceFunctionRights.HMIs.Add(umacDevice.Key, deviceFunctionRights);
                break;
              default:
                roleDefinition.DeviceFunctionRights.Devices.Add(umacDevice.Key, deviceFunctionRights);
                break;
            }
          }
          roleDefinition.Comment = customRole.Comment;
          umcUmacConfiguration.ImportConfig.CustomRoles.Add(((Engineering.Umac.Role) customRole).Identifier, roleDefinition);
          this._log.Info("Export custom role " + ((Engineering.Umac.Role) customRole).Identifier);
        }
        foreach (ProjectUser projectUser in (IEnumerable<ProjectUser>) this._umacConfigurator.ProjectUsers)
        {
          // The Anonymous project user is exported only while it is active. An inactive one is
          // left out, so importing the file does not activate it.
          if (((Engineering.Umac.User) projectUser).Name == "Anonymous" && !this.AnonymousUserIsActive())
          {
            this._log.Info("Skip export Anonymous project user, is not active");
          }
          else
          {
            // Passwords are not read from the project; every exported user gets an empty password.
            // On import this produces a warning and an empty SecureString for that user.
            ProjectUserDefinition projectUserDefinition = new ProjectUserDefinition()
            {
              Password = ""
            };
            foreach (Engineering.Umac.Role role in ((Engineering.Umac.User) projectUser).Roles)
              projectUserDefinition.Roles.Add(role.Identifier);
            projectUserDefinition.Comment = projectUser.Comment;
            projectUserDefinition.SessionTimeOut = projectUser.SessionTimeOut;
            umcUmacConfiguration.ImportConfig.ProjectUsers.Add(((Engineering.Umac.User) projectUser).Name, projectUserDefinition);
            this._log.Info("Export project user " + ((Engineering.Umac.User) projectUser).Name);
          }
        }
        // UMC groups and users are exported with only their names and role identifiers. Import
        // fetches the rest of their data from the UMC server by name.
        foreach (UmcUserGroup umcUserGroup in (IEnumerable<UmcUserGroup>) this._umacConfigurator.UmcUserGroups)
        {
          UmcUserGroupDefinition groupDefinition = new UmcUserGroupDefinition();
          foreach (Engineering.Umac.Role role in (IEnumerable<Engineering.Umac.Role>) umcUserGroup.Roles)
            groupDefinition.Roles.Add(role.Identifier);
          umcUmacConfiguration.ImportConfig.UmcUserGroups.Add(umcUserGroup.Name, groupDefinition);
          this._log.Info("Export umc user group " + umcUserGroup.Name);
        }
        foreach (UmcUser umcUser in (IEnumerable<UmcUser>) this._umacConfigurator.UmcUsers)
        {
          UmcUserDefinition umcUserDefinition = new UmcUserDefinition();
          foreach (Engineering.Umac.Role role in ((Engineering.Umac.User) umcUser).Roles)
            umcUserDefinition.Roles.Add(role.Identifier);
          umcUmacConfiguration.ImportConfig.UmcUsers.Add(((Engineering.Umac.User) umcUser).Name, umcUserDefinition);
          this._log.Info("Export umc user  " + ((Engineering.Umac.User) umcUser).Name);
        }
        BasicHelper.WriteJson<UmcUmacConfiguration>(filePath, umcUmacConfiguration);
        this._log.Info("Finished exporting UMC and UMAC configuration to the TIA Portal project");
      }
      catch (Exception ex) when (ex is Siemens.Engineering.EngineeringException || ex is NonRecoverableException)
      {
        OpennessAccessException accessException = new OpennessAccessException(ex.Message?.Trim());
        this._log.Error("", (Exception) accessException);
        throw accessException;
      }
    }

    /// <summary>
    /// Applies a configuration file to the project. The secret is needed only when the file has a
    /// hashed secret; a missing or wrong secret raises a plain Exception before the project is
    /// touched. The steps run in a fixed order because later steps look up what earlier ones
    /// create: device function rights come before the roles that use them, and roles come before
    /// the users and groups that receive them.
    /// </summary>
    public void Import(string importUmcUmacConfigFile, string secret = null)
    {
      try
      {
        this._log.Info("Start importing UMC and UMAC configuration of the TIA Portal project");
        // ReadJson produces the same UmcUmacConfiguration type that Export writes, so an exported
        // file can be read back here.
        UmcUmacConfiguration configuration = BasicHelper.ReadJson<UmcUmacConfiguration>(importUmcUmacConfigFile);
        // A null section counts as zero, so a file may leave out any section and the matching
        // import step is skipped.
        int customRoleCount = configuration.ImportConfig.CustomRoles?.Count ?? 0;
        int projectUserCount = configuration.ImportConfig.ProjectUsers?.Count ?? 0;
        int umcUserGroupCount = configuration.ImportConfig.UmcUserGroups?.Count ?? 0;
        int umcUserCount = configuration.ImportConfig.UmcUsers?.Count ?? 0;
        int customDeviceFunctionRightCount = configuration.ImportConfig.CustomDeviceFunctionRights?.Count ?? 0;

        // A non-empty HashedSecret marks the file as encrypted. The given secret is hashed with
        // the file's salt and compared with it. On a match, _encrypted and _secret are set so
        // GetProjectUserPassword and ProtectProject can decrypt.
        if (!string.IsNullOrEmpty(configuration.EncryptionConfiguration?.HashedSecret))
        {
          if (string.IsNullOrEmpty(secret))
          {
            this._log.Error("Configuration is encrypted but no secret provided!");
            throw new Exception("Configuration is encrypted but no secret provided!");
          }
          else if (CryptoHelper.HashSecret(secret, configuration.EncryptionConfiguration.Salt) == configuration.EncryptionConfiguration.HashedSecret)
          {
            this._encrypted = true;
            this._secret = secret;
          }
          else
          {
            this._log.Error("Secrets does not match");
            throw new Exception("Configuration is encrypted but provided secret does not match!");
          }
        }
        // Deletion runs before protection and before any import step, and only when at least one
        // delete flag is set in GeneralSettings.
        bool projectUsersFlag = configuration.GeneralSettings.DeleteProjectUsersBeforeImporting;
        bool umcUserGroupsFlag = configuration.GeneralSettings.DeleteUmcUserGroupsBeforeImporting;
        bool customRolesFlag = configuration.GeneralSettings.DeleteCustomRolesBeforeImporting;
        bool umcUsersFlag = configuration.GeneralSettings.DeleteUmcUsersBeforeImporting;
        if (projectUsersFlag || umcUserGroupsFlag || customRolesFlag || umcUsersFlag)
        {
          this.DeleteConfigurationFromSingleTiaProject(
            configuration.GeneralSettings.ProjectProtectorUsername,
            projectUsersFlag,
            umcUserGroupsFlag,
            customRolesFlag,
            umcUsersFlag);
        }
        this.ProtectProject(configuration); // überspringt, wenn bereits geschützt
        if (customDeviceFunctionRightCount > 0)
        {
          this._log.Info("Import custom device function rights into TIA Portal project");
          this.ImportCustomDeviceFunctionRights(configuration);  // prüft Existenz
          this._log.Info("Finished importing custom device function rights  into TIA Portal project");
        }
        if (customRoleCount > 0)
        {
          this._log.Info("Import custom roles into TIA Portal project");
          this.ImportCustomRoles(configuration); // prüft Existenz
          this._log.Info("Finished importing custom roles into TIA Portal project");
        }
        if (projectUserCount > 0)
        {
          this._log.Info("Import project users into TIA Portal project");
          this.ImportProjectUsers(configuration);  // prüft Existenz
          this._log.Info("Finished importing project users into TIA Portal project");
        }
        if (umcUserGroupCount > 0)
        {
          // Credentials are read only when a UMC section has entries, and both UMC steps read them
          // again from the same settings. Without both a name and a password, GetUmcServer later
          // throws InvalidOperationException.
          this.GetUmcServerCredentials(configuration.GeneralSettings);
          this._log.Info("Import UMC user groups into TIA Portal project");
          this.ImportUmcUserGroups(configuration);  // prüft Existenz
          this._log.Info("Finished importing UMC user groups into TIA Portal project");
        }
        if (umcUserCount > 0)
        {
          this.GetUmcServerCredentials(configuration.GeneralSettings);
          this._log.Info("Import UMC users into TIA Portal project");
          this.ImportUmcUsers(configuration);  // prüft Existenz
          this._log.Info("Finished importing UMC users into TIA Portal project");
        }
        this._log.Info("Finished importing UMC and UMAC configuration to the TIA Portal project");
      }
      catch (Exception ex) when (ex is Siemens.Engineering.EngineeringException || ex is NonRecoverableException)
      {
        OpennessAccessException accessException = new OpennessAccessException(ex.Message?.Trim());
        this._log.Error("", (Exception) accessException);
        throw accessException;
      }
    }

    /// <summary>
    /// For each group in the file, an existing group is deleted and recreated when overwrite is
    /// set, and left alone otherwise. Failures while creating a group or assigning its roles,
    /// including missing UMC credentials, are caught per group and logged, so the remaining groups
    /// are still processed.
    /// </summary>
    private void ImportUmcUserGroups(UmcUmacConfiguration configuration)
    {
      foreach (KeyValuePair<string, UmcUserGroupDefinition> umcUserGroup in configuration.ImportConfig.UmcUserGroups)
      {
        if (this.UmcUserGroupExists(umcUserGroup.Key))
        {
          if (configuration.GeneralSettings.OverwriteConfiguration)
          {
            this._log.Info("UMC user group \"" + umcUserGroup.Key + "\" already exists and overwrite parameter is set. Removing UMC user group from project and recreating it with new configuration");
            UmcUserGroup userGroupByName = this.GetUmcUserGroupByName(umcUserGroup.Key);
            if (userGroupByName != null)
            {
              // Deleting the group first lets ImportUmcUserGroup create it again from current
              // server data.
              userGroupByName.Delete();
              this._log.Info("UMC user group \"" + umcUserGroup.Key + "\" was successfully removed from the project");
            }
          }
          else
          {
            this._log.Warn("UMC user group \"" + umcUserGroup.Key + "\" already exists in the project and overwrite parameter is not set. No changes will be made to this group");
            continue;
          }
        }
        try
        {
          this.ImportUmcUserGroup(umcUserGroup.Key);
          this._log.Info("UMC user group \"" + umcUserGroup.Key + "\" was successfully imported");
          this._log.Info("Assign Engineering function rights to newly created UMC user group");
          // Each role is looked up by identifier, first among system roles and then custom roles.
          // An unknown role is logged by GetRoleByName and skipped.
          foreach (string role in umcUserGroup.Value.Roles)
            this.AssignRoleToUmcUserGroup(umcUserGroup.Key, role);
        }
        catch (Exception ex)
        {
          this._log.Error("Failed to import or to assign Role to UMC user group \"" + umcUserGroup.Key + "\".... " + ex.Message);
        }
      }
    }

    private void ImportUmcUserGroup(string umcUserGroupName)
    {
      // The group's details come from the UMC server. A null result is only logged by the lookup
      // and is still passed to Create.
      UmcUserGroupInfo groupInfoFromServer = this.GetUmcUserGroupInfoFromServer(umcUserGroupName);
      this._umacConfigurator.UmcUserGroups.Create(groupInfoFromServer);
    }

    private UmcUserGroupInfo GetUmcUserGroupInfoFromServer(string umcUserGroupName)
    {
      UmcUserGroupInfo userGroupByName = this.GetUmcServer().GetUserGroupByName(umcUserGroupName);
      if (userGroupByName == null)
        this._log.Error("Failed to get information for UMC user group \"" + umcUserGroupName + "\": No UMC user group with that name exists on the server");
      return userGroupByName;
    }

    private UmcUserGroup GetUmcUserGroupByName(string umcUserGroupName)
    {
      UmcUserGroup umcUserGroup = this._umacConfigurator.UmcUserGroups.Find(umcUserGroupName);
      if (umcUserGroup == null)
        this._log.Error("Failed to get UMC user group \"" + umcUserGroupName + "\": No UMC user group with that name exists in the project");
      return umcUserGroup;
    }

    /// <summary>
    /// Returns without a change when either lookup failed; each failed lookup has already logged an
    /// error.
    /// </summary>
    private void AssignRoleToUmcUserGroup(string umcUserGroupName, string roleIdentifier)
    {
      UmcUserGroup umcUserGroupByName = this.GetUmcUserGroupByName(umcUserGroupName);
      Engineering.Umac.Role roleByName = this.GetRoleByName(roleIdentifier);
      if (roleByName == null || umcUserGroupByName == null)
        return;
      umcUserGroupByName.Roles.Add(roleByName);
      this._log.Info("Assigned engineering function right \"" + roleIdentifier + "\" to UMC user group \"" + umcUserGroupName + "\"");
    }

    /// <summary>
    /// Reads the name and password from the general settings into locals, and copies them to the
    /// fields only when both are present. If either is missing, warnings are logged and the fields
    /// keep whatever an earlier call stored, which may be null. For example, the name admin with an
    /// empty password leaves both fields unchanged.
    /// </summary>
    private void GetUmcServerCredentials(GeneralSettingsDefinition generalSettings)
    {
      string umcServerUsername = "";
      SecureString umcServerPassword = null;
      if (string.IsNullOrEmpty(generalSettings.UmcServerUsername))
      {
        this._log.Warn("No UMC server username is specified in the configuration file");
      }
      else
      {
        umcServerUsername = generalSettings.UmcServerUsername;
        this._log.Info("UMC server username was successfully read from configuration file");
      }
      if (string.IsNullOrEmpty(generalSettings.UmcServerPassword))
      {
        this._log.Warn("No UMC server password is specified in the configuration file");
      }
      else
      {
        // The plain password is copied character by character into a SecureString, the type
        // SetPassword takes in UmcServerAuthentication.
        umcServerPassword = new SecureString();
        string umcServerPassword1 = generalSettings.UmcServerPassword;
        for (int index = 0; index < umcServerPassword1.Length; ++index)
        {
          char c = umcServerPassword1[index];
          umcServerPassword.AppendChar(c);
        }
        this._log.Info("UMC server password was successfully read from configuration file");
      }
      if (string.IsNullOrEmpty(umcServerUsername) || umcServerPassword == null || umcServerPassword.Length <= 0)
        return;
      this._umcServerUsername = umcServerUsername;
      this._umcServerPassword = umcServerPassword;
    }

    /// <summary>
    /// Checks that credentials are stored, then attaches UmcServerAuthentication to the server's
    /// Authentication event before returning the server. This lets the server's requests be
    /// answered with the stored name and password. The handler is attached again on every call.
    /// </summary>
    private UmcServer GetUmcServer()
    {
      if (this._umcServerUsername == null || this._umcServerPassword == null)
        throw new InvalidOperationException("Failed to access UMC server: UMC user name and password are not set");
      UmcServer umcServer = this._umcServerConfigurator.UmcServer;
      umcServer.Authentication += new EventHandler<UmcAuthenticationEventArgs>(this.UmcServerAuthentication);
      return umcServer;
    }

    /// <summary>
    /// Fills the credentials object from the event arguments with the stored name and password.
    /// </summary>
    private void UmcServerAuthentication(object sender, UmcAuthenticationEventArgs e)
    {
      e.UmcCredentials.Name = this._umcServerUsername;
      e.UmcCredentials.SetPassword(this._umcServerPassword);
    }

    private bool UmcUserGroupExists(string umcUserGroupName) => this._umacConfigurator.UmcUserGroups.Find(umcUserGroupName) != null;

    /// <summary>
    /// Runs in two passes. First every user's password is read, and decrypted if needed, into a
    /// name-keyed dictionary. Then each user is created or updated and given its roles. The
    /// Anonymous user is never created; it is activated instead, after being deactivated if it is
    /// already active and overwrite is set, which strips its old roles.
    /// </summary>
    private void ImportProjectUsers(UmcUmacConfiguration configuration)
    {
      Dictionary<string, SecureString> credentials = new Dictionary<string, SecureString>();
      foreach (KeyValuePair<string, ProjectUserDefinition> projectUser in configuration.ImportConfig.ProjectUsers)
        this.GetProjectUserPassword(configuration, projectUser, credentials);
      foreach (KeyValuePair<string, ProjectUserDefinition> projectUser in configuration.ImportConfig.ProjectUsers)
      {
        // Exact, case-sensitive match on the name Anonymous, the same check used throughout this
        // class.
        if (projectUser.Key.Equals("Anonymous"))
        {
          if (this.AnonymousUserIsActive())
          {
            if (configuration.GeneralSettings.OverwriteConfiguration)
            {
              this._log.Info("Anonymous user is already activated and overwrite parameter is set. Updating Anonymous user roles");
              this.DeactivateAnonymousUser();
            }
            else
            {
              this._log.Info("Anonymous user is already activated and overwrite parameter is not set. No changes will be made to this user");
              continue;
            }
          }
          // Reached both for an inactive Anonymous user and right after DeactivateAnonymousUser,
          // so the roles assigned below replace the old ones.
          this._umacConfigurator.ActivateAnonymousUser();
          this._log.Info("Assign roles to Anonymous user");
        }
        else
        {
          SecureString password;
          if (this.ProjectUserExists(projectUser.Key))
          {
            if (configuration.GeneralSettings.OverwriteConfiguration)
            {
              this._log.Info("Project user \"" + projectUser.Key + "\" already exists and overwrite parameter is set. Deleting project user and recreating it with new configuration");
              try
              {
                // Deleting and recreating the user is how overwrite applies the file's comment,
                // session timeout and password.
                this.GetProjectUserByName(projectUser.Key).Delete();
              }
              catch (Exception ex)
              {
                // These two engine messages mean the user cannot be removed: it is logged in, or
                // deleting it would leave no one with the required system role. Any other
                // exception is rethrown. Example: the user running the import is listed in the
                // file. It stays, gains its missing roles and loses the unlisted ones, and
                // continue skips the role assignment below.
                if (ex.Message.Contains("Logged-in user cannot delete / deactivate itself") || ex.Message.Contains("Operation failed. At least one user or user group must be assigned the system-defined role"))
                {
                  this._log.Warn("Project user \"" + projectUser.Key + "\" currently is logged-in, try to add new roles and removed not configured roles...");
                  this.ImportAndRemovedRolesToLoggedInUser(projectUser.Key, projectUser.Value.Roles);
                  continue;
                }
                else
                  throw;
              }
              this._log.Info("Project user \"" + projectUser.Key + "\" was successfully deleted");
            }
            else
            {
              this._log.Warn("Project user \"" + projectUser.Key + "\" already exists and overwrite parameter is not set. No changes will be made to this user");
              continue;
            }
          }
          // TryGetValue leaves password null when there is no entry. Every non-Anonymous user got
          // an entry in the first pass, which is an empty SecureString when the file gave no
          // password.
          credentials.TryGetValue(projectUser.Key, out password);
          // Create takes only the name and password, so the comment and session timeout are set on
          // the returned user afterwards.
          ProjectUser projectUser1 = this._umacConfigurator.ProjectUsers.Create(projectUser.Key, password);
          projectUser1.Comment = projectUser.Value.Comment;
          projectUser1.SessionTimeOut = projectUser.Value.SessionTimeOut;
          this._log.Info("Project user \"" + projectUser.Key + "\" was successfully created");
          this._log.Info("Assign roles to newly created project user");
        }
        // Runs for the Anonymous user and for newly created users. AssignRoleToProjectUser skips
        // any role or user it cannot find.
        foreach (string role in projectUser.Value.Roles)
          this.AssignRoleToProjectUser(projectUser.Key, role);
      }
    }

    private void AssignRoleToProjectUser(string userName, string roleIdentifier)
    {
      ProjectUser projectUserByName = this.GetProjectUserByName(userName);
      Engineering.Umac.Role roleByName = this.GetRoleByName(roleIdentifier);
      if (roleByName == null || projectUserByName == null)
        return;
      projectUserByName.Roles.Add(roleByName);
      this._log.Info("Assigned role \"" + roleIdentifier + "\" to project user  \"" + userName + "\"");
    }

    /// <summary>
    /// Brings a user who cannot be deleted to exactly the file's role list. First, each listed role
    /// that exists in the project and is not yet on the user is added; then each user role whose
    /// identifier is not listed is removed. Example: the user has A and B and the list is B and C,
    /// so C is added and A removed. The removals are taken from a ToList copy so the role
    /// collection is not changed while it is walked.
    /// </summary>
    private void ImportAndRemovedRolesToLoggedInUser(string userName, List<string> newRolesList)
    {
      ProjectUser projectUserByName = this.GetProjectUserByName(userName);
      if (projectUserByName != null)
      {
        foreach (string newRoles in newRolesList)
        {
          Engineering.Umac.Role roleByName = this.GetRoleByName(newRoles);
          Engineering.Umac.Role role = ((Engineering.Umac.User) projectUserByName).Roles.Find(newRoles);
          if (roleByName != null && role == null)
          {
            ((Engineering.Umac.User) projectUserByName).Roles.Add(roleByName);
            this._log.Info("Assigned role \"" + newRoles + "\" to project user  \"" + userName + "\"");
          }
        }
        foreach (Engineering.Umac.Role role in ((IEnumerable<Engineering.Umac.Role>) ((Engineering.Umac.User) projectUserByName).Roles).Where<Engineering.Umac.Role>((Func<Engineering.Umac.Role, bool>) (role => !newRolesList.Contains(role.Identifier))).ToList<Engineering.Umac.Role>())
        {
          ((Engineering.Umac.User) projectUserByName).Roles.Remove(role);
          this._log.Info("Removed role \"" + role.Name + "\" from project user \"" + userName + "\"");
        }
      }
    }

    private ProjectUser GetProjectUserByName(string userName)
    {
      ProjectUser projectUser = this._umacConfigurator.ProjectUsers.Find(userName);
      if (projectUser == null)
        this._log.Error("Failed to get user with name \"" + userName + "\": No user with this name exists in the project");
      return projectUser;
    }

    /// <summary>
    /// A missing AnonymousUser object is treated as inactive.
    /// </summary>
    private bool AnonymousUserIsActive() => this._umacConfigurator.AnonymousUser != null && this._umacConfigurator.AnonymousUser.IsActive;

    private bool ProjectUserExists(string userName) => this._umacConfigurator.ProjectUsers.Find(userName) != null;

    /// <summary>
    /// Adds one entry per user to credentials. An empty password gives an empty SecureString and a
    /// warning, except for Anonymous, which gets no entry. A non-empty password is first decrypted
    /// when the file is encrypted, using the file's salt and initialization vector together with
    /// the stored secret.
    /// </summary>
    private void GetProjectUserPassword(
      UmcUmacConfiguration conf,
      KeyValuePair<string, ProjectUserDefinition> projectUserDefinition,
      Dictionary<string, SecureString> credentials)
    {
      SecureString password = new SecureString();
      if (string.IsNullOrEmpty(projectUserDefinition.Value.Password))
      {
        if (projectUserDefinition.Key.Equals("Anonymous"))
        {
          this._log.Info("Anonymous user definition found in config file. Anonymous user will be created");
          return;
        }
        this._log.Warn("No password is specified for project user \"" + projectUserDefinition.Key + "\" in the configuration file");
      }
      else
      {
        string encryptText = projectUserDefinition.Value.Password;
        if (this._encrypted)
        {
          encryptText = CryptoHelper.Decrypt(conf.EncryptionConfiguration.Salt, conf.EncryptionConfiguration.InitializationVector, this._secret, encryptText);
        }
        string str = encryptText;
        for (int index = 0; index < str.Length; ++index)
        {
          char c = str[index];
          ((SecureString) password).AppendChar(c);
        }
      }
      credentials.Add(projectUserDefinition.Key, password);
    }

    /// <summary>
    /// For each role in the file, a new role is created with its comment. An existing role has all
    /// its engineering rights removed when overwrite is set, and is skipped otherwise. The file's
    /// engineering and device runtime rights are then assigned, so with overwrite the engineering
    /// rights end up as exactly those in the file.
    /// </summary>
    private void ImportCustomRoles(UmcUmacConfiguration configuration)
    {
      foreach (KeyValuePair<string, CustomRoleDefinition> customRole in configuration.ImportConfig.CustomRoles)
      {
        if (this.CustomRoleExists(customRole.Key))
        {
          if (configuration.GeneralSettings.OverwriteConfiguration)
          {
            this._log.Info("Custom role \"" + customRole.Key + "\" already exists and overwrite parameter is set. Updating role's engineering function rights according to the configuration file");
            this.UnassignAllEngineeringFunctionRightsFromCustomRole(customRole.Key);
            this._log.Info("Successfully removed all previously assigned engineering function rights from custom role \"" + customRole.Key + "\"");
          }
          else
          {
            this._log.Warn("Custom role \"" + customRole.Key + "\" already exists and overwrite parameter is not set. No changes will be made to this role");
            continue;
          }
        }       
        else 
        {
          // A missing comment becomes an empty string for Create.
          this._umacConfigurator.CustomRoles.Create(customRole.Key, customRole.Value.Comment ?? "");
          this._log.Info("Custom role \"" + customRole.Key + "\" was successfully created");          
        }
        this._log.Info("Assign Engineering function rights to custom role \"" + customRole.Key + "\"");
        foreach (string functionRight in customRole.Value.EngineeringFunctionRights)
          this.AssignEngineeringFunctionRightToCustomRole(customRole.Key, functionRight);
        this._log.Info("Assign device runtime rights to custom role \"" + customRole.Key + "\"");
        this.AssignDeviceRuntimeFunctionRightsToCustomRole(customRole.Key, customRole.Value.DeviceFunctionRights);
      }
    }

    /// <summary>
    /// Walks the three device sections and passes each with its DeviceType. A "*" entry in the PLC
    /// section therefore matches only devices whose parent hardware is a PLC.
    /// </summary>
    private void AssignDeviceRuntimeFunctionRightsToCustomRole(
      string customRoleName,
      DeviceFunctionRights deviceFunctionRights)
    {
      foreach (KeyValuePair<string, UmacDeviceFunctionRights> plc in deviceFunctionRights.PLCs)
        this.AssignDeviceRuntimeFunctionRightToDevice(customRoleName, plc.Key, plc.Value, DeviceType.PLC);
      foreach (KeyValuePair<string, UmacDeviceFunctionRights> hmi in deviceFunctionRights.HMIs)
        this.AssignDeviceRuntimeFunctionRightToDevice(customRoleName, hmi.Key, hmi.Value, DeviceType.HMI);
      foreach (KeyValuePair<string, UmacDeviceFunctionRights> device in deviceFunctionRights.Devices)
        this.AssignDeviceRuntimeFunctionRightToDevice(customRoleName, device.Key, device.Value, DeviceType.GenericDevice);
    }

    private void AssignDeviceRuntimeFunctionRightToDevice(
      string customRoleName,
      string umacDeviceName,
      UmacDeviceFunctionRights deviceFunctionRights,
      DeviceType deviceType)
    {
      // The name "*" applies the rights to every device of the given type. Device names come from
      // the dictionary passed to the constructor; the other constructor leaves that dictionary
      // empty, so no device matches.
      if (umacDeviceName == "*")
      {
        // Every device in the dictionary whose parent hardware has this section's type gets each
        // listed right.
        foreach (KeyValuePair<string, UmacDevice> umacDevice in this._umacDevices)
        {
          if (BasicHelper.GetTypeOfDevice(umacDevice.Value.Parent as Siemens.Engineering.HW.Device) == deviceType)
          {
            foreach (string functionRight in deviceFunctionRights.AssignedDeviceFunctionRights)
              this.AssignDeviceRuntimeFunctionRightToCustomRole(umacDevice.Key, customRoleName, functionRight, deviceType);
          }
        }
      }
      else if (this._umacDevices.ContainsKey(umacDeviceName))
      {
        // A named device only has to be a key of the device dictionary; its type is not checked
        // against the section it came from.
        foreach (string functionRight in deviceFunctionRights.AssignedDeviceFunctionRights)
          this.AssignDeviceRuntimeFunctionRightToCustomRole(umacDeviceName, customRoleName, functionRight, deviceType);
      }
      else
        this._log.Warn("Device \"" + umacDeviceName + "\" does not exist, function rights can not be assigned");
    }

    /// <summary>
    /// Works like the group import: an existing UMC user is deleted and recreated when overwrite is
    /// set, and skipped otherwise. The new user is created from data fetched from the UMC server by
    /// name. There is no catch per user, so an exception such as missing UMC credentials ends the
    /// whole import.
    /// </summary>
    private void ImportUmcUsers(UmcUmacConfiguration configuration)
    {
      foreach (KeyValuePair<string, UmcUserDefinition> umcUser in configuration.ImportConfig.UmcUsers)
      {
        if (this.UmcUserExists(umcUser.Key))
        {
          if (configuration.GeneralSettings.OverwriteConfiguration)
          {
            this._log.Info("UMC user \"" + umcUser.Key + "\" already exists and overwrite parameter is set. Removing UMC user from project and recreating it with new configuration");
            UmcUser umcUserByName = this.GetUmcUserByName(umcUser.Key);
            if (umcUserByName != null)
            {
              umcUserByName.Delete();
              this._log.Info("UMC user \"" + umcUser.Key + "\" was successfully removed from the project");
            }
          }
          else
          {
            this._log.Warn("UMC user \"" + umcUser.Key + "\" already exists in the project and overwrite parameter is not set. No changes will be made to this group");
            continue;
          }
        }
        this.ImportUmcUser(umcUser.Key);
        this._log.Info("UMC user \"" + umcUser.Key + "\" was successfully imported");
        this._log.Info("Assign Engineering function rights to newly created UMC user");
        foreach (string role in umcUser.Value.Roles)
          this.AssignRoleToUmcUser(umcUser.Key, role);
      }
    }

    private bool UmcUserExists(string umcUserName) => this._umacConfigurator.UmcUsers.Find(umcUserName) != null;

    private UmcUser GetUmcUserByName(string umcUserName)
    {
      UmcUser umcUser = this._umacConfigurator.UmcUsers.Find(umcUserName);
      if (umcUser == null)
        this._log.Error("Failed to get UMC user \"" + umcUserName + "\": No UMC user with that name exists in the project");
      return umcUser;
    }

    private void ImportUmcUser(string umcUserName)
    {
      UmcUserInfo userInfoFromServer = this.GetUmcUserInfoFromServer(umcUserName);
      this._umacConfigurator.UmcUsers.Create(userInfoFromServer);
    }

    /// <summary>
    /// GetUmcServer throws InvalidOperationException when no credentials are stored. A user unknown
    /// on the server yields null, which is logged and returned.
    /// </summary>
    private UmcUserInfo GetUmcUserInfoFromServer(string umcUserName)
    {
      UmcUserInfo userByName = this.GetUmcServer().GetUserByName(umcUserName);
      if (userByName == null)
        this._log.Error("Failed to get information for UMC user \"" + umcUserName + "\": No UMC user with that name exists on the server");
      return userByName;
    }

    private void AssignRoleToUmcUser(string umcUserName, string roleIdentifier)
    {
      UmcUser umcUserByName = this.GetUmcUserByName(umcUserName);
      Engineering.Umac.Role roleByName = this.GetRoleByName(roleIdentifier);
      if (roleByName == null || umcUserByName == null)
        return;
      umcUserByName.Roles.Add(roleByName);
      this._log.Info("Assigned engineering function right \"" + roleIdentifier + "\" to UMC user \"" + umcUserName + "\"");
    }

    /// <summary>
    /// Skips only when the engineering right is unknown in the project. The role comes from
    /// ImportCustomRoles, which has just found or created it.
    /// </summary>
    private void AssignEngineeringFunctionRightToCustomRole(
      string customRoleName,
      string engineeringFunctionRightIdentifier)
    {
      CustomRole customRoleByName = this.GetCustomRoleByName(customRoleName);
      EngineeringFunctionRight engineeringFunctionRightByIdentifier = this.GetEngineeringFunctionRightByIdentifier(engineeringFunctionRightIdentifier);
      if (engineeringFunctionRightByIdentifier == null)
        return;
      customRoleByName.AssignedEngineeringRights.Add(engineeringFunctionRightByIdentifier);
      this._log.Info("Assigned engineering function right \"" + engineeringFunctionRightIdentifier + "\" to custom role \"" + customRoleName + "\"");
    }

    /// <summary>
    /// The device name indexes the device dictionary directly, so callers pass only names that are
    /// keys there. A right the device does not offer is logged and skipped.
    /// </summary>
    private void AssignDeviceRuntimeFunctionRightToCustomRole(
      string umacDeviceName,
      string customRoleName,
      string engineeringFunctionRightIdentifier,
      DeviceType deviceType)
    {
      CustomRole customRoleByName = this.GetCustomRoleByName(customRoleName);
      DeviceFunctionRight functionRuntimeRightByIdentifier = this.GetDeviceFunctionRuntimeRightByIdentifier(umacDeviceName, engineeringFunctionRightIdentifier);
      if (functionRuntimeRightByIdentifier == null)
        return;
      customRoleByName.AssignDeviceFunctionRight(this._umacDevices[umacDeviceName], functionRuntimeRightByIdentifier);
      this._log.Info(string.Format("Assigned device runtime right \"{0}\" to custom role \"{1}\" on the \"{2}\" device \"{3}\"", engineeringFunctionRightIdentifier, customRoleName, deviceType, umacDeviceName));
    }

    /// <summary>
    /// Searches only the rights offered by that one device, so the same identifier can be found on
    /// one device and missing on another.
    /// </summary>
    private DeviceFunctionRight GetDeviceFunctionRuntimeRightByIdentifier(string umacDeviceName, string deviceFunctionRightIdentifier)
    {
      DeviceFunctionRight functionRight = this._umacDevices[umacDeviceName].AvailableDeviceFunctionRights.Find(deviceFunctionRightIdentifier);
      if (functionRight == null)
        this._log.Error("Failed to get device runtime function right with identifier \"" + deviceFunctionRightIdentifier + "\": No device runtime function right with this identifier exists on the device: \"" + umacDeviceName + "\"");
      return functionRight;
    }

    private EngineeringFunctionRight GetEngineeringFunctionRightByIdentifier(string engineeringFunctionRightIdentifier)
    {
      EngineeringFunctionRight functionRight = this._umacConfigurator.EngineeringFunctionRights.Find(engineeringFunctionRightIdentifier);
      if (functionRight == null)
        this._log.Error("Failed to get engineering function right with identifier \"" + engineeringFunctionRightIdentifier + "\": No engineering function right with this identifier exists in the project");
      return functionRight;
    }

    /// <summary>
    /// Takes a ToList copy of the assigned rights before removing them, so removal does not change
    /// the collection being walked. A false return from Remove is logged and the loop continues.
    /// </summary>
    private void UnassignAllEngineeringFunctionRightsFromCustomRole(string customRoleName)
    {
      CustomRole customRoleByName = this.GetCustomRoleByName(customRoleName);
      foreach (EngineeringFunctionRight assignedEngineeringRight in ((IEnumerable<EngineeringFunctionRight>) customRoleByName.AssignedEngineeringRights).ToList<EngineeringFunctionRight>())
      {
        if (!customRoleByName.AssignedEngineeringRights.Remove(assignedEngineeringRight))
          this._log.Error("Failed to unassign engineering function right \"" + assignedEngineeringRight.Identifier + "\" from custom role \"" + customRoleName + "\": Unknown error");
      }
    }

    private CustomRole GetCustomRoleByName(string customRoleName)
    {
      CustomRole customRole = this._umacConfigurator.CustomRoles.Find(customRoleName);
      if (customRole == null)
        this._log.Error("Failed to get custom role with identifier \"" + customRoleName + "\": No custom role with this name exists in the project");
      return customRole;
    }

    private bool CustomRoleExists(string identifier) => this._umacConfigurator.CustomRoles.Find(identifier) != null;

    /// <summary>
    /// Creates each custom device function right from the file with its group and comment. A name
    /// already in the project only produces a warning, so its existing group and comment stay
    /// unchanged.
    /// </summary>
    private void ImportCustomDeviceFunctionRights(UmcUmacConfiguration configuration)
    {
      foreach (KeyValuePair<string, DeviceFunctionRuntimeRight> deviceFunctionRight in configuration.ImportConfig.CustomDeviceFunctionRights)
      {
        if (this.CustomDeviceFunctionRightExists(deviceFunctionRight.Key))
        {
          this._log.Warn("Custom device function right \"" + deviceFunctionRight.Key + "\" already exists in the project");
        }
        else
        {
          this._umacConfigurator.CustomDeviceFunctionRights.Create(deviceFunctionRight.Key, deviceFunctionRight.Value.Group, deviceFunctionRight.Value.Comment);
          this._log.Info("Custom device function right \"" + deviceFunctionRight.Key + "\" was successfully imported");
        }
      }
    }

    /// <summary>
    /// Any exception from Find counts as not found, so the caller goes on to create the right.
    /// </summary>
    private bool CustomDeviceFunctionRightExists(string functionRightName)
    {
      try
      {
        return this._umacConfigurator.CustomDeviceFunctionRights.Find(functionRightName) != null;
      }
      catch (Exception ex)
      {
        this._log.Warn("Failed to get custom device function right \"" + functionRightName + "\": No custom device function right with that name exists in the project, exception: " + ex.Message);
      }
      return false;
    }

    /// <summary>
    /// System roles are searched before custom roles, so when both share an identifier the system
    /// role is returned.
    /// </summary>
    private Engineering.Umac.Role GetRoleByName(string roleIdentifier)
    {
      Engineering.Umac.Role role = this._umacConfigurator.SystemRoles.Find(roleIdentifier);
      if (role == null)
        role = this._umacConfigurator.CustomRoles.Find(roleIdentifier);
      if (role == null)
        this._log.Error("Failed to get role with identifier \"" + roleIdentifier + "\": No system or custom role with this identifier/name exists in the project");
      return role;
    }

    /// <summary>
    /// Deletes the requested kinds of entries in a fixed order: UMC user groups, UMC users, project
    /// users, then custom roles last, after the users and groups that held them. Each collection is
    /// first copied to a list so deletion does not change the collection being walked.
    /// </summary>
    private void DeleteConfigurationFromSingleTiaProject(
      string protectorUserName,
      bool deleteProjectUsers,
      bool deleteUmcUserGroups,
      bool deleteCustomRoles,
      bool deleteUmcUsers)
    {
      this._log.Info("Delete existing configuration from TIA Portal project according to configuration file");
      if (deleteUmcUserGroups)
      {
        this._log.Info("Remove UMC user groups from the project");
        List<UmcUserGroup> umcUserGroupList = new List<UmcUserGroup>();
        foreach (UmcUserGroup umcUserGroup in (IEnumerable<UmcUserGroup>) this._umacConfigurator.UmcUserGroups)
          umcUserGroupList.Add(umcUserGroup);
        foreach (UmcUserGroup umcUserGroup in umcUserGroupList)
        {
          this._log.Info("Remove UMC user group " + umcUserGroup.Name);
          umcUserGroup.Delete();
        }
        this._log.Info("Finished removing UMC user groups from TIA Portal project");
      }
      if (deleteUmcUsers)
      {
        this._log.Info("Remove UMC users from the project");
        List<UmcUser> umcUserList = new List<UmcUser>();
        foreach (UmcUser umcUser in (IEnumerable<UmcUser>) this._umacConfigurator.UmcUsers)
          umcUserList.Add(umcUser);
        foreach (UmcUser umcUser in umcUserList)
        {
          this._log.Info("Remove UMC user " + umcUser.Name);
          umcUser.Delete();
        }
        this._log.Info("Finished removing UMC users from TIA Portal project");
      }
      if (deleteProjectUsers)
      {
        this._log.Info("Delete local project users");
        List<ProjectUser> projectUserList = new List<ProjectUser>();
        foreach (ProjectUser projectUser in (IEnumerable<ProjectUser>) this._umacConfigurator.ProjectUsers)
        {
          // The user whose credentials UmacCredentialsSetter holds is kept, and the Anonymous user
          // is only deactivated, not deleted. Every other project user is queued for deletion.
          if (UmacCredentialsSetter.CredentialsAreSet && ((Engineering.Umac.User) projectUser).Name == UmacCredentialsSetter.GetCredentials().UserName)
          {
            this._log.Info("Skip currently logged in user");
          }
          else if (((Engineering.Umac.User) projectUser).Name == "Anonymous")
          {
            if (this.AnonymousUserIsActive())
            {
              this._log.Info("Deactivate Anonymous user");
              this.DeactivateAnonymousUser();
            }
          }
          else
            projectUserList.Add(projectUser);
        }
        foreach (ProjectUser projectUser in projectUserList)
        {
          this._log.Info("Delete project user " + ((Engineering.Umac.User) projectUser).Name);
          try
          {
            projectUser.Delete();
          }
          catch (Exception ex)
          {
            // A user reported as logged in is skipped with a warning. Any other failure stops the
            // deletion and propagates to Import.
            if (ex.Message.Contains("Logged-in user cannot delete / deactivate itself"))
            {
              this._log.Warn("Project user \"" + ((Engineering.Umac.User) projectUser).Name + "\" currently is logged-in, delete this user is not possible...");
              continue;
            }
            else
              throw;
          }
        }
        this._log.Info("Finished deleting project users from TIA Portal project");
      }
      if (!deleteCustomRoles)
        return;
      this._log.Info("Delete custom roles");
      List<CustomRole> customRoleList = new List<CustomRole>();
      foreach (CustomRole customRole in (IEnumerable<CustomRole>) this._umacConfigurator.CustomRoles)
        customRoleList.Add(customRole);
      foreach (CustomRole customRole in customRoleList)
      {
        this._log.Info("Delete custom role " + ((Engineering.Umac.Role) customRole).Name);
        customRole.Delete();
      }
      this._log.Info("Finished deleting custom roles from TIA Portal project");
    }

    /// <summary>
    /// Strips every role from the Anonymous user before deactivating it, so a later activation
    /// starts with no roles. The roles are copied with ToList first so removal does not change the
    /// collection being walked.
    /// </summary>
    private void DeactivateAnonymousUser()
    {
      if (!this._umacConfigurator.AnonymousUser.IsActive)
        this._log.Info("Failed to deactivate anonymous user: Anonymous user is already deactivated");
      foreach (Engineering.Umac.Role role in ((IEnumerable<Engineering.Umac.Role>) ((Engineering.Umac.User) this._umacConfigurator.AnonymousUser).Roles).ToList<Engineering.Umac.Role>())
        ((Engineering.Umac.User) this._umacConfigurator.AnonymousUser).Roles.Remove(role);
      this._umacConfigurator.AnonymousUser.Deactivate();
    }

    /// <summary>
    /// Reads the protector name and password from the file, decrypting the password when the file
    /// is encrypted. The project is protected only when both are present. Engineering and
    /// non-recoverable failures are logged and rethrown as OpennessAccessException, using the
    /// single detail message when there is exactly one.
    /// </summary>
    private void ProtectProject(UmcUmacConfiguration umacConfiguration)
    {
      string userName = "";
      SecureString password = new SecureString();
      GeneralSettingsDefinition generalSettings = umacConfiguration.GeneralSettings;
      if (string.IsNullOrEmpty(generalSettings.ProjectProtectorUsername))
      {
        this._log.Warn("No project username is specified in the configuration file\n");
      }
      else
      {
        this._log.Info("Project username was successfully read from configuration file");
        userName = generalSettings.ProjectProtectorUsername;
      }
      if (string.IsNullOrEmpty(generalSettings.ProjectProtectorPassword))
      {
        this._log.Warn("No project password is specified in the configuration");
      }
      else
      {
        string encryptText = generalSettings.ProjectProtectorPassword;
        if (this._encrypted)
        {
          encryptText = CryptoHelper.Decrypt(umacConfiguration.EncryptionConfiguration.Salt, umacConfiguration.EncryptionConfiguration.InitializationVector, this._secret, generalSettings.ProjectProtectorPassword);
        }
        string str = encryptText;
        for (int index = 0; index < str.Length; ++index)
        {
          char c = str[index];
          password.AppendChar(c);
        }
        this._log.Info("Project password was successfully read from configuration file");
      }
      // A project that already has engineering function rights is treated as protected and left as
      // it is. The credentials are read before this check, so the log may report them as read even
      // though they are not used.
      if (this._umacConfigurator.EngineeringFunctionRights.Count > 0)
      {
        this._log.Info("Project is already protected, protector user " + userName + " will not be added, skip protection... ");
        return;
      }
      // Without a name or a password, protection is skipped with only the warnings above.
      if (string.IsNullOrEmpty(userName) || ((SecureString) password).Length <= 0)
        return;
      try
      {
        // A throwaway project user is created with the same password and deleted at once. If
        // Create rejects the password, the exception is raised here, before ProtectProject changes
        // the project.
        string name = "ThisIsTestProtectorUserToDelete";
        this._umacConfigurator.ProjectUsers.Create(name, password).Delete();
        this._tiaProject.ProtectProject(userName, password);
        this._log.Info("Project successfully protected");
      }
      catch (Exception ex) when (ex is Siemens.Engineering.EngineeringException || ex is NonRecoverableException)
      {
        this._log.Error("Could not protect the project with user: " + userName);
        if (((Siemens.Engineering.EngineeringException) ex).DetailMessageData.Count == 1)
        {
          string text = ((Siemens.Engineering.EngineeringException) ex).DetailMessageData[0].Text;
          this._log.Error(text.Trim());
          throw new OpennessAccessException(text);
        }
        else
          throw new OpennessAccessException(ex.Message?.Trim());
      }
    }
  }
}
