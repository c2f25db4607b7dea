using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A screen of an operator panel (screen, popup, template, slide-in, global elements or overview).
    /// </summary>
    public interface IHmiScreen : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
    }
}
