/*
 * Adapts a PLC user data type to the shared PlcDataBase form and adds consistency checking,
 * compilation, cross-reference export and library-type queries. Three export paths are offered:
 * SimaticML through Export, external source through the private GenerateSource, which writes a
 * file with the udt extension through the external-source system group, and SimaticSD through
 * ExportAsDocuments. Each path skips know-how-protected types with a log entry rather than an
 * exception. The library-type queries rely on the LibraryTypeInstanceInfo service, whose absence
 * means the type is not a library type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Types;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using CrossReferenceFilter = Siemens.TiaPortal.OpennessContracts.Enums.CrossReferenceFilter;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Represents a user defined Plc data type
    /// </summary>
    public sealed class UserDataType : PlcDataBase, IUserDataType
    {
        #region Private field

        /// <summary>
        /// The wrapped engineering data type every member reads from; set once in the constructor
        /// and never null after it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly PlcType _userDataType;

        /// <summary>
        /// Logger for this class's own messages, separate from the one handed to the base class.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(UserDataType));

        #endregion Private field

        #region Construction

        /// <summary>
        /// Constructs a user defined PLC data type
        /// </summary>
        /// <param name="userDataType">The encapsulated plc data type.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        internal UserDataType(PlcType userDataType)
            : base(userDataType, LogManager.GetLogger(typeof(UserDataType)))
        {
            // Null is rejected only after the base constructor has already received the argument.
            _userDataType = userDataType ?? throw new ArgumentNullException("userDataType");
        }

        #endregion Construction

        public bool IsConsistent()
        {
            this._log.Info("Checking consistency for PLC user data type " + this._userDataType.Name + "...");
            bool consistent = false;

            try
            {
                // The debug entry sits inside the try, so it is written only when the read
                // succeeds; on failure the exception is logged and wrapped instead.
                consistent = _userDataType.IsConsistent;
                this._log.Debug(string.Format("Consistency check for PLC user data type {0} returned: {1}", this._userDataType.Name, consistent));
            }
            catch (Exception exception) when (exception is EngineeringException || exception is NonRecoverableException)
            {
                OpennessAccessException exception2 = new OpennessAccessException(exception.Message?.Trim());
                this._log.Error("", exception2);
                throw exception2;
            }

            return consistent;
        }

        #region Private method

        /// <summary>
        /// keepFolderStructure is marked Optional, so a caller that omits it gets false and the
        /// file lands directly in the target directory.
        /// </summary>
        private void GenerateSource(string targetDirectoryPath, [Optional]bool keepFolderStructure)
        {
            // Protected types are skipped with an info entry only: no file is written and no
            // exception is raised.
            if (this._userDataType.IsKnowHowProtected)
            {
                this._log.Info("PLC user data type  " + this._userDataType.Name + " is know how protected, so ignore this");
            }
            else
            {
                // The system group is resolved outside the try block, so a failure here is not
                // wrapped as OpennessAccessException.
                PlcExternalSourceSystemGroup externalSourceSystemGroup =
                    GetExternalSourceSystemGroupOverParent(this._userDataType);
                // GenerateSource takes a list of sources; this list holds only the wrapped data
                // type.
                var documents = new List<IGenerateSource>() { this._userDataType };
                const string extension = "udt";
                try
                {
                    // Default path without group folders, built from the data type's name and the
                    // udt extension.
                    string text = BasicHelper.BuildPath(targetDirectoryPath, null,
                        this._userDataType.Name, extension);

                    // With folder structure kept, the path is rebuilt to include the list from
                    // GetParentGroupName for PlcTypeUserGroup.
                    if (keepFolderStructure)
                    {
                        text = BasicHelper.BuildPath(targetDirectoryPath,
                            this.GetParentGroupName<PlcTypeUserGroup>(this._userDataType),
                            this._userDataType.Name,
                            extension);
                    }

                    // An existing file at the target is removed first so the generated source
                    // replaces it; IO errors from this delete are not covered by the catch filter.
                    if (File.Exists(text))
                    {
                        File.Delete(text);
                    }

                    // The parent directory is created, after conversion by NameToPathName, before
                    // generation; CreateDirectory does nothing if it already exists.
                    Directory.CreateDirectory(
                        BasicHelper.NameToPathName(Path.GetDirectoryName(text)));
                    externalSourceSystemGroup.GenerateSource(documents, new FileInfo(text));
                    this._log.Info("PLC User data type: " + this._userDataType.Name + " external source successfully generated");
                }
                catch (Exception exception) when (exception is EngineeringException || exception is NonRecoverableException)
                {
                    OpennessAccessException exception2 = new OpennessAccessException(exception.Message?.Trim());
                    this._log.Error("", exception2);
                    throw exception2;
                }
            }
        }

        #endregion Private method

        #region Base class implementations

        public override string _name => this._userDataType.Name;

        public override List<string> _supportedExportFormats
        {
            get
            {
                // A fresh list per read with the three formats this class can produce.
                return new List<string>()
                {
                    "SimaticML",
                    "ExternalSource",
                    "SimaticSD",
                };
            }
        }

        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // A protected type is logged at error level and the method returns normally, so the
            // caller gets no file and no exception.
            if (this._userDataType.IsKnowHowProtected)
            {
                this._log.Error("PLC user data type " + this._userDataType.Name + " is know how protected, so ignore this");
            }
            else
            {
                this._userDataType.Export(new FileInfo(filePath), this.ParseOptions(exportOptions), DocumentInfoOptions.None);
                this._log.Info("PLC user data type: " + this._userDataType.Name + " exported successfully as SimaticML");
            }
        }

        /// <summary>
        /// Delegates to GenerateSource, which holds the protection check, path building and error
        /// wrapping.
        /// </summary>
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            this.GenerateSource(targetDirectoryPath, keepFolderStructure);
        }

        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            // As with SimaticML, a protected type is only logged and no documents are written.
            if (this._userDataType.IsKnowHowProtected)
            {
                this._log.Error("PLC user data type " + this._userDataType.Name + " is know-how-protected and cannot be exported");
            }
            else
            {
                this._userDataType.ExportAsDocuments(dir, fileNameWithoutExtension);
                this._log.Info("PLC user data type: " + this._userDataType.Name + " exported successfully as SimaticSD");
            }
        }

        protected override List<string> GetParentGroupName()
        {
            return this.GetParentGroupName<PlcTypeUserGroup>(this._userDataType);
        }

        /// <summary>
        /// Returns a fixed literal without logging, unlike the other wrapper types.
        /// </summary>
        public override string GetType()
        {
            return "UserDataType";
        }

        /// <summary>
        /// The engineering object is deleted first; Dispose runs only if Delete returns without
        /// throwing.
        /// </summary>
        protected override void InnerDelete()
        {
            this._userDataType.Delete();
            this.Dispose();
        }

        #endregion Base class implementations

        /// <summary>
        /// The know-how protection state is not checked here; a missing compiler service yields a
        /// warning and the default ExecutionResult.
        /// </summary>
        public IExecutionResult Compile()
        {
            IExecutionResult executionResult = new ExecutionResult();
            this._log.Info("Compile the PLC user data type.");
            ICompilable service = this._userDataType.GetService<ICompilable>();
            if (service != null)
            {
                executionResult = BasicHelper.Compile(service, this._log);
                this._log.Info("Compile finished for PLC user data type " + this._userDataType.Name);
            }
            else
            {
                this._log.Warn("Warning: User data type " + this._userDataType.Name + " has no compiler service available");
            }

            return executionResult;
        }

        /// <summary>
        /// Writes the cross references into a file under the target directory, placed in folders
        /// from the data type's parent groups.
        /// </summary>
        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            try
            {
                this._log.Info("Export cross references for data type '" + this._userDataType.Name + "' ...");
                CrossReferenceService service =
                    this._userDataType.GetService<CrossReferenceService>();
                if (service != null)
                {
                    Siemens.Engineering.CrossReference.CrossReferenceFilter crossReferenceFilter;
                    // Maps the contract filter one to one onto the engineering filter of the same
                    // name.
                    switch (filter)
                    {
                        case CrossReferenceFilter.InstancesOnly:
                            crossReferenceFilter =
                                Siemens.Engineering.CrossReference.CrossReferenceFilter.
                                    InstancesOnly;
                            break;
                        case CrossReferenceFilter.LibraryDependenciesOnly:
                            crossReferenceFilter =
                                Siemens.Engineering.CrossReference.CrossReferenceFilter.
                                    LibraryDependenciesOnly;
                            break;
                        case CrossReferenceFilter.SoftwareUnitsOnly:
                            crossReferenceFilter =
                                Siemens.Engineering.CrossReference.CrossReferenceFilter.
                                    SoftwareUnitsOnly;
                            break;
                        case CrossReferenceFilter.Unfiltered:
                            crossReferenceFilter =
                                Siemens.Engineering.CrossReference.CrossReferenceFilter.
                                    Unfiltered;
                            break;
                        default:
                            // An undefined filter value throws here before any file is written,
                            // and this exception is not caught by the filter below.
                            throw new ArgumentOutOfRangeException("filter", filter, null);
                    }
                    // The file name is the data type name plus _XRef, so a type named Motor gives
                    // Motor_XRef with the xml extension.
                    string text = BasicHelper.BuildPath(targetDirectoryPath, this.GetParentGroupName<PlcTypeUserGroup>(this._userDataType),
this._userDataType.Name + "_XRef", "xml");
                    // References are converted into serialisable models, then written as XML of
                    // type CrossReferences.
                    var models = BasicHelper.GetCrossReferences(service.GetCrossReferences(crossReferenceFilter));
                    BasicHelper.WriteXml<CrossReferences>(text, models);
                    this._log.Debug("Cross references for user data type '" + this._userDataType.Name + "' exported successfully to '" + text + "'.");
                }
                else
                {
                    this._log.Warn("Cross reference service is not available for user data type '" + this._userDataType.Name + "'. Cross references cannot be exported.");
                }

                this._log.Debug("Cross reference export finished for user data type '" + this._userDataType.Name + "'");
            }
            catch (Exception exception) when (exception is EngineeringException || exception is NonRecoverableException)
            {
                // Only engineering exceptions are logged and wrapped; other failures, such as IO
                // errors while writing, pass through as they are.
                OpennessAccessException exception2 = new OpennessAccessException(exception.Message?.Trim());
                this._log.Error("", exception2);
                throw exception2;
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the data type is not a library type instance; the
        /// GUID text itself comes from the base class's GetTypeGuidBase.
        /// </summary>
        public string GetTypeGuid()
        {
            this._log.Info("Retrieving type GUID for user data type " + this._userDataType.Name + "...");

            try
            {
                // A null service here marks the type as not linked to a library type.
                LibraryTypeInstanceInfo info = this._userDataType.GetService<LibraryTypeInstanceInfo>();

                if (info == null)
                {
                    this._log.Warn("User data type: " + this._userDataType.Name + " is not a library type ");
                    return null;
                }
                string typeGuidBase = this.GetTypeGuidBase(info);

                this._log.Debug("Type GUID for user data type " + this._userDataType.Name + ": " + typeGuidBase);
                return typeGuidBase;
            }
            catch (Exception exception)
            {
                // This handler catches every exception type, including any from the base helper,
                // and converts it to OpennessAccessException.
                OpennessAccessException exception2 = new OpennessAccessException(exception.Message?.Trim());
                this._log.Error("", exception2);
                throw exception2;
            }
        }

        /// <summary>
        /// Same flow as GetTypeGuid but reads the version GUID via GetTypeVersionGuidBase; returns
        /// null for non-library types.
        /// </summary>
        public string GetTypeVersionGuid()
        {
            this._log.Info("Retrieving type version GUID for user data type " + this._userDataType.Name + "...");

            try
            {
                LibraryTypeInstanceInfo info = this._userDataType.GetService<LibraryTypeInstanceInfo>();

                if (info == null)
                {
                    this._log.Warn("User data type: " + this._userDataType.Name + " is not a library type ");
                    return null;
                }
                string typeVersionGuidBase = this.GetTypeVersionGuidBase(info);

                this._log.Debug("Type version GUID for user data type " + this._userDataType.Name + ": " + typeVersionGuidBase);
                return typeVersionGuidBase;
            }
            catch (Exception exception)
            {
                OpennessAccessException exception2 = new OpennessAccessException(exception.Message?.Trim());
                this._log.Error("", exception2);
                throw exception2;
            }
        }

        /// <summary>
        /// True exactly when the LibraryTypeInstanceInfo service is available, which is the same
        /// test GetTypeGuid and GetTypeVersionGuid use before returning null.
        /// </summary>
        public bool IsLibraryType()
        {
            this._log.Info("Checking library type state for user data type " + this._userDataType.Name + "...");
            try
            {
                if (this._userDataType.GetService<LibraryTypeInstanceInfo>() != null)
                {
                    this._log.Debug("User data type " + this._userDataType.Name + " is a library type");
                    return true;
                }
                this._log.Debug("User data type " + this._userDataType.Name + " is not a library type");
                return false;
            }
            catch (Exception exception)
            {
                // Every exception type is converted, so callers see only OpennessAccessException
                // from this query.
                OpennessAccessException exception2 = new OpennessAccessException(exception.Message?.Trim());
                this._log.Error("", exception2);
                throw exception2;
            }
        }
    }
}
