using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// An alarm of an operator panel.
    /// </summary>
    public interface IHmiAlarm : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
    }
}
