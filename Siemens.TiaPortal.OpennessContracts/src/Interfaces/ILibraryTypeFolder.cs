/*
 * Folder tree of library types: each folder lists its child folders and types and finds either one
 * by name. Unlike ILibraryType, it does not inherit IBaseScripting.
 */
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface ILibraryTypeFolder
    {
        string GetName();

        IReadOnlyList<ILibraryTypeFolder> GetFolders();

        IReadOnlyList<ILibraryType> GetTypes();

        ILibraryType FindLibraryType(
            string name
            );

        ILibraryTypeFolder FindFolder(
            string name
            );
    }
}
