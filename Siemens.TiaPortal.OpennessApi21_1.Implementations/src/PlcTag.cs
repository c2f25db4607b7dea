/*
 * Wraps one PLC tag from the Engineering API so that the contract layer can name it, export it as
 * SimaticML, delete it and export its cross references. Operations it cannot do, external source
 * generation and document export, throw NotSupportedException. The folder path for output is
 * worked out by walking the tag's parents up to the PLC software. That path is used when writing
 * the cross-reference XML. Engineering and non-recoverable failures during that export are logged
 * and rethrown as OpennessAccessException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Tags;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using log4net;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public sealed class PlcTag : PlcDataBase, IPlcTag
    {
        /// <summary>
        /// Reference to the underlying PLC tag object from the Engineering API.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.SW.Tags.PlcTag _plcTag;

        /// <summary>
        /// Logger for this class.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(PlcTag));

        /// <summary>
        /// The base type receives the same engineering object and its own logger. A null argument
        /// throws ArgumentNullException, so every member below can dereference _plcTag without
        /// further checks.
        /// </summary>
        internal PlcTag(Siemens.Engineering.SW.Tags.PlcTag plcTag) : base(plcTag, LogManager.GetLogger(typeof(PlcTag)))
        {
            _plcTag = plcTag ?? throw new ArgumentNullException(nameof(plcTag));
        }

        public override string _name => _plcTag.Name;

        /// <summary>
        /// A new list is built on each access, so a caller that changes the returned list does not
        /// change what later callers see.
        /// </summary>
        public override List<string> _supportedExportFormats => new List<string>
        {
            "SimaticML"
        };

        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // The contract options are turned into engineering export options by ParseOptions, and
            // the file is written by the engineering object itself. The success message is logged
            // only if Export returned without throwing.
            _plcTag.Export(new FileInfo(filePath), ParseOptions(exportOptions));
            _log.Info($"Plc Tag: {_plcTag.Name} exported successfully as SimaticML");
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            // A tag has no external source, so this path always fails rather than doing nothing.
            throw new NotSupportedException($"PLC Tag can not generate external source");
        }

        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            throw new NotSupportedException("PLC Tag can not be exported as SimaticSD");
        }

        /// <summary>
        /// Returning null from this remoting override gives the object an unlimited lease. A remote
        /// proxy to it is therefore not dropped when a default lease times out.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Builds the folder chain from the outermost group down to the tag table, by walking
        /// Parent links upward and prepending each name found.
        /// </summary>
        protected override List<string> GetParentGroupName()
        {
            List<string> list = new List<string>();
            IEngineeringObject engineeringObject = _plcTag.Parent;
            while (engineeringObject != null)
            {
                switch (engineeringObject)
                {
                    case Siemens.Engineering.SW.Tags.PlcTagTable plcTagTable:
                        {
                            string str = plcTagTable.Name;
                            if (str != null)
                            {
                                // Inserting at index 0 keeps the order root-first. For example, a
                                // tag in table "Motors" inside group "Drives" first gives
                                // ["Motors"], then ["Drives", "Motors"].
                                list.Insert(0, str);
                            }

                            engineeringObject = plcTagTable.Parent;
                            break;
                        }
                    case PlcTagTableGroup plcTagTableGroup:
                        {
                            string str = plcTagTableGroup.Name;
                            if (str != null)
                            {
                                list.Insert(0, str);
                            }

                            engineeringObject = plcTagTableGroup.Parent;
                            break;
                        }
                    // Reaching the PLC software ends the walk, so names above the software level
                    // never enter the path.
                    case PlcSoftware _:
                        return list;
                    // Any other parent type also ends the walk and returns the names gathered so
                    // far; a tag whose parent is neither a table nor a group yields an empty list.
                    default:
                        return list;
                }
            }

            return list;
        }

        /// <summary>
        /// Always returns the fixed text "PlcTag" and never reads anything from the engineering
        /// object except its name for logging.
        /// </summary>
        public override string GetType()
        {
            _log.Info($"Retrieving type for PLC tag '{_plcTag.Name}'...");

            _log.Debug("Type for PLC tag '" + _plcTag.Name + "': PlcTag");
            return "PlcTag";
        }

        protected override void InnerDelete()
        {
            _plcTag.Delete();

            // Dispose runs only after the engineering delete returns; if Delete throws, the
            // wrapper is not disposed.
            Dispose();
        }

        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            try
            {
                _log.Info($"Export cross references for plc tag '{_plcTag.Name}' ...");

                // When the service is not available, no file is written and no exception is
                // raised; only a warning is logged.
                Siemens.Engineering.CrossReference.CrossReferenceService crossReferenceService = _plcTag.GetService<Siemens.Engineering.CrossReference.CrossReferenceService>();
                if (crossReferenceService != null)
                {
                    Siemens.Engineering.CrossReference.CrossReferenceFilter engineeringFilter;
                    // Maps each contract filter one to one onto the engineering filter. An unknown
                    // value throws ArgumentOutOfRangeException, which the catch filter below does
                    // not match, so it reaches the caller unwrapped.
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

                    // The tag's name plus "_XRef" is the file name, with extension "xml", placed
                    // under the group names from GetParentGroupName. For tag "Speed" that name
                    // part is "Speed_XRef".
                    string filePath = BasicHelper.BuildPath(targetDirectoryPath,
                                                            GetParentGroupName(),
                                                            $"{_plcTag.Name}_XRef",
                                                            "xml");

                    // The engineering result is converted into the serialization model before it
                    // is written as XML.
                    CrossReferences crossReferences = BasicHelper.GetCrossReferences(crossReferenceService.GetCrossReferences(engineeringFilter));

                    BasicHelper.WriteXml(filePath, crossReferences);
                    _log.Debug($"Cross references for plc tag '{_plcTag.Name}' exported successfully to '{filePath}'.");
                }
                else
                {
                    _log.Warn($"CrossReferenceService is not available for plc tag '{_plcTag.Name}'. Cross references export skipped.");
                }

                _log.Debug($"Cross reference export finished for plc tag '{_plcTag.Name}'");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // Only the trimmed message is carried into the new exception; a null message stays
                // null.
                OpennessAccessException exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error($" ", exception);
                throw exception;
            }
        }
    }
}
