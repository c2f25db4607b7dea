namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    #region usings
    using log4net;
    using Siemens.Engineering;
    using Siemens.Engineering.Compiler;
    using Siemens.Engineering.HW;
    using Siemens.TiaPortal.OpennessContracts;
    using Siemens.TiaPortal.OpennessContracts.Interfaces;
    using System;
    using System.Diagnostics;
    #endregion

    /// <summary>
    /// Wraps one device item, either a top-level module or a nested CPU found by Device.GetModules.
    /// The item is fixed at construction.
    /// </summary>
    public sealed class Module : BaseScripting, IModule
    {
        private ILog _log = LogManager.GetLogger(typeof(Module));
        #region fields
        //---------------------------------------------------------------------
        // Member

        /// <summary>
        /// Disposed flag.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Instance of device.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DeviceItem _module;
        #endregion

        #region constructors
        //---------------------------------------------------------------------
        // Constructor

        internal Module(DeviceItem module)
            : base(module, LogManager.GetLogger(typeof(Module)))
        {
            // A null item is rejected here, so members never have to check for it.
            this._module = module ?? throw new ArgumentNullException(nameof(module));
        }
        #endregion

        #region methods
        //---------------------------------------------------------------------
        // Methods

        /// <summary>
        /// The initialize lifetime service method is
        /// used to extend to infinite lifetime. <br />
        /// Must be used, do not change this method!
        /// </summary>
        /// <returns>Will return null -> no lifetime defined</returns>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // Returning null gives this remoting object an unlimited lease.
            return null;
        }

        /// <summary>
        /// Main delete implementation
        /// </summary>
        protected override void InnerDelete()
        {
            //-----------------------------------------------------------------
            // OPERATION
            //-----------------------------------------------------------------

            var name = this._module.Name;
            this._module.Delete();
            // Dispose only flags this wrapper. The item is not released.
            this.Dispose();

            // The name was read before the item was deleted.
            this._log.Debug($"Deleted Module: {name}");
        }

        /// <summary>
        /// Implementation of get name logic.
        /// </summary>
        /// <returns>The name as string value.</returns>
        /// <exception cref="OpennessAccessException"></exception>
        public string GetName()
        {
            string name;
            try
            {
                name = this._module.Name;
                this._log.Debug("Retrieved Module name: " + name);
            }
            catch (Exception ex)
                when (ex is EngineeringException or NonRecoverableException)
            {
                // Only engineering and non-recoverable exceptions are wrapped here. Other
                // exceptions propagate unchanged.
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return name;
        }

        #region methods SOFTWARE COMPILATION

        /// <summary>
        /// Compile software instance.
        /// </summary>
        /// <returns>Result of compilation.</returns>
        public IExecutionResult Compile()
        {
            IExecutionResult executionResult = new ExecutionResult();

            // Get compiler service
            var compilator = this._module.GetService<ICompilable>();

            if (null != compilator)
            {
                // compile selected PLC
                this._log.Info($"Compiling Module {this._module.Name}...");

                // Same compile path as Device, so the result shape is shared.
                executionResult = BasicHelper.Compile(compilator, this._log);

                this._log.Info("Software compilation complete");
            }
            else
            {
                // A missing compiler service only gives a warning, and the default empty result is
                // returned.
                this._log.Warn($"Warning: Module {this._module.Name} has not compiler service available");
            }

            return executionResult;
        }
        #endregion

        /// <summary>
        /// Standard dispose implementation.
        /// </summary>
        /// <param name="disposing">Indicator if full dispose.</param>
        protected void Dispose(bool disposing)
        {
            // PLC Object = nichts tun, da Space in HW verschwinden w√ºrde
            if (this._disposed)
            {
                // Idempotent. The wrapped item is never released, from either Dispose or the
                // finalizer.
                return;
            }
            this._disposed = true;
        }

        /// <summary>
        /// Implementation for IDisposable.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard destructor implementation.
        /// </summary>
        ~Module()
        {
            this.Dispose(false);
        }
        #endregion
    }
}
