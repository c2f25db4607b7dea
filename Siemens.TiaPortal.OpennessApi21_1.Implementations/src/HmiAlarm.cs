using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HmiUnified.HmiAlarm;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    ///     Implementation for Hmi alarm
    /// </summary>
    public sealed class HmiAlarm : HmiDataBase, IHmiAlarm
    {
        /// <summary>
        /// Class-level logger for the messages written by this wrapper.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(HmiAlarm));
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private readonly IEngineeringObject _hmiAlarm;

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="instance">The engineering object instance</param>
        /// <param name="log">Log instance</param>
        public HmiAlarm(IEngineeringObject instance, ILog log) : base(instance, log)
        {
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="hmiAlarm">The Hmi discrete alarm</param>
        internal HmiAlarm(HmiDiscreteAlarm hmiAlarm) : base(hmiAlarm, LogManager.GetLogger(typeof(HmiAlarm)))
        {
            // Discrete and analog alarms both belong to the unified variant, so the tag cannot
            // tell them apart; members test the runtime type of the field instead.
            hmiType = HmiType.HmiUnified;
            _hmiAlarm = hmiAlarm ?? throw new ArgumentNullException(nameof(hmiAlarm));
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="hmiAlarm">The Hmi analog alarm</param>
        internal HmiAlarm(HmiAnalogAlarm hmiAlarm) : base(hmiAlarm, LogManager.GetLogger(typeof(HmiAlarm)))
        {
            // Same tag as the discrete constructor; only the stored object's runtime type differs.
            hmiType = HmiType.HmiUnified;
            _hmiAlarm = hmiAlarm ?? throw new ArgumentNullException(nameof(hmiAlarm));
        }

        /// <summary>
        /// Returns the name of the HMI alarm
        /// </summary>
        public override string _name
        {
            get
            {
                // Any object that is not a discrete alarm is treated as analog, so another type
                // stored here would raise InvalidCastException.
                if (_hmiAlarm is HmiDiscreteAlarm)
                {
                    return ((HmiDiscreteAlarm)_hmiAlarm).Name;
                }

                // Reached for analog alarms.
                return ((HmiAnalogAlarm)_hmiAlarm).Name;
            }
        }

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
            // Always throws; alarms support no file export.
            throw new NotImplementedException("Alarms cannot be exported");
        }

        /// <summary>
        /// Implementation for generating an external source for alarms
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory path for the created data</param>
        /// <param name="keepFolderStructure">Specifies whether to preserve the subdirectory structure if the PLC data is in a subdirectory</param>
        /// <exception cref="NotImplementedException"></exception>
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            // Always throws; alarms support no external source generation.
            throw new NotImplementedException("Alarms cannot be exported");
        }

        /// <summary>
        /// Inner implementation of the export process for external source
        /// </summary>
        /// <param name="dir">The target directory info</param>
        /// <param name="fileNameWithoutExtension">The file name</param>
        /// <exception cref="NotImplementedException"></exception>
        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            // Always throws; alarms support no document export.
            throw new NotImplementedException("Alarms cannot be exported");
        }

        /// <summary>
        /// Returns the parent group name
        /// </summary>
        protected override List<string> GetParentGroupName()
        {
            // Null signals that an alarm has no parent group path.
            return null;
        }

        /// <summary>
        /// Get the type of a data instance
        /// </summary>
        /// <returns>The type</returns>
        public override string GetType()
        {
            // _name runs the type test and cast again for each message.
            _log.Info($"Retrieving type for HMI alarm '{_name}'...");
            _log.Debug($"Type for HMI alarm '{_name}': HmiAlarm");
            return "HmiAlarm";
        }

        /// <summary>
        /// Inner implementation of the delete process
        /// </summary>
        protected override void InnerDelete()
        {
            // Dispatches on runtime type, mirroring the name getter; anything not discrete is
            // deleted as analog.
            if (_hmiAlarm is HmiDiscreteAlarm)
            {
                ((HmiDiscreteAlarm)_hmiAlarm).Delete();
            }
            else
            {
                ((HmiAnalogAlarm)_hmiAlarm).Delete();
            }
            // Runs only if Delete returned without throwing.
            Dispose();
        }
    }
}
