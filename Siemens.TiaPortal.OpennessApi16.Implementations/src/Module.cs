/*
 * Wraps one hardware device item as an IModule, exposing its name, compilation and deletion. Calls
 * go directly to the DeviceItem in _module. GetName turns EngineeringException and
 * NonRecoverableException into OpennessAccessException. Compile lets engineering exceptions pass
 * through and returns an empty ExecutionResult when no compile service is available. InnerDelete
 * removes the device item and then sets the _disposed flag through Dispose.
 */
using System;
using System.Diagnostics;
using System.Security;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.Compiler;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public sealed class Module : BaseScripting, IModule
    {
        private bool _disposed;

        private ILog _log = LogManager.GetLogger(typeof(Module));

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DeviceItem _module;

        /// <summary>
        /// The base constructor receives the item before the null check below runs, so the base
        /// class sees a null argument first.
        /// </summary>
        internal Module(DeviceItem module) : base(module, LogManager.GetLogger(typeof(Module)))
        {
            _module = module ?? throw new ArgumentNullException(nameof(module));
        }

        /// <summary>
        /// Returning null gives this remoting object an infinite lease.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        protected override void InnerDelete()
        {
            // The name is captured before Delete so that the log line after deletion can still
            // name the module.
            var moduleName = _module.Name;
            _module.Delete();
            Dispose();
            _log.Debug("Deleted Module: " + moduleName);
        }

        public string GetName()
        {
            try
            {
                var name = _module.Name;
                _log.Debug("Retrieved Module name: " + name);
                return name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public IExecutionResult Compile()
        {
            IExecutionResult executionResult = new ExecutionResult();
            // A null service leaves the empty ExecutionResult as the result, with only a warning
            // logged.
            var compilableService = _module.GetService<ICompilable>();
            if (compilableService != null)
            {
                _log.Info("Compiling Module " + _module.Name + "...");
                executionResult = BasicHelper.Compile(compilableService, _log);
                _log.Info("Software compilation complete");
            }
            else
            {
                _log.Warn("Warning: Module " + _module.Name + " has not compiler service available");
            }

            return executionResult;
        }

        /// <summary>
        /// Only records that disposal happened; the disposing argument does not change what it
        /// does.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Module()
        {
            Dispose(false);
        }
    }
}
