using System.Security;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Models.UMAC
{
    /// <summary>
    /// Represents the credentials for a user.
    /// This model is used to store the user name, password and user mode of a user.
    /// </summary>
    public class Credentials
    {
        /// <summary>
        /// User name of the user.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// The password of the user.
        /// </summary>
        public SecureString Password { get; set; }

        /// <summary>
        /// The user mode of the user. Depending on the user mode, the user has different permissions and is enabled in different projects. 
        /// </summary>
        public UmacUserMode UserMode { get; set; }
    }
}
