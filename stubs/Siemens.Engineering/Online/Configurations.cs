// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Online configurations (Siemens.Engineering.Online.Configurations): the questions an online access
// asks through an OnlineConfigurationDelegate, e.g. the read access password of the device.
using System.Runtime.InteropServices;
using System.Security;

namespace Siemens.Engineering.Online.Configurations
{
    public delegate void OnlineConfigurationDelegate(OnlineConfiguration onlineConfiguration);

    public abstract class OnlineConfiguration : EngineeringObject
    {
        internal OnlineConfiguration()
        {
        }

        /// <summary>True once the delegate answered the question.</summary>
        internal bool Answered => Attributes.ContainsKey("Answer");
    }

    public sealed class OnlineReadAccessPassword : OnlineConfiguration
    {
        internal OnlineReadAccessPassword()
        {
        }

        public void SetPassword(SecureString password)
        {
            Set("Answer", SecureText.ToText(password));
        }
    }

    /// <summary>Reads the text of a SecureString (null for none).</summary>
    internal static class SecureText
    {
        internal static string ToText(SecureString secure)
        {
            if (secure == null)
            {
                return null;
            }
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
