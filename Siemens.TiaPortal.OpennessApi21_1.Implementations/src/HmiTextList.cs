/*
 * Wraps a classic TextList or a unified HmiTextList so it can be exported and deleted through the
 * HmiDataBase contract. Classic lists export on their own to SimaticML. Unified lists are exported
 * as SimaticSD through the text-list collection of their parent HmiSoftware. Neither model reports
 * a folder path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.TextGraphicList;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.TextGraphicList;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using UnifiedHmiTextList = Siemens.Engineering.HmiUnified.TextGraphicList.HmiTextList;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <inheritdoc />
    public sealed class HmiTextList : HmiDataBase, IHmiTextList
    {
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(HmiTextList));

        /// <summary>
        /// Opennes object that represents HMI TextList
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly IEngineeringObject _hmiTextList;
        
        /// <inheritdoc cref="HmiTextList" />
        /// <param name="hmiTextList">TextList object</param>
        /// <exception cref="ArgumentNullException">When hmiTextList is null</exception>
        internal HmiTextList(TextList hmiTextList) : base(hmiTextList, log4net.LogManager.GetLogger(typeof(HmiTextList)))
        {
            // Classic marker; every branch below checks it through GetHmiType().
            hmiType = HmiType.HmiClassic;
            
            this._hmiTextList = hmiTextList ?? throw new ArgumentNullException(nameof(hmiTextList));
        }
        
        /// <inheritdoc cref="HmiTextList" />
        /// <param name="hmiTextList">HmiTextList object</param>
        /// <exception cref="ArgumentNullException">When hmiTextList is null</exception>
        internal HmiTextList(UnifiedHmiTextList hmiTextList) : base(hmiTextList, log4net.LogManager.GetLogger(typeof(HmiTextList)))
        {
            hmiType = HmiType.HmiUnified;
            
            this._hmiTextList = hmiTextList ?? throw new ArgumentNullException(nameof(hmiTextList));
        }

        /// <inheritdoc />
        public override string _name => GetHmiType() switch
        {
            HmiType.HmiClassic => ((TextList)_hmiTextList).Name,
            _ => ((UnifiedHmiTextList)_hmiTextList).Name
        };

        /// <summary>
        /// SimaticML is honoured only for classic lists and SimaticSD only for unified ones. The
        /// other combination either throws or does nothing.
        /// </summary>
        public override List<string> _supportedExportFormats => new()
        {
            nameof(GeneralExportFormats.SimaticML),
            nameof(GeneralExportFormats.SimaticSD)
        };

        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // Classic lists export one file at filePath, using the options returned by
            // ParseOptions.
            if (GetHmiType() == HmiType.HmiClassic)
            {
                ((TextList)_hmiTextList).Export(new FileInfo(filePath),
                    ParseOptions(exportOptions));
                this._log.Info($"HMI Text list: {((TextList)_hmiTextList).Name} exported successfully");
            }
            else
            {
                throw new NotSupportedException("HmiUnified Text lists cannot be exported as SimaticML\");");
            }
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure) => 
            throw new NotSupportedException("Hmi Text list can not generate external source");

        protected override void InnerExportAsDocuments(DirectoryInfo dir,string fileNameWithoutExtension)
        {
            // The export call is made on the HmiTextLists collection of the parent HmiSoftware,
            // not on this list itself, and passes both dir and fileNameWithoutExtension. A classic
            // list returns without exporting.
            if (GetHmiType() == HmiType.HmiUnified)
            {
                (((IEngineeringInstance)_hmiTextList).Parent as HmiSoftware).HmiTextLists.Export(dir, fileNameWithoutExtension);
                this._log.Info($"HMI Text list: {((UnifiedHmiTextList)_hmiTextList).Name} exported successfully");
            }
        }

        /// <summary>
        /// Returns null for both models rather than an empty list, so callers must handle a null
        /// path.
        /// </summary>
        protected override List<string> GetParentGroupName() => null;

        public override string GetType()
        {
            // The constant result is the same for both models. _name is read first for the log
            // messages.
            _log.Info($"Retrieving type for HMI text list '{this._name}'...");
            _log.Debug($"Type for HMI text list '{this._name}': {nameof(HmiTextList)}");

            return nameof(HmiTextList);
        }

        protected override void InnerDelete()
        {
            // Each model deletes through its own Delete. Dispose runs only when that call did not
            // throw.
            if (GetHmiType() == HmiType.HmiClassic)
            {
                ((TextList)_hmiTextList).Delete();
            }
            else
            {
                ((UnifiedHmiTextList)_hmiTextList).Delete();
            }
            Dispose();
        }
    }
}
