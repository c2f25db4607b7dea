using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Lightweight description of a global library, exposing only its name and properties.
    /// </summary>
    public interface IGlobalLibraryInfo : IBaseScripting, IGetProperties
    {
        /// <summary>
        ///     Gets the name of the global library.
        /// </summary>
        /// <returns> The name of the global library. </returns>
        string GetName();
    }
}
