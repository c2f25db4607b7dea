using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A hardware device in the project; names and modules come from its current configuration.
    /// </summary>
    public interface IDevice : IBaseScripting, IGetProperties
    {
        /// <summary>
        /// Returns the name (e.g. PLC_1) of the device.
        /// </summary>
        /// <returns>The name of the device.</returns>
        string GetName();

        /// <summary>
        /// Opens the device editor of the device. Device must not be opened beforehand.
        /// </summary>
        void OpenDeviceEditor();

        /// <summary>
        /// Compiles the device only.
        /// </summary>
        /// <returns>The result of the compilation.</returns>
        IExecutionResult Compile();

        /// <summary>
        /// Returns all modules of the device.
        /// </summary>
        /// <returns>The list of modules of the device.</returns>
        IReadOnlyList<IModule> GetModules();
    }
}
