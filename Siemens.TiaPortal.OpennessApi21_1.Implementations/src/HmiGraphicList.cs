using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Hmi.TextGraphicList;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    ///     Implementation for Hmi graphic list
    /// </summary>
    public sealed class HmiGraphicList : HmiDataBase, IHmiGraphicList
    {
        /// <summary>
        /// Class-level logger for the messages written by this wrapper.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(HmiGraphicList));
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly GraphicList _hmiGraphicList;

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="hmiGraphicList">The Hmi graphic list</param>
        internal HmiGraphicList(GraphicList hmiGraphicList) : base(hmiGraphicList, LogManager.GetLogger(typeof(HmiGraphicList)))
        {
            // The constructor only accepts classic graphic lists, so the tag is always Default.
            hmiType = HmiType.Default;
            // Rejects null after the base constructor has already received the same argument.
            _hmiGraphicList = hmiGraphicList ?? throw new ArgumentNullException(nameof(hmiGraphicList));
        }

        /// <summary>
        ///     Returns the name of the HMI graphic list
        /// </summary>
        public override string _name => _hmiGraphicList.Name;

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
            // With the tag fixed to Default by the only typed constructor, the unified branch
            // below is reached only if the tag is changed elsewhere.
            if (GetHmiType() == HmiType.Default)
            {
                // The export options are translated into the engineering library's own option type
                // before the file is written.
                _hmiGraphicList.Export(new FileInfo(filePath), ParseOptions(exportOptions));
                // Reached only when Export returned without throwing.
                _log.Info("HMI Graphic list: " + _hmiGraphicList.Name + " exported successfully");
            }
            else
                _log.Error("HmiUnified Graphic list cannot be exported");
        }

        /// <summary>
        /// Implementation for generating an external source for graphic list
        /// This will not be implemented because SW data can not be exported such way
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path for the created data</param>
        /// <param name="keepFolderStructure">Specifies whether to preserve the subdirectory structure if the PLC data is in a subdirectory</param>
        /// <exception cref="NotImplementedException"></exception>
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            // Always throws; graphic lists offer no external source generation.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Inner implementation of the export process for external source
        /// This will not be implemented because SW data can not be exported such way
        /// </summary>
        /// <param name="dir">The target directory info</param>
        /// <param name="fileNameWithoutExtension">The file name</param>
        /// <exception cref="NotImplementedException"></exception>
        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            // Always throws; graphic lists offer no document export.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the parent group name
        /// </summary>
        protected override List<string> GetParentGroupName()
        {
            // Null signals that a graphic list has no parent group path.
            return null;
        }

        /// <summary>
        /// Get the type of a data instance
        /// </summary>
        /// <returns>The type</returns>
        public override string GetType()
        {
            // The name is read from the engineering object for each message.
            _log.Info($"Retrieving type for HMI graphic list '{_hmiGraphicList.Name}'...");
            _log.Debug($"Type for HMI graphic list '{_hmiGraphicList.Name}': HmiGraphicList");
            return "HmiGraphicList";
        }

        /// <summary>
        /// Inner implementation of the delete process
        /// </summary>
        protected override void InnerDelete()
        {
            // The engineering object is deleted first; on failure Dispose below is skipped.
            _hmiGraphicList.Delete();
            Dispose();
        }
    }
}
