/*
 * Wraps a PLC system constant for the PlcDataBase layer. It supplies the constant's name, an empty
 * list of export formats, the tag table and group names above it, and an XML dump of its cross
 * references. Export, external-source generation, document export and deletion all throw
 * NotSupportedException. Cross-reference export asks the constant for its CrossReferenceService
 * and maps the contract filter onto the engineering filter. It uses the same group path as the
 * folder part of the output file, then converts the results into the serializable CrossReferences
 * model and writes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Siemens.Engineering;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Tags;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using log4net;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public sealed class SystemConstant : PlcDataBase, ISystemConstant
    {

        #region fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Engineering.SW.Tags.PlcSystemConstant _systemConstant;
        private ILog _log = LogManager.GetLogger(typeof(SystemConstant));

        #endregion

        internal SystemConstant(Engineering.SW.Tags.PlcSystemConstant systemConstant) : base(systemConstant, LogManager.GetLogger(typeof(SystemConstant)))
        {
            _systemConstant = systemConstant ?? throw new ArgumentNullException(nameof(systemConstant));
        }

        /// <summary>
        /// The null lease only matters when this object is reached through .NET remoting across an
        /// AppDomain boundary.
        /// </summary>
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            //There is no end - an infinity lifetime
            return null;
        }
        /// <summary>
        /// Read from the wrapped constant on every access rather than cached.
        /// </summary>
        public override string _name => _systemConstant.Name;

        /// <summary>
        /// A new empty list is built on each access, so callers see no supported formats and cannot
        /// change shared state through it.
        /// </summary>
        public override List<string> _supportedExportFormats => new List<string>();

        #region IEngineeringBase implementation

        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            throw new NotSupportedException("System constant can not generate external source");
        }
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("System constant can not generate external source");
        }
        protected override void InnerExportAsDocuments(System.IO.DirectoryInfo dir, string fileNameWithoutExtension)
        {
            throw new NotSupportedException("System constant can not be exported as SimaticSD");
        }

        /// <summary>
        /// Walks up the parent chain and inserts each tag table or table group name at the front,
        /// so the list runs from the outermost group down to the table. For a constant in table T
        /// inside group G, the walk adds T, then G, giving [G, T]. Null names are skipped. The walk
        /// stops at PlcSoftware or at any other parent type, so a parent of neither kind gives an
        /// empty list.
        /// </summary>
        protected override List<string> GetParentGroupName()
        {
            List<string> path = new List<string>();
            IEngineeringObject item = _systemConstant.Parent;
            while (item != null)
            {
                if (item is Siemens.Engineering.SW.Tags.PlcTagTable sysTagTable)
                {

                    string tableName = sysTagTable.Name;
                    if (tableName != null)
                    {
                        path.Insert(0, tableName);
                    }
                    item = sysTagTable.Parent;
                    continue;
                }
                if (item is PlcTagTableGroup sysTagGroup)
                {
                    string groupName = sysTagGroup.Name;
                    if (groupName != null)
                    {
                        path.Insert(0, groupName);
                    }
                    item = sysTagGroup.Parent;
                    continue;
                }
                if (item is PlcSoftware)
                {
                    break; // reach bottom , will never be SystemConstant directly under PlcSoftware
                }
                break;
            }
            return path;
        }


        /// <summary>
        /// Always returns the fixed label SystemConstant, whatever the constant's data type.
        /// </summary>
        public override string GetType()
        {
            _log.Info($"Retrieving type for system constant '{_systemConstant.Name}'...");
            _log.Debug($"Type for system constant '{_systemConstant.Name}': SystemConstant");
            return "SystemConstant";
        }
        protected override void InnerDelete()
        {
            throw new NotSupportedException($"System constant: {_systemConstant.Name} can not be deleted");
        }

        #endregion

        /// <summary>
        /// If the constant offers no CrossReferenceService, only a warning is logged and no file is
        /// written. Engineering errors are logged with the wrapping exception attached, and that
        /// same instance is thrown. An unknown filter value throws ArgumentOutOfRangeException,
        /// which escapes unwrapped.
        /// </summary>
        public void ExportCrossReferences(string targetDirectoryPath, OpennessContracts.Enums.CrossReferenceFilter filter)
        {
            try
            {
                _log.Info($"Export cross references for system constant '{_systemConstant.Name}' ...");

                var crossReferenceService = _systemConstant.GetService<CrossReferenceService>();

                if (crossReferenceService != null)
                {
                    Engineering.CrossReference.CrossReferenceFilter filterValue;

                    switch (filter)
                    {
                        case OpennessContracts.Enums.CrossReferenceFilter.All:
                            filterValue = Engineering.CrossReference.CrossReferenceFilter.AllObjects;
                            break;
                        case OpennessContracts.Enums.CrossReferenceFilter.IncomingOnly:
                            filterValue = Engineering.CrossReference.CrossReferenceFilter.ObjectsWithReferences;
                            break;
                        case OpennessContracts.Enums.CrossReferenceFilter.OutgoingOnly:
                            filterValue = Engineering.CrossReference.CrossReferenceFilter.ObjectsWithoutReferences;
                            break;
                        case OpennessContracts.Enums.CrossReferenceFilter.None:
                            filterValue = Engineering.CrossReference.CrossReferenceFilter.UnusedObjects;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(filter), filter, null);
                    }
                    // The group names from GetParentGroupName become the folder part, and the file
                    // is named after the constant with an _XRef suffix and the xml extension.
                    var filePath = BasicHelper.BuildPath(targetDirectoryPath, GetParentGroupName(), $"{_systemConstant.Name}_XRef", "xml");

                    var crossReferences = crossReferenceService.GetCrossReferences(filterValue);
                    // Converts the service result into the serializable CrossReferences model
                    // before it is written as XML.
                    CrossReferences result = BasicHelper.GetCrossReferences(crossReferences);
                    BasicHelper.WriteXml(filePath, result);

                    _log.Debug($"Cross references for system constant '{_systemConstant.Name}' exported successfully to '{filePath}'.");
                }
                else
                {
                    _log.Warn($"CrossReferenceService is not available for system constant '{_systemConstant.Name}'. Cross references export skipped.");
                }

                _log.Debug($"Cross reference export finished for system constant '{_systemConstant.Name}'");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var openEx = new OpennessAccessException(ex.Message?.Trim());
                _log.Error(" ", openEx);
                throw openEx;
            }
        }
    }


}
