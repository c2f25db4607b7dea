/*
 * Contract for HMI items: to IBaseScripting it adds export into a directory with format, options
 * and a folder-structure flag, plus a name.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces.Base
{
    public interface IHmiDataBase : IBaseScripting,
        IGetProperties
    {
        void Export(
            string targetDirectoryPath,
            GeneralExportFormats exportFormat,
            GeneralExportOptions exportOptions,
            bool keepFolderStructure
            );

        string GetName();

        /// <summary>
        /// It has the same signature as IBaseScripting.Delete, so one public Delete in an
        /// implementing class satisfies both.
        /// </summary>
        void Delete();
    }
}
