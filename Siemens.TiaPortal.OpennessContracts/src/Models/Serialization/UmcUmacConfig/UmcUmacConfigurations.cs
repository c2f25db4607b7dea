/*
 * Plain object model for a user-management configuration, in which UmcUmacConfiguration joins
 * general import switches and credentials, the definitions to import, and encryption parameters.
 * ImportConfigDefinition keeps custom roles, project users, user groups, users and custom device
 * function rights in dictionaries keyed by string, and it keeps role references as string lists.
 * Constructors pre-create collections and nested objects, except that EncryptionConfiguration is
 * left null.
 */
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig
{
    public class EncryptionConfiguration
    {
        public string Salt { get; set; }
        public string InitializationVector { get; set; }
        public string HashedSecret { get; set; }
    }

    public class GeneralSettingsDefinition
    {
        /// <summary>
        /// The four delete flags and OverwriteConfiguration default to false until set.
        /// </summary>
        public bool DeleteProjectUsersBeforeImporting { get; set; }
        public bool DeleteUmcUserGroupsBeforeImporting { get; set; }
        public bool DeleteUmcUsersBeforeImporting { get; set; }
        public bool DeleteCustomRolesBeforeImporting { get; set; }
        public bool OverwriteConfiguration { get; set; }
        public string UmcServerUsername { get; set; }
        public string UmcServerPassword { get; set; }
        public string ProjectProtectorUsername { get; set; }
        public string ProjectProtectorPassword { get; set; }
    }

    public class ImportConfigDefinition
    {
        public class CustomRoleDefinition
        {
            public string Comment { get; set; }
            public List<string> EngineeringFunctionRights { get; set; }
            /// <summary>
            /// The constructor creates this object, so a new role starts with empty PLCs, HMIs and
            /// Devices maps instead of null ones.
            /// </summary>
            public DeviceFunctionRights DeviceFunctionRights { get; set; }

            public CustomRoleDefinition()
            {
                this.EngineeringFunctionRights = new List<string>();
                this.DeviceFunctionRights = new DeviceFunctionRights();
            }
        }

        public class DeviceFunctionRights
        {
            /// <summary>
            /// The three maps share one value type, in which each key leads to a list of assigned
            /// right strings. With the default comparer, keys that differ only in case are separate
            /// entries, and Add with an existing key throws while the indexer replaces the value.
            /// </summary>
            public Dictionary<string, UmacDeviceFunctionRights> PLCs { get; set; }
            public Dictionary<string, UmacDeviceFunctionRights> HMIs { get; set; }
            public Dictionary<string, UmacDeviceFunctionRights> Devices { get; set; }

            public DeviceFunctionRights()
            {
                this.PLCs = new Dictionary<string, UmacDeviceFunctionRights>();
                this.HMIs = new Dictionary<string, UmacDeviceFunctionRights>();
                this.Devices = new Dictionary<string, UmacDeviceFunctionRights>();
            }
        }

        public class ProjectUserDefinition
        {
            public string Password { get; set; }
            public List<string> Roles { get; set; }
            public string Comment { get; set; }
            public bool IsRuntimeSessionTimeoutActive { get; set; }
            /// <summary>
            /// SessionTimeOut is stored independently of IsRuntimeSessionTimeoutActive, and the two
            /// default to 0 and false.
            /// </summary>
            public int SessionTimeOut { get; set; }

            public ProjectUserDefinition()
            {
                this.Roles = new List<string>();
            }
        }

        public class UmcUserGroupDefinition
        {
            public List<string> Roles { get; set; }

            public UmcUserGroupDefinition()
            {
                this.Roles = new List<string>();
            }
        }

        public class UmcUserDefinition
        {
            public List<string> Roles { get; set; }

            public UmcUserDefinition()
            {
                this.Roles = new List<string>();
            }
        }

        /// <summary>
        /// This is the only nested class without a constructor, so Comment and Group start null.
        /// </summary>
        public class DeviceFunctionRuntimeRight
        {
            public string Comment { get; set; }
            public string Group { get; set; }
        }

        public class UmacDeviceFunctionRights
        {
            public List<string> AssignedDeviceFunctionRights { get; set; }

            public UmacDeviceFunctionRights()
            {
                this.AssignedDeviceFunctionRights = new List<string>();
            }
        }

        /// <summary>
        /// All five dictionaries have public setters, so assigning null replaces the empty map that
        /// the constructor created.
        /// </summary>
        public Dictionary<string, CustomRoleDefinition> CustomRoles { get; set; }
        public Dictionary<string, ProjectUserDefinition> ProjectUsers { get; set; }
        public Dictionary<string, UmcUserGroupDefinition> UmcUserGroups { get; set; }
        public Dictionary<string, UmcUserDefinition> UmcUsers { get; set; }
        public Dictionary<string, DeviceFunctionRuntimeRight> CustomDeviceFunctionRights { get; set; }

        public ImportConfigDefinition()
        {
            this.CustomRoles = new Dictionary<string, CustomRoleDefinition>();
            this.ProjectUsers = new Dictionary<string, ProjectUserDefinition>();
            this.UmcUserGroups = new Dictionary<string, UmcUserGroupDefinition>();
            this.UmcUsers = new Dictionary<string, UmcUserDefinition>();
            this.CustomDeviceFunctionRights = new Dictionary<string, DeviceFunctionRuntimeRight>();
        }
    }

    public class UmcUmacConfiguration
    {
        public GeneralSettingsDefinition GeneralSettings { get; set; }
        public ImportConfigDefinition ImportConfig { get; set; }
        public EncryptionConfiguration EncryptionConfiguration { get; set; }

        /// <summary>
        /// EncryptionConfiguration is not created here and stays null until assigned.
        /// </summary>
        public UmcUmacConfiguration()
        {
            this.GeneralSettings = new GeneralSettingsDefinition();
            this.ImportConfig = new ImportConfigDefinition();
        }
    }
}
