// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// UMAC: project users, roles, rights, UMC users/groups, the UMC server and the per-device UMAC service.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Siemens.Engineering.Umac
{
    /// <summary>The UMAC settings of a project (users, roles, rights), kept as a child of the project.</summary>
    internal sealed class UmacData : EngineeringObject
    {
        internal const string AnonymousName = "Anonymous";
        internal const string AdministratorRole = "EngineeringAdministrator";

        /// <summary>The fixed system roles of the stand-in.</summary>
        private static readonly string[] SystemRoleNames = { AdministratorRole, "EngineeringStandard", "RuntimeAdministrator" };

        /// <summary>The engineering function rights a protected project of the stand-in has.</summary>
        private static readonly string[] EngineeringRightNames = { "OpenProject", "EditProject", "ManageUsersAndRoles", "DownloadToDevice" };

        internal UmacData()
        {
            Attributes["LoggedInUser"] = "";
            foreach (var name in SystemRoleNames)
            {
                SystemRoles.CreateItem<Role>(name);
            }
            ProjectUsers.CreateItem<ProjectUser>(AnonymousName);
        }

        internal static UmacData Of(IEngineeringObject owner)
        {
            var project = (owner as EngineeringObject)?.Ancestor<ProjectBase>() as EngineeringObject ?? owner as EngineeringObject;
            if (project == null)
            {
                throw new EngineeringException("The object has no UMAC settings.");
            }
            return project.Child<UmacData>("Umac");
        }

        internal ProjectUserComposition ProjectUsers => Composition<ProjectUserComposition>("ProjectUsers");
        internal CustomRoleComposition CustomRoles => Composition<CustomRoleComposition>("CustomRoles");
        internal SystemRoleComposition SystemRoles => Composition<SystemRoleComposition>("SystemRoles");
        internal UmcUserComposition UmcUsers => Composition<UmcUserComposition>("UmcUsers");
        internal UmcUserGroupComposition UmcUserGroups => Composition<UmcUserGroupComposition>("UmcUserGroups");
        internal EngineeringFunctionRightComposition EngineeringFunctionRights => Composition<EngineeringFunctionRightComposition>("EngineeringFunctionRights");
        internal CustomDeviceFunctionRightComposition CustomDeviceFunctionRights => Composition<CustomDeviceFunctionRightComposition>("CustomDeviceFunctionRights");
        internal AnonymousUser AnonymousUser => Child<AnonymousUser>("AnonymousUser");

        internal string LoggedInUser
        {
            get => Get<string>("LoggedInUser", "");
            set => Set("LoggedInUser", value ?? "");
        }

        internal bool IsProtected => EngineeringFunctionRights.Count > 0;

        /// <summary>A system role first, else a custom role, of that identifier.</summary>
        internal Role FindRole(string identifier)
        {
            return (Role)SystemRoles.Find(identifier) ?? CustomRoles.Find(identifier);
        }

        internal IEnumerable<RoleAssociation> RoleAssociations => Descendants().OfType<RoleAssociation>();

        internal ProjectUser CreateUser(string name, SecureString password)
        {
            var user = ProjectUsers.CreateItem<ProjectUser>(name);
            user.Set("PasswordHash", PasswordHash(password));
            return user;
        }

        /// <summary>Protects the project: the protector user becomes administrator and is logged in.</summary>
        internal void Protect(string user, SecureString password)
        {
            if (string.IsNullOrEmpty(user) || password == null || password.Length == 0)
            {
                throw new EngineeringException("A user name and a password are needed to protect the project.");
            }
            if (IsProtected)
            {
                throw new EngineeringException("The project is already protected.");
            }
            var protector = ProjectUsers.Find(user) ?? CreateUser(user, password);
            foreach (var name in EngineeringRightNames)
            {
                EngineeringFunctionRights.CreateItem<EngineeringFunctionRight>(name);
            }
            protector.Roles.Add(SystemRoles.Find(AdministratorRole));
            LoggedInUser = user;
        }

        internal static string PasswordHash(SecureString password)
        {
            if (password == null || password.Length == 0)
            {
                return "";
            }
            var pointer = Marshal.SecureStringToBSTR(password);
            try
            {
                using (var sha = SHA256.Create())
                {
                    return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Marshal.PtrToStringBSTR(pointer))));
                }
            }
            finally
            {
                Marshal.ZeroFreeBSTR(pointer);
            }
        }
    }

    /// <summary>A list of identifiers kept in one attribute of an object.</summary>
    internal static class IdentifierList
    {
        internal static List<string> Read(EngineeringObject item)
        {
            var text = item.Get<string>("Identifiers", "");
            return text.Length == 0 ? new List<string>() : text.Split('\n').ToList();
        }

        internal static void Write(EngineeringObject item, List<string> identifiers)
        {
            item.Set("Identifiers", string.Join("\n", identifiers));
        }

        internal static void Add(EngineeringObject item, string identifier)
        {
            var identifiers = Read(item);
            if (!identifiers.Contains(identifier))
            {
                identifiers.Add(identifier);
                Write(item, identifiers);
            }
        }

        internal static bool Remove(EngineeringObject item, string identifier)
        {
            var identifiers = Read(item);
            if (!identifiers.Remove(identifier))
            {
                return false;
            }
            Write(item, identifiers);
            return true;
        }
    }

    public class UmacConfigurator : EngineeringObject
    {
        internal UmacConfigurator(EngineeringObject owner)
        {
            Parent = owner;
        }

        private UmacData Data => UmacData.Of(Parent);

        public ProjectUserComposition ProjectUsers => Data.ProjectUsers;

        public CustomRoleComposition CustomRoles => Data.CustomRoles;

        public SystemRoleComposition SystemRoles => Data.SystemRoles;

        public UmcUserComposition UmcUsers => Data.UmcUsers;

        public UmcUserGroupComposition UmcUserGroups => Data.UmcUserGroups;

        public EngineeringFunctionRightComposition EngineeringFunctionRights => Data.EngineeringFunctionRights;

        public CustomDeviceFunctionRightComposition CustomDeviceFunctionRights => Data.CustomDeviceFunctionRights;

        public AnonymousUser AnonymousUser => Data.AnonymousUser;

        public void ActivateAnonymousUser()
        {
            var data = Data;
            if (data.ProjectUsers.Find(UmacData.AnonymousName) == null)
            {
                data.ProjectUsers.CreateItem<ProjectUser>(UmacData.AnonymousName);
            }
            data.AnonymousUser.Set("IsActive", true);
        }

        /// <summary>For ProjectBase.ProtectProject: creates the protector user as administrator, adds the engineering rights and logs the user in.</summary>
        internal static void ProtectProject(EngineeringObject project, string user, SecureString password)
        {
            UmacData.Of(project).Protect(user, password);
        }
    }

    public class Role : EngineeringObject
    {
        internal Role()
        {
        }

        public string Name => NameValue;

        public string Identifier => NameValue;
    }

    public class SystemRoleComposition : Composition<Role>
    {
        internal SystemRoleComposition()
        {
        }
    }

    public class CustomRole : Role
    {
        internal CustomRole()
        {
            Attributes["Comment"] = "";
        }

        public string Comment => Get<string>("Comment", "");

        public EngineeringFunctionRightAssociation AssignedEngineeringRights => Child<EngineeringFunctionRightAssociation>("AssignedEngineeringRights");

        public IList<DeviceFunctionRight> GetAssignedDeviceFunctionRights(UmacDevice device)
        {
            if (device == null)
            {
                throw new EngineeringException("No device given.");
            }
            var available = device.AvailableDeviceFunctionRights;
            var assigned = device.Data.RoleRights.Find(Identifier);
            return assigned == null
                ? new List<DeviceFunctionRight>()
                : IdentifierList.Read(assigned).Select(available.Find).Where(right => right != null).ToList();
        }

        public void AssignDeviceFunctionRight(UmacDevice device, DeviceFunctionRight right)
        {
            if (device == null || right == null)
            {
                throw new EngineeringException("No device or device function right given.");
            }
            if (device.AvailableDeviceFunctionRights.Find(right.Identifier) == null)
            {
                throw new EngineeringException($"The device function right '{right.Identifier}' is not available on the device.");
            }
            var roleRights = device.Data.RoleRights;
            var assigned = roleRights.Find(Identifier) ?? roleRights.CreateItem<RoleDeviceRights>(Identifier);
            IdentifierList.Add(assigned, right.Identifier);
        }

        public void Delete()
        {
            var data = UmacData.Of(this);
            foreach (var association in data.RoleAssociations)
            {
                association.RemoveIdentifier(Identifier);
            }
            var project = (EngineeringObject)data.Parent ?? data;
            foreach (var deviceData in project.Descendants().OfType<UmacDeviceData>().ToList())
            {
                var assigned = deviceData.RoleRights.Find(Identifier);
                assigned?.RemoveFromParent();
            }
            RemoveFromParent();
        }
    }

    public class CustomRoleComposition : Composition<CustomRole>
    {
        internal CustomRoleComposition()
        {
        }

        public CustomRole Create(string name, string comment)
        {
            if (Owner is UmacData data && data.SystemRoles.Find(name) != null)
            {
                throw new EngineeringException($"The name '{name}' is used by a system role.");
            }
            var role = CreateItem<CustomRole>(name);
            role.Set("Comment", comment ?? "");
            return role;
        }
    }

    /// <summary>The roles assigned to a user, a UMC user or a UMC user group, kept by identifier.</summary>
    public class RoleAssociation : EngineeringObject, IEnumerable<Role>
    {
        internal RoleAssociation()
        {
            Attributes["Identifiers"] = "";
        }

        private List<Role> Roles()
        {
            var data = Ancestor<UmacData>();
            return IdentifierList.Read(this).Select(identifier => data?.FindRole(identifier)).Where(role => role != null).ToList();
        }

        public Role Find(string identifier)
        {
            return Roles().FirstOrDefault(role => role.Identifier == identifier);
        }

        public void Add(Role role)
        {
            if (role == null || Ancestor<UmacData>()?.FindRole(role.Identifier) != role)
            {
                throw new EngineeringException("The role is not a role of this project.");
            }
            IdentifierList.Add(this, role.Identifier);
        }

        public bool Remove(Role role)
        {
            return role != null && RemoveIdentifier(role.Identifier);
        }

        internal bool RemoveIdentifier(string identifier)
        {
            return IdentifierList.Remove(this, identifier);
        }

        public IEnumerator<Role> GetEnumerator()
        {
            return Roles().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ProjectUser : EngineeringObject
    {
        internal ProjectUser()
        {
            Attributes["Comment"] = "";
            Attributes["SessionTimeOut"] = 30;
            Attributes["IsRuntimeSessionTimeoutActive"] = false;
            Attributes["PasswordHash"] = "";
        }

        public string Name => NameValue;

        public string Comment
        {
            get => Get<string>("Comment", "");
            set => Set("Comment", value ?? "");
        }

        public int SessionTimeOut
        {
            get => Get<int>("SessionTimeOut");
            set
            {
                if (value < 0)
                {
                    throw new EngineeringException($"The session timeout {value} is not valid.");
                }
                Set("SessionTimeOut", value);
            }
        }

        public bool IsRuntimeSessionTimeoutActive => Get<bool>("IsRuntimeSessionTimeoutActive");

        public RoleAssociation Roles => Child<RoleAssociation>("Roles");

        public void ActivateRuntimeSessionTimeout()
        {
            Set("IsRuntimeSessionTimeoutActive", true);
        }

        public void DeactivateRuntimeSessionTimeout()
        {
            Set("IsRuntimeSessionTimeoutActive", false);
        }

        public void Delete()
        {
            var data = UmacData.Of(this);
            if (Name == UmacData.AnonymousName)
            {
                throw new EngineeringException("The user 'Anonymous' cannot be deleted, only deactivated.");
            }
            if (Name == data.LoggedInUser)
            {
                throw new EngineeringException("Logged-in user cannot delete / deactivate itself.");
            }
            if (data.IsProtected && Roles.Find(UmacData.AdministratorRole) != null
                && !data.RoleAssociations.Any(association => association != Roles && association.Find(UmacData.AdministratorRole) != null))
            {
                throw new EngineeringException($"Operation failed. At least one user or user group must be assigned the system-defined role '{UmacData.AdministratorRole}'.");
            }
            RemoveFromParent();
        }
    }

    public class ProjectUserComposition : Composition<ProjectUser>
    {
        internal ProjectUserComposition()
        {
        }

        public ProjectUser Create(string name, SecureString password)
        {
            return ((UmacData)Owner).CreateUser(name, password);
        }
    }

    public class AnonymousUser : EngineeringObject
    {
        internal AnonymousUser()
        {
            Attributes["IsActive"] = false;
        }

        public bool IsActive => Get<bool>("IsActive");

        /// <summary>The roles of the project user 'Anonymous'.</summary>
        public RoleAssociation Roles
        {
            get
            {
                var data = (UmacData)Parent;
                var user = data.ProjectUsers.Find(UmacData.AnonymousName) ?? data.ProjectUsers.CreateItem<ProjectUser>(UmacData.AnonymousName);
                return user.Roles;
            }
        }

        public void Deactivate()
        {
            Set("IsActive", false);
        }
    }

    public class UmcUser : EngineeringObject
    {
        internal UmcUser()
        {
        }

        public string Name => NameValue;

        public RoleAssociation Roles => Child<RoleAssociation>("Roles");

        public void Delete()
        {
            RemoveFromParent();
        }
    }

    public class UmcUserComposition : Composition<UmcUser>
    {
        internal UmcUserComposition()
        {
        }

        public UmcUser Create(UmcUserInfo info)
        {
            if (info == null)
            {
                throw new EngineeringException("No UMC user information given.");
            }
            return CreateItem<UmcUser>(info.Name);
        }
    }

    public class UmcUserGroup : EngineeringObject
    {
        internal UmcUserGroup()
        {
        }

        public string Name => NameValue;

        public RoleAssociation Roles => Child<RoleAssociation>("Roles");

        public void Delete()
        {
            RemoveFromParent();
        }
    }

    public class UmcUserGroupComposition : Composition<UmcUserGroup>
    {
        internal UmcUserGroupComposition()
        {
        }

        public UmcUserGroup Create(UmcUserGroupInfo info)
        {
            if (info == null)
            {
                throw new EngineeringException("No UMC user group information given.");
            }
            return CreateItem<UmcUserGroup>(info.Name);
        }
    }

    public class EngineeringFunctionRight : EngineeringObject
    {
        internal EngineeringFunctionRight()
        {
        }

        public string Identifier => NameValue;
    }

    public class EngineeringFunctionRightComposition : Composition<EngineeringFunctionRight>
    {
        internal EngineeringFunctionRightComposition()
        {
        }
    }

    /// <summary>The engineering function rights assigned to a custom role, kept by identifier.</summary>
    public class EngineeringFunctionRightAssociation : EngineeringObject, IEnumerable<EngineeringFunctionRight>
    {
        internal EngineeringFunctionRightAssociation()
        {
            Attributes["Identifiers"] = "";
        }

        private List<EngineeringFunctionRight> Rights()
        {
            var rights = Ancestor<UmacData>()?.EngineeringFunctionRights;
            return IdentifierList.Read(this).Select(identifier => rights?.Find(identifier)).Where(right => right != null).ToList();
        }

        public void Add(EngineeringFunctionRight right)
        {
            if (right == null || Ancestor<UmacData>()?.EngineeringFunctionRights.Find(right.Identifier) != right)
            {
                throw new EngineeringException("The engineering function right is not a right of this project.");
            }
            IdentifierList.Add(this, right.Identifier);
        }

        public bool Remove(EngineeringFunctionRight right)
        {
            return right != null && IdentifierList.Remove(this, right.Identifier);
        }

        public IEnumerator<EngineeringFunctionRight> GetEnumerator()
        {
            return Rights().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DeviceFunctionRight : EngineeringObject
    {
        internal DeviceFunctionRight()
        {
        }

        public string Identifier => NameValue;
    }

    public class CustomDeviceFunctionRight : DeviceFunctionRight
    {
        internal CustomDeviceFunctionRight()
        {
            Attributes["Group"] = "";
            Attributes["Comment"] = "";
        }

        public string Group => Get<string>("Group", "");

        public string Comment => Get<string>("Comment", "");
    }

    public class CustomDeviceFunctionRightComposition : Composition<CustomDeviceFunctionRight>
    {
        internal CustomDeviceFunctionRightComposition()
        {
        }

        public CustomDeviceFunctionRight Create(string identifier, string group, string comment)
        {
            var right = CreateItem<CustomDeviceFunctionRight>(identifier);
            right.Set("Group", group ?? "");
            right.Set("Comment", comment ?? "");
            return right;
        }
    }

    /// <summary>The device function rights of a device: its own fixed rights and the project's custom rights.</summary>
    public class DeviceFunctionRightComposition : IEnumerable<DeviceFunctionRight>
    {
        private readonly List<DeviceFunctionRight> _rights;

        internal DeviceFunctionRightComposition(IEnumerable<DeviceFunctionRight> rights)
        {
            _rights = rights.ToList();
        }

        public int Count => _rights.Count;

        public DeviceFunctionRight Find(string identifier)
        {
            return _rights.FirstOrDefault(right => right.Identifier == identifier);
        }

        public IEnumerator<DeviceFunctionRight> GetEnumerator()
        {
            return _rights.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The UMAC settings of a device, kept as a child of the device.</summary>
    internal sealed class UmacDeviceData : EngineeringObject
    {
        /// <summary>The fixed device function rights every UMAC device of the stand-in has.</summary>
        private static readonly string[] DeviceRightNames = { "FullAccess", "ReadAccess", "HmiAccess" };

        internal UmacDeviceData()
        {
            foreach (var name in DeviceRightNames)
            {
                Rights.CreateItem<DeviceFunctionRight>(name);
            }
        }

        internal DeviceRightStore Rights => Composition<DeviceRightStore>("Rights");

        /// <summary>Per custom role (by identifier) the identifiers of its rights on this device.</summary>
        internal RoleDeviceRightsStore RoleRights => Composition<RoleDeviceRightsStore>("RoleRights");
    }

    internal sealed class DeviceRightStore : Composition<DeviceFunctionRight>
    {
    }

    internal sealed class RoleDeviceRights : EngineeringObject
    {
        internal RoleDeviceRights()
        {
            Attributes["Identifiers"] = "";
        }
    }

    internal sealed class RoleDeviceRightsStore : Composition<RoleDeviceRights>
    {
    }

    public class UmacDevice : EngineeringObject
    {
        internal UmacDevice(EngineeringObject owner)
        {
            Parent = owner;
        }

        internal UmacDeviceData Data => ((EngineeringObject)Parent).Child<UmacDeviceData>("Umac");

        public DeviceFunctionRightComposition AvailableDeviceFunctionRights
        {
            get
            {
                IEnumerable<DeviceFunctionRight> rights = Data.Rights;
                if (((EngineeringObject)Parent).Ancestor<ProjectBase>() != null)
                {
                    rights = rights.Concat(UmacData.Of(Parent).CustomDeviceFunctionRights);
                }
                return new DeviceFunctionRightComposition(rights);
            }
        }
    }

    public class UmcServerConfigurator : EngineeringObject
    {
        internal UmcServerConfigurator(EngineeringObject owner)
        {
            Parent = owner;
        }

        /// <summary>The UMC server of this session; it asks for credentials through its Authentication event.</summary>
        public UmcServer UmcServer => Child<UmcServer>("UmcServer");
    }

    /// <summary>
    /// The stand-in's UMC server: a lookup first raises Authentication; with a user name and a
    /// password given it knows every non-empty user or group name, otherwise the login fails.
    /// </summary>
    public class UmcServer : EngineeringObject
    {
        internal UmcServer()
        {
        }

        public event EventHandler<UmcAuthenticationEventArgs> Authentication;

        private void Login()
        {
            var args = new UmcAuthenticationEventArgs();
            Authentication?.Invoke(this, args);
            // Only the presence of a name and a non-empty password is tested here; the credentials
            // are never checked against any user store, whereas a real UMC server login verifies
            // them and fails for wrong ones.
            if (string.IsNullOrEmpty(args.UmcCredentials.Name) || args.UmcCredentials.Password == null || args.UmcCredentials.Password.Length == 0)
            {
                throw new EngineeringException("Login to the UMC server failed: no user name or password given.");
            }
        }

        public UmcUserInfo GetUserByName(string name)
        {
            Login();
            return string.IsNullOrWhiteSpace(name) ? null : new UmcUserInfo(name);
        }

        public UmcUserGroupInfo GetUserGroupByName(string name)
        {
            Login();
            return string.IsNullOrWhiteSpace(name) ? null : new UmcUserGroupInfo(name);
        }
    }

    public class UmcAuthenticationEventArgs : EventArgs
    {
        internal UmcAuthenticationEventArgs()
        {
            UmcCredentials = new UmcCredentials();
        }

        public UmcCredentials UmcCredentials { get; }
    }

    public class UmcCredentials
    {
        internal UmcCredentials()
        {
        }

        public string Name { get; set; }

        internal SecureString Password { get; private set; }

        public void SetPassword(SecureString password)
        {
            Password = password;
        }
    }

    public class UmcUserInfo
    {
        internal UmcUserInfo(string name)
        {
            Name = name;
        }

        internal string Name { get; }
    }

    public class UmcUserGroupInfo
    {
        internal UmcUserGroupInfo(string name)
        {
            Name = name;
        }

        internal string Name { get; }
    }
}
