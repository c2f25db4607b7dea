// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the credentials asked for when a protected project is opened (Authentication event, UmacDelegate).
using System;
using System.Security;

namespace Siemens.Engineering
{
    public enum UmacUserType
    {
        Project,
        Local,
        Global
    }

    public enum AuthenticationTypeProvider
    {
        User,
        ForceWindowsAuthentication
    }

    /// <summary>Called with the credentials to fill in when OpenWithUpgrade/RetrieveWithUpgrade meet a protected project.</summary>
    public delegate void UmacDelegate(UmacCredentials umacCredentials);

    public sealed class UmacCredentials
    {
        internal UmacCredentials()
        {
        }

        public string Name { get; set; }

        public UmacUserType Type { get; set; }

        internal string Password { get; private set; } = string.Empty;

        public void SetPassword(SecureString password)
        {
            Password = ModelPath.Plain(password);
        }
    }

    public sealed class AuthenticationEventArgs : EventArgs
    {
        internal AuthenticationEventArgs(UmacCredentials credentials)
        {
            UmacCredentials = credentials;
        }

        public UmacCredentials UmacCredentials { get; }

        public AuthenticationTypeProvider AuthenticationTypeProvider { get; set; }
    }
}
