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
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    #endregion

    /// <summary>
    /// Wraps one hardware device of the engineering tool. The wrapped device is required at
    /// construction and never replaced, so every member works on that same object.
    /// </summary>
    public sealed class Device : BaseScripting, IDevice
    {
        private ILog _log = LogManager.GetLogger(typeof(Device));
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
        private readonly Engineering.HW.Device _device;
        #endregion

        #region constructors
        //---------------------------------------------------------------------
        // Constructor

        internal Device(Engineering.HW.Device device)
            : base(device, LogManager.GetLogger(typeof(Device)))
        {
            // A null device is rejected here, so later members never have to check for it.
            this._device = device ?? throw new ArgumentNullException(nameof(device));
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
            // Returning null gives this remoting object an unlimited lease, so a proxy to it stays
            // usable for as long as the caller holds it.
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

            // The name is read before the underlying device is deleted, for the log line below.
            var name = this._device.Name;
            this._device.Delete();
            // Disposing only sets the disposed flag. The wrapped device is left untouched.
            this.Dispose();

            this._log.Debug($"Deleted Device: {name}");
        }

        /// <summary>
        /// Implementation of get name logic.
        /// </summary>
        /// <returns>The name as string value.</returns>
        /// <exception cref="OpennessAccessException"></exception>
        public string GetName()
        {
            string name;
            // Only engineering and non-recoverable exceptions become OpennessAccessException, with
            // a trimmed message. Any other exception passes through unchanged.
            try
            {
                name = this._device.Name;
                this._log.Debug("Retrieved Device name: " + name);
            }
            catch (Exception ex)
                when (ex is EngineeringException or NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return name;
        }

        /// <summary>
        /// Implementation of open editor logic.
        /// </summary>
        /// <exception cref="OpennessAccessException"></exception>
        public void OpenDeviceEditor()
        {
            try
            {
                // The device opens in the topology view, not in the device or network view.
                this._device.ShowInEditor(View.Topology);
                this._log.Debug("Opened Device editor.");
            }
            catch (Exception ex)
                when (ex is EngineeringException or NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Standard dispose implementation.
        /// </summary>
        /// <param name="disposing">Indicator if full dispose.</param>
        protected void Dispose(bool disposing)
        {
            // PLC Object = nichts tun, da Space in HW verschwinden w√ºrde
            if (this._disposed)
            {
                // Repeated calls are no-ops. Neither path releases the wrapped object, so the
                // hardware item stays in place whether this runs from Dispose or from the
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
            // The finalizer is suppressed because an explicit Dispose has already set the flag.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Get modules for this device.
        /// </summary>
        /// <returns>A collection of module objects.</returns>
        public IReadOnlyList<IModule> GetModules()
        {
            try
            {
                var modules = new List<Module>();

                // First pass: every direct child item becomes a module, whatever its
                // classification.
                foreach (DeviceItem module in this._device.DeviceItems)
                {
                    this._log.Debug($"Found Module '{module.Name}' on device '{this._device.Name}'");
                    modules.Add(new Module(module));
                }

                // Second pass: children of children are added only when they are classified as
                // CPU. This picks up nested controllers one level below the top items. Deeper
                // levels are never searched. A CPU that is also a direct child is not added twice
                // by this pass, but a top item and its nested CPU both appear.
                foreach (DeviceItem device in this._device.DeviceItems)
                {
                    foreach (DeviceItem subModule in device.DeviceItems.Where(e => e.Classification
                        == DeviceItemClassifications.CPU))
                    {
                        this._log.Debug($"Found nested PLC '{subModule.Name}' on device '{this._device.Name}'");
                        modules.Add(new Module(subModule));
                    }
                }

                this._log.Info("Retrieved Modules for Device '" + this._device.Name + "'. Count: " + modules.Count.ToString());
                // The list is in order: top-level items first, then nested CPUs. An empty device
                // gives an empty list, not null.
                return modules.AsReadOnly();
            }
            catch (Exception ex)
                when (ex is EngineeringException or NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        #region methods SOFTWARE COMPILATION

        /// <summary>
        /// Compile software instance.
        /// </summary>
        /// <returns>Result of compilation.</returns>
        public IExecutionResult Compile()
        {
            // When there is no compiler service, a fresh, empty ExecutionResult is returned rather
            // than null.
            IExecutionResult executionResult = new ExecutionResult();

            // Get compiler service
            var compilator = this._device.GetService<ICompilable>();

            if (null != compilator)
            {
                // compile selected device
                this._log.Info($"Compiling Device {this._device.Name}...");

                // The shared helper does the compile, so the result format matches the Module
                // compile.
                executionResult = BasicHelper.Compile(compilator, this._log);

                this._log.Info("Software compilation complete");
            }
            else
            {
                // A device without a compiler service is only logged as a warning. Callers can't
                // tell it apart from an empty compile except by the result content.
                this._log.Warn($"Warning: Device {this._device.Name} has not compiler service available");
            }

            return executionResult;
        }
        #endregion

        /// <summary>
        /// Standard destructor implementation.
        /// </summary>
        ~Device()
        {
            this.Dispose(false);
        }
        #endregion
    }
}
