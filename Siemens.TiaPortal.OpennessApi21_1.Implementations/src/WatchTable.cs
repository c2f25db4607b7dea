/*
 * Adapts an engineering-API PLC watch table to the shared PlcDataBase form and supports SimaticML
 * export, deletion, a consistency check and opening the table in the editor. External-source
 * generation and document export throw NotSupportedException. Unlike a force table, a watch table
 * can be deleted, after which this wrapper is disposed. Failures in IsConsistent and ShowInEditor
 * are logged and rethrown as OpennessAccessException carrying the trimmed original message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.SW.WatchAndForceTables;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Represents a PLC watch table
    /// </summary>
    public sealed class WatchTable : PlcDataBase, IWatchTable
    {
        /// <summary>
        /// The encapsulated PLC watch table.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly PlcWatchTable _plcWatchTable;
        /// <summary>
        /// Logger for this class's own messages, separate from the logger the constructor gives to
        /// the base class.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(WatchTable));

        /// <summary>
        /// Creates a <see cref="WatchTable"/>
        /// </summary>
        internal WatchTable(PlcWatchTable watchTable)
        : base(watchTable, LogManager.GetLogger(typeof(WatchTable)))
        {
            // Null is rejected only after the base constructor has already received the argument.
            this._plcWatchTable = watchTable ?? throw new ArgumentNullException("watchTable");
        }


        #region Base class implementations

        public override string _name => this._plcWatchTable.Name;

        public override List<string> _supportedExportFormats
        {
            get
            {
                // A fresh list on each read, so callers that change it do not affect later reads;
                // SimaticML is the only format listed.
                return new List<string>()
                {
                    "SimaticML",
                };
            }
        }

        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // The caller's general options are turned into engineering export options by the base
            // class's ParseOptions, and document info is always left out.
            this._plcWatchTable.Export(new FileInfo(filePath), this.ParseOptions(exportOptions), DocumentInfoOptions.None);
            this._log.Info("PLC watch table: " + this._plcWatchTable.Name + " exported successfully as SimaticML");
        }
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("Watch table can not generate external source");
        }

        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            throw new NotSupportedException("Watch table can not be exported as SimaticSD");
        }

        protected override List<string> GetParentGroupName()
        {
            return this.GetParentGroupName<
            PlcWatchAndForceTableUserGroup
            >(this._plcWatchTable);
        }

        public override string GetType()
        {
            this._log.Info("Retrieving type for watch table '" + this._plcWatchTable.Name + "'...");
            this._log.Debug("Type for watch table '" + this._plcWatchTable.Name + "': WatchTable");
            return ("WatchTable");
        }

        protected override void InnerDelete()
        {
            // The engineering object is deleted first; Dispose on this wrapper runs only if Delete
            // returned without throwing.
            this._plcWatchTable.Delete();
            Dispose();
        }

        #endregion Base class implementations

        public bool IsConsistent()
        {
            this._log.Info("Checking consistency for watch table '" + this._plcWatchTable.Name + "'...");
            bool consistent = false;
            try
            {
                // Reading the property can raise an engineering exception, which is why it sits in
                // the try block; the local stays false only if that read throws.
                consistent = this._plcWatchTable.IsConsistent;
            }
            catch (Exception exception) when (exception is EngineeringException || exception is NonRecoverableException)
            {
                // Only EngineeringException and NonRecoverableException reach here; other
                // exception types pass up unchanged. A null message stays null through the ?.
                // operator.
                OpennessAccessException exception2 = new OpennessAccessException(exception.Message?.Trim());
                this._log.Error("", exception2);
                throw exception2;
            }

            this._log.Debug(string.Format("Consistency check for watch table '{0}' returned: {1}", this._plcWatchTable.Name, consistent));
            return consistent;
        }

        /// <summary>
        /// Unlike IsConsistent, the handler below catches every exception type, so any failure from
        /// opening the editor comes back as OpennessAccessException.
        /// </summary>
        public void ShowInEditor()
        {
            this._log.Info("Showing watch table '" + this._plcWatchTable.Name + "' in editor...");
            try
            {
                this._plcWatchTable.ShowInEditor();
                this._log.Debug("Watch table '" + this._plcWatchTable.Name + "' shown in editor");
            }
            catch (Exception exception)
            {
                OpennessAccessException exception2 = new OpennessAccessException(exception.Message?.Trim());
                this._log.Error("", exception2);
                throw exception2;
            }
        }
    }
}
