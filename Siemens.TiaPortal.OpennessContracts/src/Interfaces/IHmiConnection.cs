using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A connection of an operator panel.
    /// </summary>
    public interface IHmiConnection : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
    }
}
