/*
 * Wraps one engine PLC program block behind the IProgramBlock contract. It covers XML and document
 * export, external source generation, compilation, consistency checks, cross-reference export,
 * know-how protection, opening in the editor and library-type queries. The protected overrides
 * supply the block-specific steps for the PlcDataBase base class, which receives the same block at
 * construction. Before touching the engine, they check the block's protection state and
 * programming language. Most public operations log through log4net and turn EngineeringException
 * or NonRecoverableException into OpennessAccessException. ShowInEditor and the library-type
 * queries convert every exception type, while Compile converts none itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;

using log4net;

using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;

using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;

using ICompilable = Siemens.Engineering.Compiler.ICompilable;
using CrossReferenceFilter = Siemens.TiaPortal.OpennessContracts.Enums.CrossReferenceFilter;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// The Program Block class.
    /// </summary>
    /// <seealso cref="PlcDataBase" />
    public sealed class ProgramBlock : PlcDataBase, IProgramBlock
    {
        /// <summary>
        /// The PLC program block.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly PlcBlock _plcProgramBlock;

        /// <summary>
        /// The log.
        /// </summary>
        private  ILog _log = LogManager.GetLogger(typeof(ProgramBlock));
        /// <summary>
        /// Initializes a new instance of the <see cref="ProgramBlock"/> class.
        /// </summary>
        /// <param name="programBlock">The PlcBlock program block.</param>
        /// <exception cref="System.ArgumentNullException">programBlock</exception>
        internal ProgramBlock(PlcBlock programBlock) : base(programBlock, LogManager.GetLogger(typeof(ProgramBlock)))
        {
            // The base constructor has already been given the same block. This check keeps the
            // wrapped block non-null for the object's lifetime, which every member relies on when
            // it dereferences it without further checks.
            _plcProgramBlock = programBlock ?? throw new ArgumentNullException(nameof(programBlock));
        }

        /// <inheritdoc />
        public override string _name => _plcProgramBlock.Name;

        /// <inheritdoc />
        public override List<string> _supportedExportFormats
        {
            get
            {
                // SimaticML and ExternalSource are always offered. SimaticSD is added only when
                // the block is written in neither AWL nor SCL, so a LAD block yields three formats
                // and an SCL block yields two. A new list is built on every read, so callers can
                // change the returned list without affecting later reads.
                var simaticml = "SimaticML";
                var externalsource = "ExternalSource";
                var simaticsd = "SimaticSD";
                var list = new List<string> { simaticml, externalsource };
                if (_plcProgramBlock.ProgrammingLanguage != ProgrammingLanguage.AWL
                    && _plcProgramBlock.ProgrammingLanguage != ProgrammingLanguage.SCL)
                {
                    list.Add(simaticsd);
                }
                return list;
            }
        }

        /// <summary>
        /// Exports as xml.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="exportOptions">The export options.</param>
        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // A know-how-protected block is refused with an error log only. The method returns
            // normally and no file is written, so callers cannot tell from the return that nothing
            // was exported.
            if (_plcProgramBlock.IsKnowHowProtected)
            {
                _log.Error(
                    "PLC program block " + _plcProgramBlock.Name + " is know-how-protected and cannot be exported");
                return;
            }

            // Blocks in either ProDiag language are skipped the same way, with an error log and a
            // normal return.
            if (_plcProgramBlock.ProgrammingLanguage == ProgrammingLanguage.ProDiagFbd
                || _plcProgramBlock.ProgrammingLanguage == ProgrammingLanguage.ProDiagLad)
            {
                _log.Error("PLC program block " + _plcProgramBlock.Name
                    + " has ProDiag ProgrammingLanguage and can not be exported");
                return;
            }

            // The contract export options are converted by the base class's ParseOptions before
            // the engine writes the block to filePath. Engine exceptions here are not caught and
            // reach the caller unchanged.
            _plcProgramBlock.Export(new FileInfo(filePath), ParseOptions(exportOptions));
            _log.Info("PLC program block: " + _plcProgramBlock.Name + " exported successfully as SimaticML");
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            // The keepFolderStructure flag is passed through; GenerateSource decides the extension
            // and the target path.
            GenerateSource(targetDirectoryPath, keepFolderStructure);
        }

        /// <summary>
        /// Exports as Simatic SD.
        /// </summary>
        /// <param name="dir">The directory.</param>
        /// <param name="fileNameWithoutExtension">The file name without extension.</param>
        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            // Only the protection state is checked here. Unlike InnerExport, blocks in ProDiag
            // languages are not filtered out before document export.
            if (_plcProgramBlock.IsKnowHowProtected)
            {
                _log.Error(
                    "PLC program block " + _plcProgramBlock.Name + " is know-how-protected and cannot be exported");
                return;
            }
            _plcProgramBlock.ExportAsDocuments(dir, fileNameWithoutExtension);
            _log.Info("PLC program block: " + _plcProgramBlock.Name + " exported successfully as SimaticSD");
        }

        protected override List<string> GetParentGroupName()
        {
            // The names of the enclosing PlcBlockUserGroup folders are collected by the base
            // helper. GenerateSource uses them when keeping the folder structure, and
            // ExportCrossReferences always uses them.
            return GetParentGroupName<PlcBlockUserGroup>(_plcProgramBlock);
        }

        public override string GetType()
        {
            // Returns a fixed tag that does not depend on the block's programming language.
            return "ProgramBlock";
        }

        /// <summary>
        /// Deletes this instance.
        /// </summary>
        protected override void InnerDelete()
        {
            // The engine block is deleted first and the wrapper is disposed afterwards, so this
            // instance should not be used after a delete.
            _plcProgramBlock.Delete();
            Dispose();
        }

        /// <summary>
        /// Determines whether this instance is consistent.
        /// </summary>
        /// <returns><c>true</c> if this instance is consistent; otherwise, <c>false</c>.</returns>
        /// <exception cref="OpennessAccessException"></exception>
        public bool IsConsistent()
        {
            _log.Info($"Checking consistency for PLC program block {_plcProgramBlock.Name}...");
            bool isConsistent = false;
            try
            {
                // Reading IsConsistent queries the engine and can throw. The two engine exception
                // types are rewrapped, and any other exception propagates unchanged.
                isConsistent = _plcProgramBlock.IsConsistent;
                _log.Debug(
                    $"Consistency check for PLC program block {_plcProgramBlock.Name} returned: {isConsistent}");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // The engine message is trimmed before wrapping; a null message stays null because
                // of the null-conditional call.
                var opennessAccessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", opennessAccessException);
                throw opennessAccessException;
            }
            _log.Debug($"Consistency check completed for PLC program block {_plcProgramBlock.Name} with result: {isConsistent}");
            return isConsistent;
        }

        private bool CanGenerateSource()
        {
             // Uses the same language rule as the switch in GenerateSource: true for AWL, DB and
             // SCL, and false for every other language.
             bool isGenerateSourceAvailable = false;
            try
            {
                if (_plcProgramBlock!=null)
                {
                    var language = this._plcProgramBlock.ProgrammingLanguage;
                    if ( language == ProgrammingLanguage.AWL || language == ProgrammingLanguage.DB ||
                         language== ProgrammingLanguage.SCL )
                    {
                        isGenerateSourceAvailable = true;
                    }
                }
                
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var opennessAccessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", opennessAccessException);
                throw opennessAccessException;
            }
            return isGenerateSourceAvailable;
        }

        /// <summary>
        /// Compiles this instance.
        /// </summary>
        /// <returns>The execution result of the compilation.</returns>
        /// <exception cref="OpennessAccessException"></exception>
        public IExecutionResult Compile()
        {
            IExecutionResult executionResult = new ExecutionResult();
            // A protected block is not compiled. The caller receives an empty ExecutionResult and
            // only a warning is logged.
            if (_plcProgramBlock.IsKnowHowProtected) // Program block is know how protected
            {
                _log.Warn("PLC program block " + _plcProgramBlock.Name + " is know how protected, so ignore this");
                return executionResult;
            }

            _log.Info("Compile the PLC program block " + _plcProgramBlock.Name + ".");
            // The compiler service may be absent. In that case the empty result created above is
            // returned with a warning instead of an exception.
            var compiler = _plcProgramBlock.GetService<ICompilable>();
            if (compiler != null)
            {
                // BasicHelper.Compile runs the compilation and builds the result that is returned.
                // This method catches no exceptions itself.
                executionResult = BasicHelper.Compile(compiler, _log);
                _log.Info("Compile finished for PLC program block " + _plcProgramBlock.Name);
            }
            else
            {
                _log.Warn("Warning: Program block " + _plcProgramBlock.Name + " has no compiler service available");
            }

            return executionResult;
        }

        private void GenerateSource(string targetDirectoryPath, bool keepFolderStructure=false)
        {
            // A protected block produces no source file; this is logged at Info level and the
            // method returns normally.
            if (_plcProgramBlock.IsKnowHowProtected) // Program block is know how protected
            {
                _log.Info("PLC program block " + _plcProgramBlock.Name
                                               + " is know how protected, so ignore this");
                return;
            }

            // This lookup sits outside the try block, so engine exceptions raised while finding
            // the external-source group are not converted to OpennessAccessException.
            PlcExternalSourceSystemGroup externalSourceSystemGroup = GetExternalSourceSystemGroupOverParent(_plcProgramBlock);
            // The group's GenerateSource takes a collection, so the single block is wrapped in a
            // one-element list.
            List<IGenerateSource> externalSourceSyncs = new List<IGenerateSource> { _plcProgramBlock};
            string fileExtension = "";
            try
            {
                // The programming language selects the file extension. For example, an SCL block
                // named Motor gets the extension scl. Any language other than AWL, SCL or DB logs
                // a warning and returns before a path is built or a file is touched.
                switch (_plcProgramBlock.ProgrammingLanguage)
                {
                    case ProgrammingLanguage.AWL:
                        fileExtension = "awl";
                        break;
                    case ProgrammingLanguage.SCL:
                        fileExtension = "scl";
                        break;
                    case ProgrammingLanguage.DB:
                        fileExtension = "db";
                        break;
                    default:
                        _log.Warn(string.Format("PLC Program block {0} is of type {1} and not supported for generation source ", _plcProgramBlock.Name, _plcProgramBlock.ProgrammingLanguage));
                        return;
                }

                // Without folder structure the path gets no group segments, because null is
                // passed. When keepFolderStructure is true the path is rebuilt with the parent
                // group names, so the file lands in matching subfolders.
                var filePath = BasicHelper.BuildPath(targetDirectoryPath, null, _plcProgramBlock.Name, fileExtension );
                if (keepFolderStructure)
                {
                    filePath = BasicHelper.BuildPath(targetDirectoryPath, GetParentGroupName(), _plcProgramBlock.Name, fileExtension);
                }
               
                // An existing file at the target path is removed first, so the generated source
                // replaces output from an earlier run.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                // The directory part of the path passes through NameToPathName before creation.
                // Directory.CreateDirectory does nothing if the directory already exists.
                Directory.CreateDirectory(BasicHelper.NameToPathName(Path.GetDirectoryName(filePath)));
                externalSourceSystemGroup.GenerateSource(externalSourceSyncs,new FileInfo(filePath));
                _log.Info("PLC program block " + _plcProgramBlock.Name + " external source successfully generated");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException opennessAccessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error(" ", opennessAccessException);
                throw opennessAccessException;
            }
        }

        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            try
            {
                _log.Info($"Export cross references for program block '{_plcProgramBlock.Name}' ...");
                Siemens.Engineering.CrossReference.CrossReferenceFilter crFilter;
                // Without a cross-reference service, only a warning is logged and no file is
                // written.
                CrossReferenceService crossRefService =_plcProgramBlock.GetService<CrossReferenceService>();
                if (crossRefService != null)
                {
                    // Maps each contract filter to an engine filter: None to AllObjects,
                    // ExcludeTags to ObjectsWithReferences, ExcludeSystemConstants to
                    // ObjectsWithoutReferences, and ForUiDisplayedText to UnusedObjects. An
                    // unknown value throws ArgumentOutOfRangeException, which the catch filter
                    // does not match, so it reaches the caller unwrapped.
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

                    // The parent group names are always included here, regardless of any
                    // folder-structure setting. The file name is the block name plus _XRef; a
                    // block named Main gives Main_XRef with the xml extension.
                    var path = BasicHelper.BuildPath(targetDirectoryPath, this.GetParentGroupName(), _plcProgramBlock.Name+"_XRef", "xml");
                    // The engine's cross-reference result is converted into the serializable
                    // CrossReferences model before it is written as XML.
                    CrossReferences crossReferences =
                        BasicHelper.GetCrossReferences(crossRefService.GetCrossReferences(crFilter));
                    BasicHelper.WriteXml<CrossReferences>(path, crossReferences);
                    _log.Debug($"Cross references for program block '{_plcProgramBlock.Name}' exported successfully to '{path}'.");
                }
                else
                {
                    _log.Warn($"Cross reference service is not available for program block '{_plcProgramBlock.Name}'. Cross reference export skipped.");
                }
                _log.Debug($"Cross reference export finished for program block '{_plcProgramBlock.Name}'");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException opennessAccessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", opennessAccessException);
                throw opennessAccessException;
            }
        }
        public void SetKnowHowProtection(string password)
        {
            _log.Info("Setting know-how protection for PLC program block " + _plcProgramBlock.Name + "...");
            try
            {
                // A null or empty password logs an error and returns normally without throwing,
                // leaving the block unchanged.
                if (string.IsNullOrEmpty(password))
                {
                    _log.Error("Password is not set");
                    _log.Debug("Set know-how protection finished without changes for PLC program block " + _plcProgramBlock.Name);
                    return;
                }
                // Check if already protected
                if (_plcProgramBlock.IsKnowHowProtected)
                {
                    // Protecting an already protected block is skipped with a warning, so the
                    // existing password is never replaced here.
                    _log.Warn($"PLC program block " + _plcProgramBlock.Name + " is already know-how-protected, skipping operation.");
                    return;
                }

                // If the block offers no protection provider, only an error is logged and no
                // exception is raised.
                PlcBlockProtectionProvider protectProvider = _plcProgramBlock.GetService<PlcBlockProtectionProvider>();
                if (protectProvider != null)
                {
                    // The plain password is turned into a SecureString by BasicHelper before it is
                    // handed to the engine.
                    protectProvider.Protect(BasicHelper.GetSecureString(password));
                    _log.Debug("PLC program block " + _plcProgramBlock.Name + " is now know-how-protected.");
                }
                else
                {
                    _log.Error("PLC program block " + _plcProgramBlock.Name + " does not support know-how-protection");
                }
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException opennessAccessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", opennessAccessException);
                throw opennessAccessException;
            }
        }

        public void RemoveKnowHowProtection(string password)
        {
            _log.Info("Removing know-how protection for PLC program block " + _plcProgramBlock.Name + "...");
            try
            {
                // Same rule as SetKnowHowProtection: a missing password ends the call without any
                // change and without an exception.
                if (string.IsNullOrEmpty(password))
                {
                    _log.Error("Password is not set");
                    _log.Debug("Remove know-how protection finished without changes for PLC program block " + _plcProgramBlock.Name);
                    return;
                }
                // Unprotecting a block that is not protected is a no-op with a warning.
                if (!_plcProgramBlock.IsKnowHowProtected)
                {
                    _log.Warn("PLC program block " + _plcProgramBlock.Name + " is not know how protected, so ignore this");
                    return;
                }

                PlcBlockProtectionProvider protectProvider = _plcProgramBlock.GetService<PlcBlockProtectionProvider>();
                if (protectProvider != null)
                {
                    // Unprotect receives the password as a SecureString. Engine exceptions raised
                    // here are rewrapped by the catch below.
                    protectProvider.Unprotect(BasicHelper.GetSecureString(password));
                    _log.Debug("PLC program block " + _plcProgramBlock.Name + " is no longer know-how-protected.");
                }
                else
                {
                    _log.Error("PLC program block " + _plcProgramBlock.Name + " does not support know-how-protection");
                }
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                OpennessAccessException opennessAccessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", opennessAccessException);
                throw opennessAccessException;
            }
        }

        public void ShowInEditor()
        {
            _log.Info("Showing PLC program block " + _plcProgramBlock.Name + " in editor...");
            try
            {
                // Unlike most members, the catch here wraps every exception type in
                // OpennessAccessException, not just the two engine exceptions.
                _plcProgramBlock.ShowInEditor();
                _log.Debug("PLC program block " + _plcProgramBlock.Name + " shown in editor");
            }
            catch (Exception e)
            {
                OpennessAccessException opennessAccessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", opennessAccessException);
                throw opennessAccessException;
            }
        }

        public bool IsLibraryType()
        {
            _log.Info("Checking library type state for program block " + _plcProgramBlock.Name + "...");
            try
            {
                // Library-type membership is decided only by whether the block provides a
                // LibraryTypeInstanceInfo service.
                var typeInfo = _plcProgramBlock.GetService<LibraryTypeInstanceInfo>();
                if (typeInfo != null)
                {
                    _log.Debug("Program block " + _plcProgramBlock.Name + " is a library type");
                    return true;
                }
                else
                {
                    _log.Debug("Program block " + _plcProgramBlock.Name + " is not a library type");
                    return false;
                }
            }
            catch (Exception e)
            {
                OpennessAccessException opennessAccessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", opennessAccessException);
                throw opennessAccessException;
            }
        }

        public string GetTypeGuid()
        {
            _log.Info("Retrieving type GUID for program block " + _plcProgramBlock.Name + "...");
            try
            {
                // A missing LibraryTypeInstanceInfo service means the block is not a library type.
                // The method returns null with a warning instead of throwing.
                var typeInfo = _plcProgramBlock.GetService<LibraryTypeInstanceInfo>();
                if (typeInfo == null) // not an library type
                {
                    _log.Warn("Program block: " + _plcProgramBlock.Name + " is not a library type ");
                    return null;
                }

                // The base class's GetTypeGuidBase reads the type GUID from the instance info
                // obtained above.
                var typeGuid = GetTypeGuidBase(typeInfo);
                _log.Debug("Type GUID for program block " + _plcProgramBlock.Name + ": " + typeGuid);
                return typeGuid;
            }
            catch (Exception e)
            {
                OpennessAccessException opennessAccessException = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", opennessAccessException);
                throw opennessAccessException;
            }
        }

        public string GetTypeVersionGuid()
        {
            _log.Info("Retrieving type version GUID for program block " + _plcProgramBlock.Name + "...");

            try
            {
                var typeInfo = _plcProgramBlock.GetService<LibraryTypeInstanceInfo>();
                if (typeInfo == null) // not an library type
                {
                    _log.Warn("Program block: " + _plcProgramBlock.Name + " is not a library type ");
                    return null;
                }

                // Same pattern as GetTypeGuid, but GetTypeVersionGuidBase reads the GUID of the
                // type version instead of the type.
                var typeVersionGuid = GetTypeVersionGuidBase(typeInfo);
                _log.Debug("Type version GUID for program block " + _plcProgramBlock.Name + ": " + typeVersionGuid);
                return typeVersionGuid;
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
