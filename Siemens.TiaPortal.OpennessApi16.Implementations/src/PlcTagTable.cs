/*
 * Wraps one engineering PLC tag table for the PlcDataBase export flow. It also gives access to the
 * table's tags and user constants, each wrapped in a new PlcTag or UserConstant object. SimaticML
 * is the only export format handled. ExternalSource, SimaticSD and cross-reference export throw
 * NotSupportedException, which escapes the base class's exception filter unwrapped.
 */
using Siemens.Engineering;
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Siemens.Engineering.SW.Tags;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public sealed class PlcTagTable : PlcDataBase, IPlcTagTable
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.SW.Tags.PlcTagTable _plcTagTable;

        private ILog _log = LogManager.GetLogger(typeof(PlcTagTable));

        internal PlcTagTable(Siemens.Engineering.SW.Tags.PlcTagTable plcTagTable) : base(
            plcTagTable, LogManager.GetLogger(typeof(PlcTagTable)))
        {
            _plcTagTable = plcTagTable ?? throw new ArgumentNullException(nameof(plcTagTable));
        }

        public override string _name => _plcTagTable.Name;
        public override List<string> _supportedExportFormats => new List<string>{"SimaticML"};

        protected override void InnerExport(string filePath, OpennessContracts.Enums.ExportOptions exportOptions)
        {
            _plcTagTable.Export(
                new FileInfo(filePath), 
                ParseOptions(exportOptions));

            _log.Info("PLC tag table: " + _plcTagTable.Name + " exported successfully SimaticML");
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("PLC Tag table can not generate external source");
        }

        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            throw new NotSupportedException("PLC Tag table can not be exported as SimaticSD");
        }

        protected override List<string> GetParentGroupName()
        {
            // The group names come from the base-class generic helper, typed here with
            // PlcTagTableUserGroup. The result feeds BuildPath when Export keeps the folder
            // structure.
            return GetParentGroupName<PlcTagTableUserGroup>(_plcTagTable);
        }

        public override string GetType()
        {
            throw new NotImplementedException();
        }

        protected override void InnerDelete()
        {
            // The engineering table is deleted first, and only then is this wrapper disposed.
            _plcTagTable.Delete();
            this.Dispose();
        }

        public IReadOnlyList<IPlcTag> GetPlcTags()
        {
            // Each call builds fresh wrappers, one per tag in enumeration order, and an empty
            // table gives an empty list. The List of PlcTag is returned through the covariant
            // IReadOnlyList of IPlcTag.
            var tagList = new List<PlcTag>();
            foreach (var tag in _plcTagTable.Tags)
            {
                tagList.Add(new PlcTag(tag));
            }

            return tagList;
        }

        public IReadOnlyList<IUserConstant> GetUserConstants()
        {
            // User constants follow the same pattern, with new UserConstant wrappers built on
            // every call.
            var userConstantList = new List<UserConstant>();
            foreach (var userConstant in _plcTagTable.UserConstants)
            {
                userConstantList.Add(new UserConstant(userConstant));
            }

            return userConstantList;
        }

        public void ExportCrossReferences(string targetDirectoryPath, OpennessContracts.Enums.CrossReferenceFilter filter)
        {
            throw new System.NotSupportedException("The method is not supported in this API version.");
        }

        public void ShowInEditor()
        {
            // Unlike the base-class methods, this catches any exception, not only engineering
            // ones, and rethrows it as OpennessAccessException after logging.
            try
            {
                _plcTagTable.ShowInEditor();
            }
            catch (Exception ex)
            {
                var e = new OpennessContracts.OpennessAccessException(ex.Message?.Trim());
                _log.Error("", e);
                throw e;
            }
        }
    }
}
