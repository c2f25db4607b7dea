/*
 * Wraps a TIA Portal GlobalLibraryInfo for the IGlobalLibraryInfo contract, exposing only the
 * library's name and file path. Both getters map EngineeringException and NonRecoverableException
 * to OpennessAccessException with the trimmed message, without logging; other exceptions pass
 * through.
 */
using System;
using System.IO;
using System.Security;
using Siemens.Engineering;
using Siemens.Engineering.Library;
using log4net;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// Class <c>GlobalLibraryInfo</c> implements access to the TIA Portal global library information type.
    /// </summary>
    public sealed class GlobalLibraryInfo : BaseScripting, IGlobalLibraryInfo
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.GlobalLibraryInfo _globalLibraryInfo;

        private ILog _log = LogManager.GetLogger(typeof(GlobalLibraryInfo));

        ///<inheritdoc/>
        internal GlobalLibraryInfo(Siemens.Engineering.Library.GlobalLibraryInfo globalLibraryInfo ) : base(globalLibraryInfo, LogManager.GetLogger(typeof(GlobalLibraryInfo)))
        {
            // A null info object is rejected with ArgumentNullException after the base constructor
            // has already received the argument.
            this._globalLibraryInfo = globalLibraryInfo ?? throw new ArgumentNullException(nameof(globalLibraryInfo));
        }

        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // A null lease keeps this remoting object from expiring while a client holds a proxy
            // to it.
            return null;
        }

        /// <summary>
        /// Gets the name of the library.
        /// </summary>
        /// <returns>The name of the library.</returns>
        public string GetName()
        {
            try
            {
                return _globalLibraryInfo.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <inheritdoc />
        public FileInfo GetPath()
        {
            try
            {
                return _globalLibraryInfo.Path;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
    }
}
