using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A cycle of an operator panel.
    /// </summary>
    public interface IHmiCycle : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
    }
}
