using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Opened global library with type lookup, update of library or project types, archiving and
    /// folder management.
    /// </summary>
    public interface IGlobalLibrary : IBaseScripting, IGetProperties
    {
        /// <summary>
        ///     Gets the name of the global library.
        /// </summary>
        /// <returns> The name of the global library. </returns>
        string GetName();

        /// <summary>
        ///     Gets the author of the global library.
        /// </summary>
        /// <returns> The author of the global library. </returns>
        string GetAuthor();

        /// <summary>
        ///     Gets a value indicating whether the global library is modified.
        /// </summary>
        /// <returns> <c>true</c> if the library is modified, otherwise <c>false</c>. </returns>
        bool IsModified();

        /// <summary>
        ///     Gets a value indicating whether the global library is read-only.
        /// </summary>
        /// <returns> <c>true</c> if the library is read-only, otherwise <c>false</c>. </returns>
        bool IsReadOnly();

        /// <summary>
        ///     Gets the path of the global library.
        /// </summary>
        /// <returns> The path of the global library. </returns>
        FileInfo GetPath();

        /// <summary>
        ///     Gets the types of the global library.
        /// </summary>
        /// <returns> <c>reaydonly</c> enumeration of types. </returns>
        IReadOnlyList<ILibraryType> GetTypes();

        /// <summary>
        ///     Find library type.
        /// </summary>
        /// <param name="name"> The name of library type. </param>
        /// <returns> <see cref="ILibraryType" />The library type object if found, otherise <c>null</c>. </returns>
        ILibraryType FindLibraryType(string name);

        /// <summary>
        ///     Updates types stored in global library based on the specified parameters.
        /// </summary>
        /// <param name="typeGuids"> Array of type names whose contained instances shall be updated. </param>
        /// <param name="libraryName">
        ///     The brary name of the types whose types contained in project shall be updated
        ///     automatically.
        /// </param>
        /// <param name="updateMode"> Defines how to modify the version of the local type </param>
        /// <param name="deleteMode"> The delete mode. </param>
        /// <param name="conflictMode">
        ///     Completely replaces any existing local interface during the update. Local changes will be
        ///     overwritten.
        /// </param>
        /// <exception>
        ///     COMException (with specific HResult)
        ///     When:
        ///     IceRequestTimeout: Optimized internal type updating process has a limited time span (approximately 10 seconds),
        ///     19095
        /// </exception>
        void UpdateLibrary(List<string> typeGuids, string libraryName, UpdateMode updateMode, DeleteMode deleteMode,
            ConflictMode conflictMode);

        /// <summary>
        ///     Updates types stored in project based on the specified parameters.
        /// </summary>
        /// <param name="updateMode"> Defines how to modify the version of the local type </param>
        /// <param name="deleteMode"> The delete mode. </param>
        /// <param name="conflictMode">
        ///     Completely replaces any existing local interface during the update. Local changes will be
        ///     overwritten.
        /// </param>
        /// <param name="typeGuids"> Array of type names whose contained instances shall be updated. </param>
        /// <exception>
        ///     COMException (with specific HResult)
        ///     When:
        ///     IceRequestTimeout: Optimized internal type updating process has a limited time span (approximately 10 seconds),
        ///     19095
        /// </exception>
        void UpdateProject(UpdateMode updateMode, DeleteMode deleteMode, ConflictMode conflictMode,
            [Optional] List<string> typeGuids);

        /// <summary>
        /// Aligns project paths, names or both with the library; when typeGuids is omitted no
        /// specific types are named.
        /// </summary>
        void HarmonizeProject(LibraryHarmonizeOptions harmonizeOptions, [Optional] List<string> typeGuids);

        /// <summary>
        ///     Saves this instance.
        /// </summary>
        void Save();

        /// <summary>
        ///     Archives library to specified file.
        /// </summary>
        /// <param name="targetDirectoryPath"> The target directory path. </param>
        /// <param name="archiveName"> The name of the archive file. </param>
        /// <param name="deleteExistingArchive"> The delete existing archive file. </param>
        void Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive);

        /// <summary>
        ///     Closes the global library.
        /// </summary>
        void CloseGlobalLibrary();

        /// <summary>
        ///     Creates the folder.
        /// </summary>
        /// <param name="folderPath"> The folder path. </param>
        void CreateFolder(string folderPath);

        /// <summary>
        ///     Deletes the folder.
        /// </summary>
        /// <param name="folderPath"> The folder path. </param>
        void DeleteFolder(string folderPath);

        /// <summary>
        ///     Cleans up the folder of currently unused global library objects from global library.
        /// </summary>
        /// <param name="folderPath"> The folder path. </param>
        void CleanUp(string folderPath);
    }
}
