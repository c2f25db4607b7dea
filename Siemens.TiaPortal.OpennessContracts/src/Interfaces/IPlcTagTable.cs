/*
 * PLC tag table: on top of IPlcDataBase it lists its tags and user constants and exports cross
 * references, filtered by a CrossReferenceFilter, into a directory.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IPlcTagTable : IPlcDataBase,
        IBaseScripting,
        IGetProperties
    {
        IReadOnlyList<IPlcTag> GetPlcTags();

        IReadOnlyList<IUserConstant> GetUserConstants();

        void ExportCrossReferences(
            string targetDirectoryPath,
            CrossReferenceFilter filter
            );
    }
}
