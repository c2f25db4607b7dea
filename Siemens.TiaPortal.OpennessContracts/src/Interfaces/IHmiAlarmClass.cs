using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// An alarm class of an operator panel.
    /// </summary>
    public interface IHmiAlarmClass : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
    }
}
