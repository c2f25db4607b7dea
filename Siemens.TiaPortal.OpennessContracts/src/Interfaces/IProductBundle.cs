/*
 * Titled bundle with a release string that groups its IProduct entries in a read-only list.
 */
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IProductBundle
    {
        string GetTitle();

        string GetRelease();

        IReadOnlyList<IProduct> GetProducts();
    }
}
