/*
 * Exposes a TIA Portal global library info object through the IGlobalLibraryInfo contract,
 * providing its name and file path. Both getters read the wrapped object on each call and turn
 * engineering failures into OpennessAccessException.
 */
using System;
using System.IO;
using System.Security;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Library;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <inheritdoc cref="IGlobalLibraryInfo" />
    public sealed class GlobalLibraryInfo : BaseScripting, IGlobalLibraryInfo
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        readonly Engineering.Library.GlobalLibraryInfo _globalLibraryInfo;
        private ILog _log = LogManager.GetLogger(typeof(GlobalLibraryInfo)); 

        internal GlobalLibraryInfo(Engineering.Library.GlobalLibraryInfo globalLibraryInfo) : base(globalLibraryInfo, LogManager.GetLogger(typeof(GlobalLibraryInfo)))
        {
            // A null argument fails here at construction, so the getters never need to guard
            // against a missing wrapped object.
            _globalLibraryInfo = globalLibraryInfo ?? throw new ArgumentNullException(nameof(globalLibraryInfo));
        }

        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoting lease no expiry, so a proxy to this object stays
            // valid for as long as its application domain lives.
            return null;
        }

        protected override void InnerDelete()
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public string GetName()
        {
            try
            {
                return _globalLibraryInfo.Name;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // Only engineering and non-recoverable failures are converted, and any other
                // exception passes through unchanged. The message is trimmed, and a null message
                // stays null.
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }

        /// <inheritdoc />
        public FileInfo GetPath()
        {
            try
            {
                return _globalLibraryInfo.Path;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }
        }
    }
}
