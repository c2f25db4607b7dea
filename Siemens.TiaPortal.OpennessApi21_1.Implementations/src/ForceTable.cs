/*
 * Adapts an engineering-API PLC force table to the shared PlcDataBase form and supports SimaticML
 * export, a consistency check and opening the table in the editor. External-source generation,
 * document export and deletion all throw NotSupportedException, so a force table can be exported
 * but never removed through this wrapper. Failures in IsConsistent and ShowInEditor are logged and
 * rethrown as OpennessAccessException carrying the trimmed original message.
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
    /// Represents a PLC force table
    /// </summary>
    public sealed class ForceTable : PlcDataBase, IForceTable
    {
        /// <summary>
        /// The encapsulated PLC force table.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly PlcForceTable _plcForceTable;
        /// <summary>
        /// Logger for this class's own messages, separate from the logger the constructor gives to
        /// the base class.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(ForceTable));

        /// <summary>
        /// Creates a <see cref="ForceTable"/>
        /// </summary>
        internal ForceTable(PlcForceTable forceTable)
        : base(forceTable, LogManager.GetLogger(typeof(ForceTable)))
        {
            // Null is rejected only after the base constructor has already received the argument.
            this._plcForceTable = forceTable ?? throw new ArgumentNullException("forceTable");
        }


        #region Base class implementations

        public override string _name => this._plcForceTable.Name;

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
            this._plcForceTable.Export(new FileInfo(filePath), this.ParseOptions(exportOptions), DocumentInfoOptions.None);
            this._log.Info("PLC force table: " + this._plcForceTable.Name + " exported successfully as SimaticML");
        }
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("Force table can not generate external source");
        }

        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            throw new NotSupportedException("Force table can not be exported as SimaticSD");
        }

        protected override List<string> GetParentGroupName()
        {
            return this.GetParentGroupName<
            PlcWatchAndForceTableUserGroup
            >(this._plcForceTable);
        }

        public override string GetType()
        {
            this._log.Info("Retrieving type for force table '" + this._plcForceTable.Name + "'...");
            this._log.Debug("Type for force table '" + this._plcForceTable.Name + "': ForceTable");
            return ("ForceTable");
        }

        /// <summary>
        /// Deletion is refused for force tables, so a caller that deletes through the base class
        /// gets NotSupportedException and the table stays in the project.
        /// </summary>
        protected override void InnerDelete()
        {
            throw new NotSupportedException("Force table: " + this._plcForceTable.Name + " can not be deleted");
        }

        #endregion Base class implementations

        public bool IsConsistent()
        {
            this._log.Info("Checking consistency for force table '" + this._plcForceTable.Name + "'...");
            bool consistent = false;
            try
            {
                // Reading the property can raise an engineering exception, which is why it sits in
                // the try block; the local stays false only if that read throws.
                consistent = this._plcForceTable.IsConsistent;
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

            this._log.Debug(string.Format("Consistency check for force table '{0}' returned: {1}", this._plcForceTable.Name, consistent));
            return consistent;
        }

        /// <summary>
        /// Unlike IsConsistent, the handler below catches every exception type, so any failure from
        /// opening the editor comes back as OpennessAccessException.
        /// </summary>
        public void ShowInEditor()
        {
            this._log.Info("Showing force table '" + this._plcForceTable.Name + "' in editor...");
            try
            {
                this._plcForceTable.ShowInEditor();
                this._log.Debug("Force table '" + this._plcForceTable.Name + "' shown in editor");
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
