using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Hmi.Cycle;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    ///     Implementation for Hmi cycle
    /// </summary>
    public sealed class HmiCycle : HmiDataBase, IHmiCycle
    {
        /// <summary>
        /// Class-level logger for the messages written by this wrapper.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(HmiCycle));
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Cycle _hmiCycle;

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="hmiCycle">The Hmi cycle</param>
        internal HmiCycle(Cycle hmiCycle) : base(hmiCycle, LogManager.GetLogger(typeof(HmiCycle)))
        {
            // Cycles exist only in the classic variant, so the tag is always Default.
            hmiType = HmiType.Default;
            _hmiCycle = hmiCycle ?? throw new ArgumentNullException(nameof(hmiCycle));
        }

        /// <summary>
        ///     Returns the name of the HMI cycle
        /// </summary>
        public override string _name => _hmiCycle.Name;

        /// <summary>
        /// Returns a list of exportable formats
        /// </summary>
        public override List<string> _supportedExportFormats => new List<string> { "SimaticML" };

        /// <summary>
        /// Inner implementation of the export process to a designated file path
        /// </summary>
        /// <param name="filePath">The file path</param>
        /// <param name="exportOptions">The export options</param>
        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // The export options are translated into the engineering library's own option type
            // before the file is written.
            _hmiCycle.Export(new FileInfo(filePath), ParseOptions(exportOptions));
            // Reached only when Export returned without throwing.
            _log.Info("HMI Cycle: " + _hmiCycle.Name + " exported successfully");
        }

        /// <summary>
        /// Implementation for generating an external source for device config
        /// This will not be implemented because config can not be exported such way
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path for the created data</param>
        /// <param name="keepFolderStructure">Specifies whether to preserve the subdirectory structure if the PLC data is in a subdirectory</param>
        /// <exception cref="NotImplementedException"></exception>
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            // Always throws; cycles offer no external source generation.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Inner implementation of the export process for external source
        /// This will not be implemented because config can not be exported such way
        /// </summary>
        /// <param name="dir">The target directory info</param>
        /// <param name="fileNameWithoutExtension">The file name</param>
        /// <exception cref="NotImplementedException"></exception>
        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            // Always throws; document export is not offered for cycles.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the parent group name
        /// </summary>
        protected override List<string> GetParentGroupName()
        {
            // Null signals that a cycle has no parent group path.
            return null;
        }

        /// <summary>
        /// Get the type of a data instance
        /// </summary>
        /// <returns>The type</returns>
        public override string GetType()
        {
            // The name is read from the engineering object for each message.
            _log.Info($"Retrieving type for HMI cycle '{_hmiCycle.Name}'...");
            _log.Debug($"Type for HMI cycle '{_hmiCycle.Name}': HmiCycle");
            return "HmiCycle";
        }

        /// <summary>
        /// Inner implementation of the delete process
        /// </summary>
        protected override void InnerDelete()
        {
            // The engineering object is deleted first; on failure Dispose below is skipped.
            _hmiCycle.Delete();
            Dispose();
        }
    }
}
