/*
 * Declares one method that returns a read-only list of strings; IBaseScripting and many interfaces
 * below inherit it.
 */
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces.Base
{
    public interface IGetProperties
    {
        IReadOnlyList<string> GetProperties();
    }
}
