/*
 * Adapts a technology object, held as a technological instance DB, to the shared PlcDataBase form
 * and adds consistency checking, compilation and cross-reference export. SimaticML export and
 * deletion act on the wrapped object, while external-source generation and document export throw
 * NotSupportedException. Compile and ExportCrossReferences both ask the object for an engineering
 * service and only log a warning when it is absent. Engineering exceptions surface as
 * OpennessAccessException carrying the trimmed original message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using CrossReferenceFilter = Siemens.TiaPortal.OpennessContracts.Enums.CrossReferenceFilter;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Represents a technology object in a CPU
    /// </summary>
    public sealed class TechnologyObject : PlcDataBase, ITechnologyObject
    {
        /// <summary>
        /// The encapsulate technology object.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TechnologicalInstanceDB _technologyObject;
        
        /// <summary>
        /// Logger for this class's own messages, separate from the one handed to the base class.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(TechnologyObject));

        /// <summary>
        /// Constructs a technology object
        /// </summary>
        /// <param name="technologyObject">The encapsulated technology object.</param>
        /// <exception cref="ArgumentNullException"><paramref name="technologyObject"></paramref> is null</exception>
        internal TechnologyObject(TechnologicalInstanceDB technologyObject)
        : base(technologyObject,
        LogManager.GetLogger(typeof(TechnologyObject)))
        {
            // Null is rejected only after the base constructor has already received the argument.
            _technologyObject = technologyObject ??
                                throw new ArgumentNullException(nameof(technologyObject));
        }

        #region Base class implementations

        public override string _name => this._technologyObject.Name;

        public override List<string> _supportedExportFormats
        {
            get
            {
                // A fresh list per read, naming SimaticML as the only export format.
                return new List<string>()
                {
                    "SimaticML",
                };
            }
        }

        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // Options are translated by the base class's ParseOptions, and document info is always
            // omitted from the export.
            this._technologyObject.Export(new FileInfo(filePath), this.ParseOptions(exportOptions), DocumentInfoOptions.None);
            this._log.Info("PLC technology object: " + this._technologyObject.Name + " exported successfully as SimaticML");
        }
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("Technology object can not generate external source");
        }

        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            throw new NotSupportedException("Technology object can not be exported as SimaticSD");
        }

        protected override List<string> GetParentGroupName()
        {
            return this.GetParentGroupName<
            TechnologicalInstanceDBUserGroup
            >(this._technologyObject);
        }

        public override string GetType()
        {
            this._log.Info("Retrieving type for technology object '" + this._technologyObject.Name + "'...");
            this._log.Debug("Type for technology object '" + this._technologyObject.Name + "': TechnologyObject");
            return ("TechnologyObject");
        }

        /// <summary>
        /// The engineering object is deleted first; Dispose runs only if Delete returns without
        /// throwing.
        /// </summary>
        protected override void InnerDelete()
        {
            this._technologyObject.Delete();
            Dispose();
        }

        #endregion Base class implementations

        public bool IsConsistent()
        {
            this._log.Info("Checking consistency for technology object '" + this._technologyObject.Name + "'...");
            bool consistent = false;
            try
            {
                // Only engineering exceptions from this read are converted below; any other
                // exception type propagates unchanged.
                consistent = this._technologyObject.IsConsistent;
            }
            catch (Exception exception) when (exception is EngineeringException || exception is NonRecoverableException)
            {
                // Here the converted exception is thrown directly, with no error log entry written
                // before it.
                throw new OpennessAccessException(exception.Message?.Trim());
            }

            this._log.Debug(string.Format("Consistency check for technology object '{0}' returned: {1}", this._technologyObject.Name, consistent));
            return consistent;
        }

        /// <summary>
        /// Returns a fresh, default ExecutionResult when nothing is compiled, so callers always get
        /// a non-null result from this method itself.
        /// </summary>
        public IExecutionResult Compile()
        {
            IExecutionResult executionResult = new ExecutionResult();

            // A know-how-protected object is skipped before any compiler service is requested, and
            // only a warning records it.
            if (_technologyObject.IsKnowHowProtected)
            {
                this._log.Warn("PLC technology object " + this._technologyObject.Name + " is know how protected, so ignore this");
                return executionResult;
            }
            
            this._log.Info("Compile the PLC technology object.");
            // GetService yields null when the object offers no compiler service; that case is
            // logged as a warning instead of failing.
            ICompilable service = this._technologyObject.GetService<ICompilable>();
            if (service != null)
            {
                // The helper's result replaces the default one, so the returned messages come from
                // the actual compile run.
                executionResult = BasicHelper.Compile(service, this._log);
                this._log.Info("Compile finished for PLC technology object " + this._technologyObject.Name);
            }
            else
            {
                this._log.Warn("Warning: Technology object " + this._technologyObject.Name + " has no compiler service available");
            }

            return executionResult;
        }

        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            try
            {
                this._log.Info("Export cross references for technology object '" + this._technologyObject.Name + "' ...");
                Siemens.Engineering.CrossReference.CrossReferenceFilter crossReferenceFilter;
                // A null service means cross references cannot be read for this object; the method
                // then writes no file and only warns.
                CrossReferenceService service = this._technologyObject.GetService<CrossReferenceService>();
                if (service != null)
                {
                    // Maps the contract filter one to one onto the engineering filter of the same
                    // name.
                    switch (filter)
                    {
                        case CrossReferenceFilter.InstancesOnly:
                            crossReferenceFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.InstancesOnly;
                            break;
                        case CrossReferenceFilter.LibraryDependenciesOnly:
                            crossReferenceFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.LibraryDependenciesOnly;
                            break;
                        case CrossReferenceFilter.SoftwareUnitsOnly:
                            crossReferenceFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.SoftwareUnitsOnly;
                            break;
                        case CrossReferenceFilter.Unfiltered:
                            crossReferenceFilter = Siemens.Engineering.CrossReference.CrossReferenceFilter.Unfiltered;
                            break;
                        default:
                            // An undefined enum value, for example a cast integer, ends here;
                            // ArgumentOutOfRangeException is not matched by the catch filter, so
                            // it reaches the caller unwrapped and no file is written.
                            throw new ArgumentOutOfRangeException("filter", filter, null);
                    }

                    string text = BasicHelper.BuildPath(targetDirectoryPath, null,
                                      this._technologyObject.Name + "_XRef", "xml");

                    // The final path uses the list from GetParentGroupName for
                    // TechnologicalInstanceDBUserGroup, and the file name is the object name plus
                    // _XRef, so an object named Axis_1 gives Axis_1_XRef with the xml extension.
                    text = BasicHelper.BuildPath(targetDirectoryPath, 
                    this.GetParentGroupName<
                    TechnologicalInstanceDBUserGroup
                    >(this._technologyObject),
this._technologyObject.Name + "_XRef", "xml");
                    // Cross references are first converted into serialisable models, and only then
                    // written as XML of type CrossReferences to the computed path.
                    var models = BasicHelper.GetCrossReferences(service.GetCrossReferences(crossReferenceFilter));
                    BasicHelper.WriteXml<CrossReferences>(text, models);
                    this._log.Debug("Cross references for technology object '" + this._technologyObject.Name + "' exported successfully to '" + text + "'.");
                }
                else
                {
                    this._log.Warn("Cross reference service is not available for technology object '" + this._technologyObject.Name + "'.");
                }

                this._log.Debug("Cross reference export finished for technology object '" + this._technologyObject.Name + "'");
            }
            catch (Exception exception) when (exception is EngineeringException || exception is NonRecoverableException)
            {
                // Only engineering exceptions are wrapped and logged; other failures, such as file
                // write errors from WriteXml, propagate as they are.
                OpennessAccessException exception2 = new OpennessAccessException(exception.Message?.Trim());
                this._log.Error("", exception2);
                throw exception2;
            }
        }
    }
}
