/*
 * Wraps one user constant from a PLC tag table so the contract layer can name it, export it as
 * SimaticML, delete it and export its cross references. External source generation and document
 * export throw NotSupportedException. The output folder chain is found by walking up through tag
 * tables and table groups until the PLC software is reached. That chain is then used to place the
 * cross-reference XML. Engineering and non-recoverable errors in that export become
 * OpennessAccessException after being logged.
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
    public sealed class UserConstant : PlcDataBase, IUserConstant
    {
        /// <summary>
        /// Reference to the underlying user constant object from the Engineering API.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.SW.Tags.PlcUserConstant _userConstant;

        /// <summary>
        /// Logger for this class.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(UserConstant));

        /// <summary>
        /// The base receives the constant and a logger for this type. A null argument then throws
        /// ArgumentNullException, so later members can use _userConstant without null checks.
        /// </summary>
        internal UserConstant(Siemens.Engineering.SW.Tags.PlcUserConstant userConstant)
            : base(userConstant, LogManager.GetLogger(typeof(UserConstant)))
        {
            _userConstant = userConstant ?? throw new ArgumentNullException(nameof(userConstant));
        }

        /// <summary>
        /// Returning null from this remoting override gives the object an unlimited lease, so a
        /// remote proxy is not lost when a default lease would expire.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public override string _name => _userConstant.Name;

        /// <summary>
        /// Built anew on each access; changing the returned list affects only that caller's copy.
        /// </summary>
        public override List<string> _supportedExportFormats => new List<string>
        {
            "SimaticML"
        };

        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // The engineering object writes the file using options converted by ParseOptions. The
            // info message follows only if Export did not throw.
            _userConstant.Export(new FileInfo(filePath), ParseOptions(exportOptions));
            _log.Info($"User constant: {_userConstant.Name} exported successfully as SimaticML");
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            // User constants have no external source form, so this always throws.
            throw new NotSupportedException($"User constant can not generate external source");
        }

        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            throw new NotSupportedException("User constant can not be exported as SimaticSD");
        }

        /// <summary>
        /// Collects the names of enclosing tables and groups, outermost first, by following Parent
        /// links upward.
        /// </summary>
        protected override List<string> GetParentGroupName()
        {
            List<string> list = new List<string>();
            IEngineeringObject engineeringObject = _userConstant.Parent;
            while (engineeringObject != null)
            {
                switch (engineeringObject)
                {
                    case Siemens.Engineering.SW.Tags.PlcTagTable plcTagTable:
                        {
                            string str = plcTagTable.Name;
                            if (str != null)
                            {
                                // Prepending gives root-first order. For example, a constant in
                                // table "Limits" inside group "Axis" becomes ["Limits"] and then
                                // ["Axis", "Limits"].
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
                    // The walk stops at the PLC software, so no name from that level or above is
                    // included.
                    case PlcSoftware _:
                        return list;
                    // Any other parent type also stops the walk and returns what has been
                    // gathered, possibly an empty list.
                    default:
                        return list;
                }
            }

            return list;
        }

        /// <summary>
        /// Returns the fixed text "UserConstant"; the name is read only for logging.
        /// </summary>
        public override string GetType()
        {
            _log.Info($"Retrieving type for user constant '{_userConstant.Name}'...");

            _log.Debug("Type for user constant '" + _userConstant.Name + "': UserConstant");
            return "UserConstant";
        }

        protected override void InnerDelete()
        {
            _userConstant.Delete();

            // Dispose runs only after Delete succeeds; if Delete throws, the wrapper is left
            // undisposed.
            Dispose();
        }

        public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
        {
            try
            {
                _log.Info($"Export cross references for user constant '{_userConstant.Name}' ...");

                // If the service is unavailable, the else branch only logs a warning, and the
                // method returns normally without writing a file.
                Siemens.Engineering.CrossReference.CrossReferenceService crossReferenceService = _userConstant.GetService<Siemens.Engineering.CrossReference.CrossReferenceService>();
                if (crossReferenceService != null)
                {
                    Siemens.Engineering.CrossReference.CrossReferenceFilter engineeringFilter;
                    // Each contract filter maps to the engineering filter of the same name. An
                    // undefined value throws ArgumentOutOfRangeException, which escapes the catch
                    // below unchanged.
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

                    // The file name is the constant's name plus "_XRef", with extension "xml",
                    // under the parent group names. A constant "MaxSpeed" gives "MaxSpeed_XRef".
                    string filePath = BasicHelper.BuildPath(targetDirectoryPath,
                                                            GetParentGroupName(),
                                                            $"{_userConstant.Name}_XRef",
                                                            "xml");

                    CrossReferences crossReferences = BasicHelper.GetCrossReferences(crossReferenceService.GetCrossReferences(engineeringFilter));

                    BasicHelper.WriteXml(filePath, crossReferences);
                    _log.Debug($"Cross references for user constant '{_userConstant.Name}' exported successfully to '{filePath}'.");
                }
                else
                {
                    _log.Warn($"CrossReferenceService is not available for user constant '{_userConstant.Name}'. Cross references export skipped.");
                }

                // This line runs both after a written file and after the skipped case, so it does
                // not on its own mean a file exists.
                _log.Debug($"Cross reference export finished for user constant '{_userConstant.Name}'");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // Only the trimmed message is kept in the new exception; a null message stays
                // null.
                OpennessAccessException exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error($" ", exception);
                throw exception;
            }
        }
    }
}
