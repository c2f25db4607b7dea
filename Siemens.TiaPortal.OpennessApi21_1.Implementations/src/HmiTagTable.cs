/*
 * Wraps a classic TagTable or a unified HmiTagTable and exposes its tags as HmiTag wrappers.
 * Classic tables export to a SimaticML file, while unified tables export their tag collection as
 * SimaticSD documents into a directory. Folder paths, deletion and the tag listing each branch on
 * GetHmiType(). They cast the stored IEngineeringObject back to the classic or unified table type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.Tag;
using Siemens.Engineering.Hmi.TextGraphicList;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.HmiTags;
using Siemens.Engineering.HmiUnified.TextGraphicList;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using UnifiedHmiTagTable = Siemens.Engineering.HmiUnified.HmiTags.HmiTagTable;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <inheritdoc cref="IHmiTagTable" />
    public sealed class HmiTagTable : HmiDataBase, IHmiTagTable
    {
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(HmiTagTable));

        /// <summary>
        /// Opennes object that represents hmi tag table
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly IEngineeringObject _hmiTagTable;

        /// <inheritdoc cref="HmiTagTable" />
        /// <param name="hmiTagTable">TagTable object</param>
        /// <exception cref="ArgumentNullException">When hmiTagTable is null</exception>
        internal HmiTagTable(TagTable hmiTagTable) : base(hmiTagTable, log4net.LogManager.GetLogger(typeof(HmiTagTable)))
        {
            // Classic marker; every branch below uses it, through GetHmiType(), to pick the
            // TagTable cast.
            hmiType = HmiType.HmiClassic;
            
            
            _hmiTagTable = hmiTagTable ?? throw new ArgumentNullException(nameof(hmiTagTable));
        }
        
        /// <inheritdoc cref="HmiTagTable" />
        /// <param name="hmiTagTable">HmiTagTable object</param>
        /// <exception cref="ArgumentNullException">When hmiTagTable is null</exception>
        internal HmiTagTable(UnifiedHmiTagTable hmiTagTable) : base(hmiTagTable, log4net.LogManager.GetLogger(typeof(HmiTagTable)))
        {
            hmiType = HmiType.HmiUnified;
            
            _hmiTagTable = hmiTagTable ?? throw new ArgumentNullException(nameof(hmiTagTable));
        }

        /// <inheritdoc />
        public override string _name => GetHmiType() switch
        {
            HmiType.HmiClassic => ((TagTable)_hmiTagTable).Name,
            _ => ((UnifiedHmiTagTable)_hmiTagTable).Name
        };

        /// <summary>
        /// Both formats appear, but SimaticML works only for classic tables and SimaticSD only for
        /// unified ones.
        /// </summary>
        public override List<string> _supportedExportFormats => new()
        {
            nameof(GeneralExportFormats.SimaticML),
            nameof(GeneralExportFormats.SimaticSD)
        };

        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // Only the classic branch exports. The return keeps it from reaching the unified
            // NotSupportedException below.
            if (GetHmiType() == HmiType.HmiClassic)
            {
                ((TagTable)_hmiTagTable).Export(new FileInfo(filePath),
                    ParseOptions(exportOptions));
                this._log.Info($"HMI tag table: {((TagTable)_hmiTagTable).Name} exported successfully");
                return;   
            }
            throw new NotSupportedException("HmiUnified Tag table cannot be exported as SimaticML");
            
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure) => 
            throw new NotSupportedException("Hmi Tag table can not generate external source");
        

        protected override void InnerExportAsDocuments(DirectoryInfo dir,string fileNameWithoutExtension)
        {
            // Unified tables export their Tags composition into dir, and fileNameWithoutExtension
            // is not passed on. For classic tables the method returns without exporting or logging
            // anything.
            if (GetHmiType() == HmiType.HmiUnified)
            {
                ((UnifiedHmiTagTable)_hmiTagTable).Tags.Export(dir);
                this._log.Info($"HMI tag table: {((UnifiedHmiTagTable)_hmiTagTable).Name} exported successfully");
            }
        }

        protected override List<string> GetParentGroupName()
        {
            // Both models use the same generic helper. Classic tables pass TagUserFolder with
            // HmiTarget, and unified ones pass HmiTagTableGroup with HmiSoftware.
            var groupList = GetHmiType() == HmiType.HmiClassic
                ? this.GetParentGroupName<TagUserFolder, HmiTarget>(_hmiTagTable)
                : this.GetParentGroupName<HmiTagTableGroup,HmiSoftware>(_hmiTagTable);
            
            return groupList;
        }

        public override string GetType()
        {
            _log.Info($"Retrieving type for HMI tag table '{this._name}'...");
            _log.Debug($"Type for HMI tag table '{this._name}': {nameof(HmiTagTable)}");

            return nameof(HmiTagTable);
        }

        protected override void InnerDelete()
        {
            // Both models support deletion. Dispose runs only if the Delete call returned.
            if (GetHmiType() == HmiType.HmiClassic)
            {
                ((TagTable)_hmiTagTable).Delete();
            }
            else
            {
                ((UnifiedHmiTagTable)_hmiTagTable).Delete();
            }
            Dispose();
        }
        
        /// <inheritdoc />
        public IReadOnlyList<IHmiTag> GetHmiTags()
        {
            _log.Info($"Retrieving HMI tags from table '{_name}'...");

            // A new list and new HmiTag wrappers are created on every call, so wrappers are never
            // shared between calls. Tags added to the table later do not appear in a list already
            // returned.
            var hmiTags = new List<IHmiTag>();

            if (GetHmiType() == HmiType.HmiClassic)
            {
                // Overload resolution sends each classic Tag to the HmiTag constructor that marks
                // it classic, and each tag in the unified loop below to the unified constructor.
                // Each wrapper therefore carries the model of its table.
                foreach (var hmiTag in ((TagTable)_hmiTagTable).Tags)
                {
                    hmiTags.Add(new HmiTag(hmiTag));
                }
            }
            else
            {
                foreach (var hmiTag in ((UnifiedHmiTagTable)_hmiTagTable).Tags)
                {
                    hmiTags.Add(new HmiTag(hmiTag));
                }
            }
            
            // An empty table logs a count of zero and returns an empty list, not null.
            _log.Debug($"Retrieved {hmiTags.Count} HMI tag(s) from table '{_name}'");
            return hmiTags;
        }
    }
}
