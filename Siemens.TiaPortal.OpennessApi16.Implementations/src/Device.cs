/*
 * Wraps a hardware device from the engineering model behind the IDevice contract. It can read the
 * device's name, open it in the editor, list its modules, compile it and delete it. Every call
 * goes straight to the wrapped Siemens.Engineering.HW.Device held in _device. The name, editor and
 * module calls turn EngineeringException and NonRecoverableException into OpennessAccessException
 * carrying the trimmed message. GetModules wraps each device item it finds in a Module. The
 * _disposed flag is set by Dispose, which InnerDelete calls after deletion, and by the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.Compiler;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public sealed class Device : BaseScripting, IDevice
    {
        private bool _disposed;

        private ILog _log = LogManager.GetLogger(typeof(Device));

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.HW.Device _device;

        /// <summary>
        /// The base constructor receives the same argument first, so the null check below runs only
        /// after the base class has already seen a null device.
        /// </summary>
        internal Device(Siemens.Engineering.HW.Device device) : base(device, LogManager.GetLogger(typeof(Device)))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
        }

        /// <summary>
        /// Returning null from InitializeLifetimeService gives this remoting object an infinite
        /// lease, so its proxy is not dropped while idle.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        protected override void InnerDelete()
        {
            // The name is captured before Delete so that the log line after deletion still names
            // the device.
            var deviceName = _device.Name;
            _device.Delete();
            // Marks this wrapper disposed once the underlying device has been removed.
            Dispose();
            _log.Debug("Deleted Device: " + deviceName);
        }

        public string GetName()
        {
            try
            {
                var name = _device.Name;
                _log.Debug("Retrieved Device name: " + name);
                return name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public void OpenDeviceEditor()
        {
            try
            {
                _device.ShowInEditor(default(View));

                _log.Debug("Opened Device editor.");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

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

        public IReadOnlyList<IModule> GetModules()
        {
            try
            {
                var modules = new List<Module>();

                // First pass: every direct device item becomes a Module, whatever its
                // classification.
                foreach (DeviceItem device in _device.DeviceItems)
                {
                    _log.Debug("Found Module '" + device.Name + "' on device '" + _device.Name + "'");
                    modules.Add(new Module(device));
                }

                // Second pass: items one level deeper whose classification is CPU are also added,
                // after all direct items. For example, a device with one direct item that holds
                // one CPU yields two Modules, the direct item first.
                foreach (DeviceItem device in _device.DeviceItems)
                foreach (DeviceItem deviceItem in device.DeviceItems.Where(e => e.Classification == DeviceItemClassifications.CPU))
                {
                    _log.Debug("Found nested PLC '" + deviceItem.Name + "' on device '" + _device.Name + "'");
                    modules.Add(new Module(deviceItem));
                }

                _log.Info("Retrieved Modules for Device '" + _device.Name + "'. Count: " + modules.Count);
                return modules.AsReadOnly();
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public IExecutionResult Compile()
        {
            IExecutionResult executionResult = new ExecutionResult();
            // A null service leaves the empty ExecutionResult created above as the result, with
            // only a warning logged. Unlike the other calls, this method does not translate
            // engineering exceptions.
            var compilableService = _device.GetService<ICompilable>();
            if (compilableService != null)
            {
                _log.Info("Compiling Device " + _device.Name + "...");
                executionResult = BasicHelper.Compile(compilableService, _log);
                _log.Info("Software compilation complete");
            }
            else
            {
                _log.Warn("Warning: Device " + _device.Name + " has not compiler service available");
            }

            return executionResult;
        }

        ~Device()
        {
            Dispose(false);
        }
    }
}
