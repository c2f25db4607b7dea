/*
 * Technology object contract: IPlcDataBase plus a consistency check, compilation into an
 * IExecutionResult and cross-reference export filtered by CrossReferenceFilter.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface ITechnologyObject : IPlcDataBase, IBaseScripting,
        IGetProperties
    {
        bool IsConsistent();

        IExecutionResult Compile();

        void ExportCrossReferences(
            string targetDirectoryPath,
            CrossReferenceFilter filter
            );
    }
}
