/*
 * Watch table contract: IPlcDataBase plus a single bool consistency check, with no Compile method.
 */
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IWatchTable : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
        bool IsConsistent();
    }
}
