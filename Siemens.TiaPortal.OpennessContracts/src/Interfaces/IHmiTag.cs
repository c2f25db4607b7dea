using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A tag of an HMI tag table.
    /// </summary>
    public interface IHmiTag : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
    }
}
