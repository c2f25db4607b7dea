/*
 * Library type contract: name, author, Guid, comment and full and relative paths, plus its
 * versions, either listed or looked up by a version-number string.
 */
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface ILibraryType : IBaseScripting,
        IGetProperties
    {
        string GetName();

        string GetAuthor();

        /// <summary>
        /// Returns System.Guid, while IGuidGetter gives its identifiers as strings.
        /// </summary>
        System.Guid GetGuid();

        IReadOnlyList<ILibraryTypeVersion> GetVersions();

        ILibraryTypeVersion FindVersion(
            string versionNumber
            );

        string GetFullPath();

        string GetRelativePath();

        string GetComment();
    }
}
