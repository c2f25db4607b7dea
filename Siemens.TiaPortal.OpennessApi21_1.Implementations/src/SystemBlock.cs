/*
 * Wraps one engine PLC system block behind the ISystemBlock contract. It offers XML and document
 * export, consistency checks, compilation, cross-reference export and opening in the editor. The
 * protected overrides supply the block-specific steps for the PlcDataBase base class, which
 * receives the same block at construction. External source generation is always refused with
 * NotSupportedException. Unlike ProgramBlock, there is no know-how protection handling or
 * library-type query, and the export formats are a fixed pair.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using log4net;

using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using ICompilable = Siemens.Engineering.Compiler.ICompilable;
using CrossReferenceFilter = Siemens.TiaPortal.OpennessContracts.Enums.CrossReferenceFilter;


using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// The system block class.
    /// </summary>
    public sealed class SystemBlock : PlcDataBase, ISystemBlock
    {
        /// <summary>
        /// The PLC system block.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly PlcBlock _plcSystemBlock;

        /// <summary>
        /// This logger is separate from the one passed to the base constructor, although both are
        /// created for the same type.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(SystemBlock));

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemBlock"/> class.
        /// </summary>
        /// <param name="systemBlock">The PLC system block.</param>
        /// <exception cref="ArgumentNullException">systemBlock</exception>
        internal SystemBlock(PlcBlock systemBlock) : base(systemBlock, LogManager.GetLogger(typeof(SystemBlock)))
        {
            // The wrapped block is guaranteed non-null from here on; every member dereferences it
            // without checking.
            _plcSystemBlock = systemBlock ?? throw new ArgumentNullException(nameof(systemBlock));
        }

        /// <inheritdoc />
        public override string _name => _plcSystemBlock.Name;

        /// <inheritdoc />
        public override List<string> _supportedExportFormats =>
            new List<string> { "SimaticML", "SimaticSD" };

        /// <summary>
        /// Exports as xml.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="exportOptions">The export options.</param>
        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // A protected system block is refused with an error log and a normal return, so no
            // file is written.
            if (_plcSystemBlock.IsKnowHowProtected)
            {
                _log.Error(
                    "PLC system block " + _plcSystemBlock.Name + " is know-how-protected and cannot be exported");
                return;
            }

            // System blocks in either ProDiag language are skipped the same way.
            if (_plcSystemBlock.ProgrammingLanguage == ProgrammingLanguage.ProDiagFbd
                || _plcSystemBlock.ProgrammingLanguage == ProgrammingLanguage.ProDiagLad)
            {
                _log.Error("PLC system block " + _plcSystemBlock.Name
                    + " has ProDiag ProgrammingLanguage and can not be exported");
                return;
            }
            // ParseOptions from the base class converts the contract options before the engine
            // writes the file. Engine exceptions here propagate unchanged.
            _plcSystemBlock.Export(new FileInfo(filePath), ParseOptions(exportOptions));
            _log.Info("PLC system block: " + _plcSystemBlock.Name + " exported successfully as SimaticML");
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            // Always throws, whatever the arguments, so callers must not request external sources
            // for system blocks.
            throw new NotSupportedException("PLC system block can not generate external source");
        }

        /// <summary>
        /// Exports as Simatic SD.
        /// </summary>
        /// <param name="dir">The directory.</param>
        /// <param name="fileNameWithoutExtension">The file name without extension.</param>
        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            // No protection or language check runs before document export. Engine exceptions from
            // this call reach the caller unwrapped.
            _plcSystemBlock.ExportAsDocuments(dir, fileNameWithoutExtension);
            _log.Info("PLC program block: " + _plcSystemBlock.Name + " exported successfully as SimaticSD");
        }

        protected override List<string> GetParentGroupName()
        {
            // Collects the enclosing PlcBlockUserGroup folder names, which ExportCrossReferences
            // uses to build the output path.
            return GetParentGroupName<PlcBlockUserGroup>(_plcSystemBlock);
        }

        public override string GetType()
        {
            // Returns a fixed tag; the two log calls are its only side effects.
            _log.Info($"Retrieving type for system block '{_plcSystemBlock.Name}'...");
            _log.Debug($"Type for system block '{_plcSystemBlock.Name}': SystemBlock");
            return "SystemBlock";
        }

        /// <summary>
        /// Deletes this instance.
        /// </summary>
        protected override void InnerDelete()
        {
            // The engine block is deleted before the wrapper is disposed, so the instance should
            // not be used afterwards.
            _plcSystemBlock.Delete();
            Dispose();
        }

        /// <summary>
        /// Determines whether this instance is consistent.
        /// </summary>
        /// <returns><c>true</c> if this instance is consistent; otherwise, <c>false</c>.</returns>
        /// <exception cref="OpennessAccessException"></exception>
        public bool IsConsistent()
        {
            _log.Info($"Checking consistency for PLC system block '{_plcSystemBlock.Name}'...");
            bool isConsistent = false;
            try
            {
                // Reading the property queries the engine. The two engine exception types are
                // rethrown as OpennessAccessException without an error log entry here, unlike the
                // other members.
                isConsistent = _plcSystemBlock.IsConsistent;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                throw new OpennessAccessException(e.Message?.Trim());
            }
            _log.Debug($"Consistency check for PLC system block '{_plcSystemBlock.Name}' returned: {isConsistent}");
            return isConsistent;
        }

        /// <summary>
        /// Compiles this instance.
        /// </summary>
        /// <returns>The execution result of the compilation.</returns>
        /// <exception cref="OpennessAccessException"></exception>
        public IExecutionResult Compile()
        {
            // No protection check precedes compilation, and the empty result is returned unchanged
            // when no compiler service exists.
            IExecutionResult executionResult = new ExecutionResult();
            _log.Info("Compile the PLC system block.");
            var compiler = _plcSystemBlock.GetService<ICompilable>();
            if (compiler != null)
            {
                // BasicHelper.Compile produces the result; exceptions from it are not caught in
                // this method.
                executionResult = BasicHelper.Compile(compiler, _log);
                _log.Info($"Compile finished for PLC system block '{_plcSystemBlock.Name}'");
            }
            else
            {
                _log.Warn("Warning: System block " + _plcSystemBlock.Name + " has no compiler service available");
            }
            return executionResult;
        }

        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            try
            {
                _log.Info($"Export cross references for PLC system block: {_plcSystemBlock.Name} with filter: {filter}");
                Siemens.Engineering.CrossReference.CrossReferenceFilter crFilter;
                // Without a cross-reference service, only a warning is logged and no file is
                // written.
                CrossReferenceService crossRefService =_plcSystemBlock.GetService<CrossReferenceService>();
                if (crossRefService != null)
                {
                    // Uses the same contract-to-engine filter mapping as ProgramBlock. An unknown
                    // value throws ArgumentOutOfRangeException, which the catch filter lets
                    // through unwrapped.
                    switch (filter)
                    {
                        case CrossReferenceFilter.None:
                            crFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.AllObjects;
                            break;
                        case CrossReferenceFilter.ExcludeTags:
                            crFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.ObjectsWithReferences;
                            break;
                        case CrossReferenceFilter.ExcludeSystemConstants:
                            crFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.ObjectsWithoutReferences;
                            break;
                        case CrossReferenceFilter.ForUiDisplayedText:
                            crFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.UnusedObjects;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(filter), filter, null);
                    }

                    // The path always includes the parent group names; the file name is the block
                    // name plus _XRef with the xml extension.
                    var path = BasicHelper.BuildPath(targetDirectoryPath, this.GetParentGroupName(), _plcSystemBlock.Name+"_XRef", "xml");
                    // The engine result is converted into the serializable CrossReferences model
                    // and then written as XML.
                    CrossReferences crossReferences =
                        BasicHelper.GetCrossReferences(crossRefService.GetCrossReferences(crFilter));
                    BasicHelper.WriteXml<CrossReferences>(path, crossReferences);
                    _log.Debug($"Cross references for plc system block '{_plcSystemBlock.Name}' exported successfully to '{path}'.");
                }
                else
                {
                    _log.Warn($"Cross reference service is not available for PLC system block: {_plcSystemBlock.Name}. Exporting cross reference is skipped.");
                }
                _log.Debug($"Cross reference export finished for PLC system block: {_plcSystemBlock.Name}");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException opennessAccessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", opennessAccessException);
                throw opennessAccessException;
            }
        }

        /// <summary>
        /// Display the selected entry in an editor
        /// </summary>
        public void ShowInEditor()
        {
            _log.Info($"Showing PLC system block '{_plcSystemBlock.Name}' in editor...");
            try
            {
                // Every exception type raised while opening the editor is wrapped in
                // OpennessAccessException, not just the engine exceptions.
                _plcSystemBlock.ShowInEditor();
                _log.Debug($"PLC system block '{_plcSystemBlock.Name}' shown in editor");
            }
            catch (Exception e)
            {
                OpennessAccessException opennessAccessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", opennessAccessException);
                throw opennessAccessException;
            }
        }

    }
}
