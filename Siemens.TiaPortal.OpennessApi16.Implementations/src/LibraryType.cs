/*
 * Wraps one TIA Portal library type for the ILibraryType contract, returning its GUID, name,
 * author, versions, comment and folder location. Versions are wrapped as LibraryTypeVersion
 * objects, either all at once or by parsing a version string and looking it up. The location is
 * built by walking the engineering parent chain and joining folder names with forward slashes.
 * Engineering failures become a logged OpennessAccessException with the trimmed message; other
 * exceptions, such as parse errors, pass through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.Library;
using Siemens.Engineering.Library.Types;
using log4net;
using Siemens.Engineering.SW;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// Class <c>LibraryType</c> implements access to the TIA Portal library type.
    /// </summary>
    public class LibraryType : BaseScripting, ILibraryType
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.Library.Types.LibraryType _libraryType;
        private ILog _log = LogManager.GetLogger(typeof(LibraryType));

        ///<inheritdoc/>
        internal LibraryType(Siemens.Engineering.Library.Types.LibraryType libraryType) : base(libraryType, LogManager.GetLogger(typeof(LibraryType)))
        {
            // A null engineering type fails here with ArgumentNullException.
            this._libraryType = libraryType ?? throw new ArgumentNullException(nameof(libraryType));
        }
        
        [System.Security.SecurityCritical]
        public override object InitializeLifetimeService()
        {
            // Same infinite remoting lease as the library wrappers.
            return null;
        }

        /// <summary>
        /// Gets the GUID of the library type.
        /// </summary>
        /// <returns>The GUID of the library type.</returns>
        public Guid GetGuid()
        {
            try
            {
                return _libraryType.Guid;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }

        /// <summary>
        /// Gets the name of the library type.
        /// </summary>
        /// <returns>The name of the library type.</returns>
        public string GetName()
        {
            try
            {
                return _libraryType.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }

        /// <summary>
        /// Gets the author of the library type.
        /// </summary>
        /// <returns>The author of the library type.</returns>
        public string GetAuthor()
        {
            try
            {
                return _libraryType.Author;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }
        
        /// <inheritdoc />
        public IReadOnlyList<ILibraryTypeVersion> GetVersions()
        {
            // The result list is declared outside the try so it can be returned after it; a type
            // with no versions gives an empty read-only list.
            var libraryTypeVersions = new List<LibraryTypeVersion>();
            try
            {
                var tempLibraryTypeVersions = new List<Siemens.Engineering.Library.Types.LibraryTypeVersion>();
                
                // All versions are copied before any wrapper is built, so an engineering failure
                // while enumerating occurs before any LibraryTypeVersion is created.
                tempLibraryTypeVersions.AddRange(_libraryType.Versions);

                foreach (var libraryTypeVersion in tempLibraryTypeVersions)
                {
                    libraryTypeVersions.Add(new LibraryTypeVersion(libraryTypeVersion));
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
            return libraryTypeVersions.AsReadOnly();
        }

        /// <inheritdoc />
        public ILibraryTypeVersion FindVersion(string versionNumber)
        {
            try
            {
                // Version.Parse needs two to four numeric parts, such as "1.0.2"; null or
                // malformed input throws ArgumentNullException, ArgumentException or
                // FormatException, none of which are caught here.
                var version = Version.Parse(versionNumber);
                // A version that is not found yields a null return.
                var libraryTypeVersion = _libraryType.Versions.Find(version);
                return libraryTypeVersion != null ? new LibraryTypeVersion(libraryTypeVersion) : null;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }

        /// <inheritdoc />
        public string GetFullPath()
        {
            try
            {
                // Names are inserted at the front while climbing towards the root, so the
                // outermost folder ends up first.
                var parentFolderCompositionList = new List<string>();
                
                var parent = _libraryType.Parent;

                while (parent != null)
                {
                    // Each LibraryTypeFolder adds its name when it has one and the walk continues
                    // upward; a ProjectLibrary adds the literal "ProjectLibrary"; any other parent
                    // ends the walk.
                    if (parent is LibraryTypeFolder libraryTypeFolder)
                    {
                        var folderName = libraryTypeFolder.Name;
                        // For a type in folder Motors inside folder Drives, the list grows to
                        // Motors, then Drives/Motors, then takes the names of any folders above,
                        // with ProjectLibrary in front if the chain reaches a project library.
                        if (folderName != null) 
                            parentFolderCompositionList.Insert(0, folderName);
                        parent = ((IEngineeringInstance)parent).Parent;
                    }
                    else if (parent is ProjectLibrary)
                    {
                        parentFolderCompositionList.Insert(0, "ProjectLibrary");
                        parent = ((IEngineeringInstance)parent).Parent;
                    }
                    else
                    {
                        break;
                    }
                }

                // Path.Combine joins with the platform separator, and backslashes are then turned
                // into forward slashes; an empty list gives an empty string.
                return System.IO.Path.Combine(parentFolderCompositionList.ToArray()).Replace(@"\", @"/");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }

        /// <inheritdoc />
        public string GetRelativePath()
        {
            try
            {
                // Folder names come from GetParentGroupName with the user and system folder types
                // and are joined the same way as in GetFullPath.
                var parentFolderCompositionList = this.GetParentGroupName<LibraryTypeUserFolder, LibraryTypeSystemFolder>(_libraryType);
                return System.IO.Path.Combine(parentFolderCompositionList.ToArray()).Replace(@"\", @"/");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }

        /// <inheritdoc />
        public string GetComment()
        {
            try
            {
                // The language is the editing language of the project that owns this type; only
                // the comment item whose culture equals it counts, so the method returns null when
                // no item matches, even if other languages have text.
                var project = BasicHelper.GetParentProject(_libraryType);
                var editLanguage = project.LanguageSettings.EditingLanguage.Culture;
                var text = _libraryType.Comment.Items.FirstOrDefault(x => x.Language.Culture.Equals(editLanguage))?.Text;
                if (text != null) 
                    return text;
                return null;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                var accessException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", accessException);
                throw accessException;
            }
        }
    }
}
