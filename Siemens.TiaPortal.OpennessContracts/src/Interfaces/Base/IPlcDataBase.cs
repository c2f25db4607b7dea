using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using System;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces.Base
{
    /// <summary>
    /// Base for controller data objects: export, naming and paths.
    /// </summary>
    public interface IPlcDataBase : IBaseScripting,
        IGetProperties
    {
        /// <summary>
        /// Check exportFormat against GetSupportedExportFormat first.
        /// </summary>
        void Export(
            string targetDirectoryPath,
            GeneralExportFormats exportFormat,
            GeneralExportOptions exportOptions,
            bool keepFolderStructure
            );

        IReadOnlyList<string> GetSupportedExportFormat();

        string GetName();

        string GetFullPath();

        string GetRelativePath();

        void Delete();

        /// <summary>
        /// This method hides object.GetType. Calls through this interface return a string, not a
        /// System.Type.
        /// </summary>
        string GetType();


        /// <summary>
        /// Get diverse internal fingerprints of TIA, providing detailled insights into versions and configs
        /// </summary>
        /// <returns>The returned object is a list of key/value pairs</returns>
        List<Tuple<string, string>> GetFingerprints();
    }
}
