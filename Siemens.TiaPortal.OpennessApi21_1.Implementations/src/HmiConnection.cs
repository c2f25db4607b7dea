using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Hmi.Communication;
using Siemens.Engineering.HmiUnified.HmiConnections;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    ///     Implementation for Hmi connection
    /// </summary>
    public sealed class HmiConnection : HmiDataBase, IHmiConnection
    {
        /// <summary>
        /// Class-level logger for the messages written by this wrapper; the base class receives its
        /// own logger through the constructor.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(HmiConnection));
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly IEngineeringObject _hmiConnection;

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="hmiConnection">The Hmi connection</param>
        internal HmiConnection(Connection hmiConnection) : base(hmiConnection, LogManager.GetLogger(typeof(HmiConnection)))
        {
            // The classic variant is tagged Default; _name, InnerExport and InnerDelete pick their
            // cast from this tag, so it must match the object passed in.
            hmiType = HmiType.Default;
            // Holds either a classic Connection or a unified HmiConnection as the shared
            // IEngineeringObject, and is cast back on each use.
            _hmiConnection = hmiConnection ?? throw new ArgumentNullException(nameof(hmiConnection));
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="hmiConnection">The Hmi unified connection</param>
        internal HmiConnection(Siemens.Engineering.HmiUnified.HmiConnections.HmiConnection hmiConnection) :
            base(hmiConnection, LogManager.GetLogger(typeof(HmiConnection)))
        {
            // The unified variant is tagged HmiUnified so every member casts the field to the
            // unified connection type.
            hmiType = HmiType.HmiUnified;
            _hmiConnection = hmiConnection ?? throw new ArgumentNullException(nameof(hmiConnection));
        }

        /// <summary>
        ///     Returns the name of the HMI connection
        /// </summary>
        public override string _name
        {
            get
            {
                // The tag set in the constructor decides the cast; a tag that did not match the
                // stored object would raise InvalidCastException here.
                if (GetHmiType() == HmiType.Default)
                {
                    return ((Siemens.Engineering.Hmi.Communication.Connection)_hmiConnection).Name;
                }

                return ((Siemens.Engineering.HmiUnified.HmiConnections.HmiConnection)_hmiConnection).Name;
            }
        }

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
            // Only classic connections reach the export call; a unified connection throws
            // NotSupportedException and no file is written.
            if (GetHmiType() == HmiType.Default)
            {
                ((Siemens.Engineering.Hmi.Communication.Connection)_hmiConnection).Export(new FileInfo(filePath),
                    ParseOptions(exportOptions));
                // Logged only after Export returns, so an exception from Export skips this
                // message.
                _log.Info("HMI connection: " + ((Siemens.Engineering.Hmi.Communication.Connection)_hmiConnection).Name +
                          " exported successfully");
            }
            else
                throw new NotSupportedException("HmiUnified connection cannot be exported");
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
            // Always throws; connections offer no external source generation.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Inner implementation of the export process for external source
        /// This will not be implemented because config can not be exported such way
        /// </summary>
        /// <param name="dir">The target directory info</param>
        /// <param name="fileNameWithoutExtension">The file name</param>
        /// <exception cref="NotSupportedException"></exception>
        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            // Always throws; SimaticSD document export is not offered for connections.
            throw new NotSupportedException("Connection cannot be exported as SimaticSD"); ;
        }

        /// <summary>
        /// Returns the parent group name
        /// </summary>
        protected override List<string> GetParentGroupName()
        {
            // Null signals that a connection has no parent group path.
            return null;
        }

        /// <summary>
        /// Get the type of a data instance
        /// </summary>
        /// <returns>The type</returns>
        public override string GetType()
        {
            // _name is read for each message, so every log line queries the underlying engineering
            // object again.
            _log.Info($"Retrieving type for HMI connection '{_name}'...");
            _log.Debug($"Type for HMI connection '{_name}': HmiConnection");
            return "HmiConnection";
        }

        /// <summary>
        /// Inner implementation of the delete process
        /// </summary>
        protected override void InnerDelete()
        {
            // Each variant has its own Delete, so the call is dispatched by the same tag used for
            // the name.
            if (GetHmiType() == HmiType.Default)
            {
                ((Siemens.Engineering.Hmi.Communication.Connection)_hmiConnection).Delete();
            }
            else
            {
                ((Siemens.Engineering.HmiUnified.HmiConnections.HmiConnection)_hmiConnection).Delete();
            }
            // The wrapper is disposed only after the engineering object is deleted; if Delete
            // throws, Dispose is not reached and the wrapper stays usable.
            Dispose();
        }
    }
}
