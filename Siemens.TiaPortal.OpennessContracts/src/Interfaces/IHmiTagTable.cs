/*
 * HMI tag table: it takes export, name and paths from IPlcDataBase and lists its IHmiTag entries.
 */
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IHmiTagTable : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
        IReadOnlyList<IHmiTag> GetHmiTags();
    }
}
