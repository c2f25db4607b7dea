/*
 * Declares the contract for a PLC's system constant: all that its three base interfaces offer,
 * plus an export of its cross references filtered by a CrossReferenceFilter.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A system constant of a PLC.
    /// </summary>
    public interface ISystemConstant : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
        void ExportCrossReferences(
            string targetDirectoryPath,
            CrossReferenceFilter filter
            );
    }
}
