using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A tag of a PLC tag table.
    /// </summary>
    public interface IPlcTag : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
        /// <summary>
        /// The filter limits which references are exported to the target directory.
        /// </summary>
        void ExportCrossReferences(
            string targetDirectoryPath,
            CrossReferenceFilter filter
            );
    }
}
