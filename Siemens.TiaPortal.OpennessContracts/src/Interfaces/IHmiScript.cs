using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A script of an operator panel.
    /// </summary>
    public interface IHmiScript : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
    }
}
