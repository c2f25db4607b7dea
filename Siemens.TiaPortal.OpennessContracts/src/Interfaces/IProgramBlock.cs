/*
 * Program block contract: IPlcDataBase plus a consistency check, compilation into an
 * IExecutionResult, cross-reference export and know-how protection.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IProgramBlock : IPlcDataBase, IBaseScripting,
        IGetProperties
    {
        bool IsConsistent();

        IExecutionResult Compile();

        void ExportCrossReferences(
            string targetDirectoryPath,
            CrossReferenceFilter filter
            );

        /// <summary>
        /// Setting and removing protection both take the password as a plain string.
        /// </summary>
        void SetKnowHowProtection(
            string password
            );

        void RemoveKnowHowProtection(
            string password
            );
    }
}
