/*
 * Adapts an engineering-API external source to the shared PlcDataBase form used for other PLC
 * objects, and adds BlockGen to turn the source text into program blocks. The constructor passes
 * the wrapped source and a logger to the base class, and the protected overrides supply the
 * per-type behaviour. SimaticML export only logs an error, while external-source generation and
 * document export throw NotSupportedException. Deletion removes the engineering object and then
 * disposes this wrapper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Represents a <see cref="ExternalSource"/>
    /// </summary>
    public sealed class ExternalSource : PlcDataBase, IExternalSource
    {
        /// <summary>
        /// The encapsulate plc external source.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly PlcExternalSource _externalSource;
        /// <summary>
        /// Logger for this class's own messages; the constructor hands a separate logger for the
        /// same type to the base class.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(ExternalSource));

        /// <summary>
        /// Creates a <see cref="ExternalSource"/> instance.
        /// </summary>
        /// <param name="externalSource">The plc external source instance.</param>
        /// <exception cref="ArgumentNullException"><paramref name="externalSource"></paramref> is null</exception>
        internal ExternalSource(PlcExternalSource externalSource)
            : base(externalSource,
            LogManager.GetLogger(typeof(ExternalSource)))
        {
            // Null is rejected here, but only after the base constructor has already been given
            // the same argument.
            _externalSource = externalSource ??
                              throw new ArgumentNullException(nameof(externalSource));
        }

        #region Base class implementations

        public override string _name => this._externalSource.Name;

        /// <inheritdoc />
        public override List<string> _supportedExportFormats
        {
            get
            {
                // A new empty list on every read, so no export format is advertised for external
                // sources and callers cannot change a shared list.
                return new List<string>();
            }
        }

        /// <summary>
        /// Unlike the other unsupported operations here, this writes no file and throws nothing; it
        /// only logs an error and returns.
        /// </summary>
        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            this._log.Error("Export of the External Source is not possible");
        }
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("External Source can not generate external source");
        }

        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            throw new NotSupportedException("External Source can not be exported as SimaticSD");
        }

        protected override List<string> GetParentGroupName()
        {
            return this.GetParentGroupName<PlcExternalSourceUserGroup>(this._externalSource);
        }

        public override string GetType()
        {
            this._log.Info("Retrieving type for external source '" + this._externalSource.Name + "'...");
            this._log.Debug("Type for external source '" + this._externalSource.Name + "': ExternalSource");
            return ("ExternalSource");
        }

        #endregion Base class implementations

        public void BlockGen()
        {
            this._log.Info("Generate blocks from source of the external source: " + this._externalSource.Name + " ");
            // Exceptions from block generation are not caught, so they reach the caller unwrapped
            // and the debug line below is skipped.
            this._externalSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnNameConflict);
            this._log.Debug("Block generation finished for external source: " + this._externalSource.Name);
        }

        protected override void InnerDelete()
        {
            // The engineering object is deleted first; Dispose on this wrapper runs only if Delete
            // returned without throwing.
            this._externalSource.Delete();
            Dispose();
        }
    }
}
