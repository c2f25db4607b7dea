/*
 * Keeps one process-wide set of UMAC credentials in static state, which SetCredentials replaces
 * and GetCredentials returns.
 */
using Siemens.Engineering;
using Microsoft.Win32;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HW.Features;
using System.Security;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Models;
using Siemens.TiaPortal.OpennessContracts.Models.UMAC;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public static class UmacCredentialsSetter
    {
        /// <summary>
        /// SetCredentials sets this to true, but the public setter also lets callers clear it
        /// without touching the stored credentials.
        /// </summary>
        public static bool CredentialsAreSet { get; set; }
        private static Credentials Credentials { get; set; }
        public static void SetCredentials(string userName, string userPassword, UmacUserMode userType)
        {
            CredentialsAreSet = true;
            Credentials = new Credentials();
            Credentials.UserName = userName;
            Credentials.UserMode = userType;
            // The plain-text password is stored as a SecureString built by BasicHelper.
            Credentials.Password = BasicHelper.GetSecureString(userPassword);
        }

        public static Credentials GetCredentials()
        {
            // Returns null until SetCredentials has run.
            return Credentials;
        }
    }
}
