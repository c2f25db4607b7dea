/*
 * System block contract: IPlcDataBase plus a consistency check, compilation into an
 * IExecutionResult and filtered cross-reference export. It has the same members as IUserDataType
 * and ITechnologyObject.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface ISystemBlock : IPlcDataBase, IBaseScripting,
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
