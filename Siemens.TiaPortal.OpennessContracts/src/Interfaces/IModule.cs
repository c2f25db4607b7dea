using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A module plugged into a device; compiling it covers only this module.
    /// </summary>
    public interface IModule : IBaseScripting, IGetProperties
    {
        /// <summary>
        /// Returns the name of the module.
        /// </summary>
        /// <returns>The name of the module.</returns>
        string GetName();

        /// <summary>
        /// Compiles the module only.
        /// </summary>
        /// <returns>The result of the compilation.</returns>
        IExecutionResult Compile();
    }
}
