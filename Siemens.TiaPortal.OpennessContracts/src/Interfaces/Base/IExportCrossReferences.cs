using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces.Base
{
    /// <summary>
    /// Implemented by objects whose cross-references can be written out to a file.
    /// </summary>
    public interface IExportCrossReferences
    {
        /// <summary>
        /// Exports the cross-references.
        /// </summary>
        /// <param name="targetDirectoryPath">The path where to export the file.</param>
        /// <param name="filter">The filter to apply.</param>
        void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter);
    }
}
