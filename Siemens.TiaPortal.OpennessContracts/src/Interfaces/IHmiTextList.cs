using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A text list of an operator panel.
    /// </summary>
    public interface IHmiTextList : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
    }
}
