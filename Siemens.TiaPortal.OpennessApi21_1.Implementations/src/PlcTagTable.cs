/*
 * Wraps one PLC tag table from the Engineering API for the contract layer. It lists the table's
 * tags, user constants and system constants as new wrapper objects. It exports the table as
 * SimaticML, deletes it, opens it in the editor and writes its cross references as XML. External
 * source generation and document export throw NotSupportedException. Output paths use the table's
 * parent group names, which come from a generic helper on the base type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Tags;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using log4net;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public sealed class PlcTagTable : PlcDataBase, IPlcTagTable
    {
        /// <summary>
        /// Reference to the underlying PLC tag table object from the Engineering API.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.SW.Tags.PlcTagTable _plcTagTable;

        /// <summary>
        /// Logger for this class.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(PlcTagTable));

        /// <summary>
        /// A null table throws ArgumentNullException after the base constructor has been given the
        /// same object and a logger for this type.
        /// </summary>
        internal PlcTagTable(Siemens.Engineering.SW.Tags.PlcTagTable plcTagTable)
            : base(plcTagTable, LogManager.GetLogger(typeof(PlcTagTable)))
        {
            _plcTagTable = plcTagTable ?? throw new ArgumentNullException(nameof(plcTagTable));
        }

        public override string _name => _plcTagTable.Name;

        /// <summary>
        /// A fresh list is returned on every access, so changes made by one caller do not leak to
        /// another.
        /// </summary>
        public override List<string> _supportedExportFormats => new List<string>
        {
            "SimaticML"
        };

        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // Export options are converted by ParseOptions before the engineering object writes
            // the file. The info log is reached only on success.
            _plcTagTable.Export(new FileInfo(filePath), ParseOptions(exportOptions));
            _log.Info($"PLC tag table: {_plcTagTable.Name} exported successfully SimaticML");
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            // Tag tables have no external source form, so this call always throws.
            throw new NotSupportedException($"PLC Tag table can not generate external source");
        }

        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            throw new NotSupportedException("PLC Tag table can not be exported as SimaticSD");
        }

        protected override List<string> GetParentGroupName()
        {
            // The group chain is resolved by the base helper with PlcTagTableUserGroup as the
            // group type. This walk is separate from the one the tag and constant wrappers do
            // themselves.
            return GetParentGroupName<PlcTagTableUserGroup>(_plcTagTable);
        }

        public override string GetType()
        {
            _log.Info($"Retrieving type for PLC tag table '{_plcTagTable.Name}'...");

            _log.Debug("Type for PLC tag table '" + _plcTagTable.Name + "': PlcTagTable");
            // Returns the fixed text "PlcTagTable"; the table name is read only for the log lines.
            return "PlcTagTable";
        }

        protected override void InnerDelete()
        {
            _plcTagTable.Delete();

            // The wrapper is disposed only after Delete returns; an exception from Delete skips
            // Dispose.
            Dispose();
        }

        /// <summary>
        /// Gets the PLC tags contained in this tag table.
        /// </summary>
        /// <returns>A read-only list of <see cref="IPlcTag"/> in this tag table.</returns>
        public IReadOnlyList<IPlcTag> GetPlcTags()
        {
            _log.Info($"Retrieving PLC tags from table '{_plcTagTable.Name}'...");

            // A concrete List<PlcTag> is filled and returned as IReadOnlyList<IPlcTag>. The
            // interface's covariance allows this without copying.
            var result = new List<PlcTag>();

            foreach (var tag in _plcTagTable.Tags)
            {
                // Each call creates new wrappers, so two calls give distinct objects for the same
                // tag. An empty table gives an empty list.
                result.Add(new PlcTag(tag));
            }

            _log.Debug($"Retrieved {result.Count} PLC tag(s) from table '{_plcTagTable.Name}'");
            return result;
        }

        /// <summary>
        /// Gets the user constants contained in this tag table.
        /// </summary>
        /// <returns>A read-only list of <see cref="IUserConstant"/> in this tag table.</returns>
        public IReadOnlyList<IUserConstant> GetUserConstants()
        {
            _log.Info($"Retrieving user constants from table '{_plcTagTable.Name}'...");

            // Same pattern as GetPlcTags, one new UserConstant wrapper per engineering user
            // constant, created anew on each call.
            var result = new List<UserConstant>();

            foreach (var constant in _plcTagTable.UserConstants)
            {
                result.Add(new UserConstant(constant));
            }

            _log.Debug($"Retrieved {result.Count} user constant(s) from table '{_plcTagTable.Name}'");
            return result;
        }

        /// <summary>
        /// Gets the system constants contained in this tag table.
        /// </summary>
        /// <returns>A read-only list of <see cref="ISystemConstant"/> in this tag table.</returns>
        public IReadOnlyList<ISystemConstant> GetSystemConstants()
        {
            _log.Info($"Retrieving system constants from table '{_plcTagTable.Name}'...");

            // Same pattern again for system constants. The count in the debug line below equals
            // the number of wrappers created.
            var result = new List<SystemConstant>();

            foreach (var constant in _plcTagTable.SystemConstants)
            {
                result.Add(new SystemConstant(constant));
            }

            _log.Debug($"Retrieved {result.Count} system constant(s) from table '{_plcTagTable.Name}'");
            return result;
        }

        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            try
            {
                _log.Info($"Export cross references for plc tag table '{_plcTagTable.Name}' ...");

                // Same pattern as PlcTag: without the service no file is written and only a
                // warning is logged.
                Siemens.Engineering.CrossReference.CrossReferenceService crossReferenceService = _plcTagTable.GetService<Siemens.Engineering.CrossReference.CrossReferenceService>();
                if (crossReferenceService != null)
                {
                    Siemens.Engineering.CrossReference.CrossReferenceFilter engineeringFilter;
                    // One-to-one mapping from the contract filter to the engineering filter. An
                    // undefined value throws ArgumentOutOfRangeException, which the catch filter
                    // below does not wrap.
                    switch (filter)
                    {
                        case CrossReferenceFilter.AllObjects:
                            engineeringFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.AllObjects;
                            break;
                        case CrossReferenceFilter.ObjectsWithReferences:
                            engineeringFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.ObjectsWithReferences;
                            break;
                        case CrossReferenceFilter.ObjectsWithoutReferences:
                            engineeringFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.ObjectsWithoutReferences;
                            break;
                        case CrossReferenceFilter.UnusedObjects:
                            engineeringFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.UnusedObjects;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(filter), filter, null);
                    }

                    // "<table>_XRef.xml" under the same group folders as the table.
                    string filePath = BasicHelper.BuildPath(targetDirectoryPath,
                                                            GetParentGroupName(),
                                                            $"{_plcTagTable.Name}_XRef",
                                                            "xml");

                    // The engineering cross-reference result is converted into the serialization
                    // model, and that model is what WriteXml stores.
                    Siemens.TiaPortal.OpennessContracts.Models.Serialization.CrossReferences crossReferences = BasicHelper.GetCrossReferences(crossReferenceService.GetCrossReferences(engineeringFilter));

                    BasicHelper.WriteXml(filePath, crossReferences);
                    _log.Debug($"Cross references for plc tag table '{_plcTagTable.Name}' exported successfully to '{filePath}'.");
                }
                else
                {
                    _log.Warn($"CrossReferenceService is not available for plc tag table '{_plcTagTable.Name}'. Cross references export skipped.");
                }
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // Only EngineeringException and NonRecoverableException reach here. They are
                // rethrown as OpennessAccessException carrying just the trimmed message.
                OpennessAccessException exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error($" ", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Opens the table in the editor. Unlike the export, every exception type is caught here
        /// and converted.
        /// </summary>
        public void ShowInEditor()
        {
            _log.Info($"Showing PLC tag table '{_plcTagTable.Name}' in editor...");

            try
            {
                _plcTagTable.ShowInEditor();
                _log.Debug($"PLC tag table '{_plcTagTable.Name}' shown in editor");
            }
            catch (Exception e)
            {
                // Any failure, including argument or state errors, leaves as
                // OpennessAccessException with only the trimmed message kept; a null message stays
                // null.
                OpennessAccessException exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }
    }
}
