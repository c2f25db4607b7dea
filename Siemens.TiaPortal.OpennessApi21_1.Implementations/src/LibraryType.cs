/*
 * Exposes a TIA Portal library type through the ILibraryType contract. It reads the type's GUID,
 * name, author and versions, locates it within its folders, reads its comment in the project's
 * editing language, and exports its texts. Members read the wrapped engineering object on each
 * call and keep no cached values. EngineeringException and NonRecoverableException are logged and
 * rethrown as OpennessAccessException, and other exceptions propagate as they are. Each call that
 * returns versions builds new LibraryTypeVersion wrappers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compare;
using Siemens.Engineering.HW;
using Siemens.Engineering.Library;
using Siemens.Engineering.Library.MasterCopies;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW.Blocks;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Language = Siemens.Engineering.Language;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <inheritdoc cref="ILibraryType" />
    public class LibraryType : BaseScripting, ILibraryType
    {
        /// <summary>
        /// This is the wrapped engineering type that every member reads through. It is hidden from
        /// the debugger view.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] readonly Engineering.Library.Types.LibraryType _libraryType;
        private ILog _log = LogManager.GetLogger(typeof(LibraryType));

        internal LibraryType(Engineering.Library.Types.LibraryType libraryType) : base(libraryType, LogManager.GetLogger(typeof(LibraryType)))
        {
            // Rejecting null here means every later member can dereference the wrapped type
            // without a check.
            _libraryType = libraryType ?? throw new ArgumentNullException(nameof(libraryType));
        }

        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoting lease no expiry, so a proxy to this object stays
            // valid for as long as its application domain lives.
            return null;
        }

        protected override void InnerDelete()
        {
            // The engineering object is deleted first, and Dispose only runs once Delete has
            // returned without throwing.
            _libraryType.Delete();
            Dispose();
        }

        /// <inheritdoc />
        public Guid GetGuid()
        {
            _log.Info($"Retrieving GUID for library type '{_libraryType.Name}'...");

            try
            {
                var guid = _libraryType.Guid;
                _log.Debug($"Retrieved GUID for library type '{_libraryType.Name}': {guid}");
                return guid;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                // The original message is trimmed and wrapped. The same exception object is logged
                // and then thrown, so the log entry matches what the caller receives.
                var exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public string GetName()
        {
            _log.Info("Retrieving name for library type...");

            try
            {
                var typeName = _libraryType.Name;
                _log.Debug($"Retrieved library type name: '{typeName}'");
                return typeName;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public string GetAuthor()
        {
            _log.Info($"Retrieving author for library type '{_libraryType.Name}'...");

            try
            {
                var author = _libraryType.Author;
                _log.Debug($"Retrieved author for library type '{_libraryType.Name}': '{author}'");
                return author;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<ILibraryTypeVersion> GetVersions()
        {
            _log.Info($"Retrieving versions for library type '{_libraryType.Name}'...");
            var versionModels = new List<LibraryTypeVersion>();
            try
            {
                var instances = new List<Engineering.Library.Types.LibraryTypeVersion>();
                // The engineering version collection is copied into a local list before wrapping,
                // so the loop works on a snapshot rather than the live composition.
                instances.AddRange(_libraryType.Versions);

                foreach (var versionModel in instances)
                {
                    _log.Debug($"Found version '{versionModel.VersionNumber}' for library type '{_libraryType.Name}'");
                    versionModels.Add(new LibraryTypeVersion(versionModel));
                }
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }

            _log.Debug($"Retrieved {versionModels.Count} version(s) for library type '{_libraryType.Name}'");
            // Returns a read-only view over the wrappers. A type with no versions yields an empty
            // list, not null.
            return versionModels.AsReadOnly();
        }

        /// <inheritdoc />
        public ILibraryTypeVersion FindVersion(string versionNumber)
        {
            _log.Info($"Searching for version '{versionNumber}' in library type '{_libraryType.Name}'...");

            try
            {
                // Version.Parse needs at least major and minor parts, so "1.0.2" becomes 1.0.2.
                // Null or malformed input throws ArgumentNullException, ArgumentException or
                // FormatException. The catch filter below does not match these, so they reach the
                // caller unwrapped.
                var version = Version.Parse(versionNumber);
                Engineering.Library.Types.LibraryTypeVersion?  versionInstance = _libraryType.Versions.Find(version);
                // A missing version is not an error: it is logged as a warning and the method
                // returns null.
                if (versionInstance == null)
                {
                    _log.Warn($"Version '{versionNumber}' not found in library type '{_libraryType.Name}'");
                    return null;
                }

                LibraryTypeVersion versionModel = new LibraryTypeVersion(versionInstance);
                _log.Debug($"Version '{versionNumber}' found in library type '{_libraryType.Name}'");
                return versionModel;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }
        
        /// <inheritdoc />
        public string GetFullPath()
        {
            _log.Info($"Retrieving full path for library type '{_libraryType.Name}'...");

            try
            {
                var pathSegments = new List<string>();
                    
                // Walks upward from the type's parent and inserts each segment at the front, so
                // the outermost container ends up first. The type's own name is not part of the
                // result.
                IEngineeringObject? parent = _libraryType.Parent;
                while (parent != null)
                {
                    if (parent is LibraryTypeFolder folder)
                    {
                        string? folderName = folder.Name;
                        // A folder without a name adds no segment, but the walk still moves on to
                        // its parent.
                        if (folderName != null)
                        {
                            pathSegments.Insert(0, folderName);    
                        }
                        parent = ((IEngineeringInstance)parent).Parent;
                    }
                    else if (parent is Siemens.Engineering.Library.ProjectLibrary)
                    {
                        // The project library is represented by the fixed segment "ProjectLibrary"
                        // rather than a name read from the object.
                        pathSegments.Insert(0, "ProjectLibrary");
                        parent = ((IEngineeringInstance)parent).Parent;
                    }
                    else
                    {
                        // The first ancestor that is neither a folder nor the project library ends
                        // the walk, so nothing above it contributes.
                        break;
                    }
                }
                    
                // Example: a type in folder "Motors" inside folder "Drives" of the project library
                // gives the segments ProjectLibrary, Drives and Motors, and the result
                // "ProjectLibrary/Drives/Motors". Backslashes from Path.Combine on Windows become
                // forward slashes, and no segments at all gives an empty string.
                string fullPath = Path.Combine(pathSegments.ToArray()).Replace("\\", "/");
                _log.Debug($"Full path for library type '{_libraryType.Name}': '{fullPath}'");
                return fullPath;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }
        
        /// <inheritdoc />
        public string GetRelativePath()
        {
            _log.Info($"Retrieving relative path for library type '{_libraryType.Name}'...");

            try
            {
                // The segments come from GetParentGroupName, parameterized with the user and
                // system folder types. They are joined the same way as in GetFullPath.
                var pathSegments = this.GetParentGroupName<LibraryTypeUserFolder, LibraryTypeSystemFolder>(_libraryType);
                    
                string relativePath = Path.Combine(pathSegments.ToArray()).Replace("\\", "/");
                _log.Debug($"Relative path for library type '{_libraryType.Name}': '{relativePath}'");
                return relativePath;
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }
        
        /// <inheritdoc />
        public string? GetComment()
        {
            _log.Info($"Retrieving comment for library type '{_libraryType.Name}'...");

            try
            {
                Siemens.Engineering.Project project = BasicHelper.GetParentProject(_libraryType);
                // Only the project's current editing language is considered, and comments in other
                // languages are ignored even when present.
                System.Globalization.CultureInfo editLanguage = project.LanguageSettings.EditingLanguage.Culture;
                // The first item whose culture equals the editing culture is used. If none
                // matches, null is returned rather than an empty string.
                MultilingualTextItem? commentItem = _libraryType.Comment.Items.FirstOrDefault(x => x.Language.Culture.Equals(editLanguage));
                if (commentItem != null)
                {
                    _log.Debug($"Comment found for library type '{_libraryType.Name}'");
                    return commentItem.Text;
                }
                else
                {
                    _log.Debug($"No comment found for library type '{_libraryType.Name}' in editing language '{editLanguage}'");
                    return null;
                }
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }

        /// <inheritdoc />
        public void ExportLibraryTexts(string exportFilePath, string? sourceLanguage = null, List<string>? targetLanguages = null)
        {
            try
            {
                _log.Info($"Starting export of library texts. Source language: '{sourceLanguage}', Target language: '{(targetLanguages != null ? string.Join(", ", targetLanguages) : null)}', Export file: '{exportFilePath}'");

                // Languages are looked up in the settings of the project that contains this type,
                // and the export runs through that project's library.
                var project = BasicHelper.GetParentProject(_libraryType);
                Language? editLanguage = null;
                List<Language>? exportLanguages = null;

                LanguageSettings languageSettings = project.LanguageSettings;
                List<IEngineeringObject> instances = [];
                
                // A source culture name is resolved with CultureInfo.GetCultureInfo, which throws
                // CultureNotFoundException for names it does not know. That exception does not
                // match the catch filter.
                if (sourceLanguage != null)
                {   // take specific language (if available)
                    editLanguage = languageSettings.Languages.Find(System.Globalization.CultureInfo.GetCultureInfo(sourceLanguage));
                    if (editLanguage == null)
                    {
                        _log.Error($"Source language '{sourceLanguage}' is not part of the project supported languages.");
                        // An unsupported source language ends the method after logging, without
                        // exporting and without throwing.
                        return;
                    }
                }
                else // if no language is set, take the project's editing language
                {
                    editLanguage = languageSettings.EditingLanguage;
                }
                

                // Target languages are all-or-nothing: one name the project does not support
                // aborts the export before anything is written. An empty list is passed on as an
                // empty set of export languages.
                if (targetLanguages != null)
                {   // only take the specified language
                    exportLanguages = [];
                    foreach (string targetLanguage in targetLanguages)
                    {
                        Language? exportLanguage = languageSettings.Languages.Find(System.Globalization.CultureInfo.GetCultureInfo(targetLanguage));
                        if (exportLanguage == null)
                        {
                            _log.Error($"Target language '{targetLanguage}' is not part of the project supported languages.");
                            return;
                        }

                        exportLanguages.Add(exportLanguage);
                    }
                }
                else
                {   // take all the active languages
                    // With no target list, every active project language is exported.
                    exportLanguages = languageSettings.ActiveLanguages.ToList();
                }


                   
                // Only this library type is passed as the object to export.
                instances.Add(this._libraryType);

                var exportFile = new FileInfo(exportFilePath);
                project.ProjectLibrary.ExportLibraryTexts(exportFile, editLanguage, exportLanguages, instances);
                
                // The existence check only affects logging: a missing file produces a warning, not
                // an exception.
                if (File.Exists(exportFilePath))
                {
                    _log.Debug($"Successfully exported project texts to '{exportFile.FullName}'.");
                }
                else
                {
                    _log.Warn($"Export operation completed, but file '{exportFile.FullName}' does not exist.");
                }

                _log.Debug($"Library text export finished for '{exportFilePath}'");
            }
            catch (Exception e) when (e is EngineeringException || e is NonRecoverableException)
            {
                var exception = new OpennessAccessException(e.Message?.Trim());
                _log.Error("", exception);
                throw exception;
            }
        }
    }
}
