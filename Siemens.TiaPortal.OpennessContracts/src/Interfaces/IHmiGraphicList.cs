using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A graphic list of an operator panel.
    /// </summary>
    public interface IHmiGraphicList : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
    }
}
