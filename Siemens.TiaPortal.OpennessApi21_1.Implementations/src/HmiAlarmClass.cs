using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    ///     Implementation for Hmi alarm class
    /// </summary>
    public sealed class HmiAlarmClass : HmiDataBase, IHmiAlarmClass
    {
        /// <summary>
        /// Class-level logger for the messages written by this wrapper.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(HmiAlarmClass));
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private readonly Siemens.Engineering.HmiUnified.HmiAlarm.HmiAlarmClass _hmiAlarmClass;

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="instance">The engineering object instance</param>
        /// <param name="log">Log instance</param>
        public HmiAlarmClass(IEngineeringObject instance, ILog log) : base(instance, log)
        {
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="hmiAlarmClass">Hmi alarm class</param>
        internal HmiAlarmClass(Siemens.Engineering.HmiUnified.HmiAlarm.HmiAlarmClass hmiAlarmClass) : base(hmiAlarmClass, LogManager.GetLogger(typeof(HmiAlarm)))
        {
            // Alarm classes exist only in the unified variant, so the tag is always HmiUnified.
            hmiType = HmiType.HmiUnified;
            // The field keeps the concrete unified alarm class type, so no casts are needed in the
            // members below.
            _hmiAlarmClass = hmiAlarmClass ?? throw new ArgumentNullException(nameof(hmiAlarmClass));
        }

        /// <summary>
        /// Returns the name of the HMI alarm class
        /// </summary>
        public override string _name => _hmiAlarmClass.Name;

        /// <summary>
        /// No export is possible for alarms
        /// </summary>
        public override List<string> _supportedExportFormats { get; }

        /// <summary>
        /// Inner implementation of the export process to a designated file path
        /// </summary>
        /// <param name="filePath">The file path</param>
        /// <param name="exportOptions">The export options</param>
        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // Always throws NotSupportedException, a different exception type from the other
            // unsupported operations in this class.
            throw new NotSupportedException("Hmi Alarm class can not be exported");
        }

        /// <summary>
        /// Implementation for generating an external source for alarms
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path for the created data</param>
        /// <param name="keepFolderStructure">Specifies whether to preserve the subdirectory structure if the PLC data is in a subdirectory</param>
        /// <exception cref="NotImplementedException"></exception>
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            // Always throws; no external source generation for alarm classes.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Inner implementation of the export process for external source
        /// </summary>
        /// <param name="dir">The target directory info</param>
        /// <param name="fileNameWithoutExtension">The file name</param>
        /// <exception cref="NotImplementedException"></exception>
        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            // Always throws; no document export for alarm classes.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the parent group name
        /// </summary>
        protected override List<string> GetParentGroupName()
        {
            // Returns a single-element group path rather than null.
            return new List<string> { "Connections" };
        }

        /// <summary>
        /// Get the type of a data instance
        /// </summary>
        /// <returns>The type</returns>
        public override string GetType()
        {
            // The name is read from the engineering object for each message.
            _log.Info($"Retrieving type for HMI alarm class '{_hmiAlarmClass.Name}'...");
            _log.Debug($"Type for HMI alarm class '{_hmiAlarmClass.Name}': HmiAlarmClass");
            return "HmiAlarmClass";
        }

        /// <summary>
        /// Inner implementation of the delete process
        /// </summary>
        protected override void InnerDelete()
        {
            // The engineering object is deleted first; on failure Dispose below is skipped.
            _hmiAlarmClass.Delete();
            Dispose();
        }
    }
}
