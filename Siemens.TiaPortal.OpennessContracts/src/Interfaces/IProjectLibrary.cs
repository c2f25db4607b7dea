/*
 * Project library contract: cleanup, listing and looking up types, updating the library and the
 * project, harmonization, import into a device and software unit, and creating and deleting
 * folders.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IProjectLibrary
    {
        void CleanUp(
            LibraryCleanUpMode mode,
            string folderPath
            );

        

        IReadOnlyList<ILibraryType> GetTypes();

        ILibraryType FindLibraryType(
            string name
            );



        /// <summary>
        /// Every parameter has a default: null typeGuids, library name "MyLibrary",
        /// UpdateMode.Update, DeleteMode.Scoped and ConflictMode.Fail. A bare call uses all of
        /// them.
        /// </summary>
        void UpdateLibrary(
            List<string> typeGuids = null,
            string libraryName = "MyLibrary",
            UpdateMode updateMode = UpdateMode.Update,
            DeleteMode deleteMode = DeleteMode.Scoped,
            ConflictMode conflictMode = ConflictMode.Fail
            );

        /// <summary>
        /// typeGuids is an optional list of strings that defaults to null, as in UpdateLibrary and
        /// HarmonizeProject.
        /// </summary>
        void UpdateProject(
            DeleteMode deleteMode,
            List<string> typeGuids = null
            );

        void HarmonizeProject(
            LibraryHarmonizeOptions harmonizeOptions,
            List<string> typeGuids = null
            );


        /// <summary>
        /// Takes five strings with no defaults: the import root plus the device, software unit, PLC
        /// group path and library folder targets.
        /// </summary>
        void Import(
            string importRootDirectory,
            string deviceName,
            string softwareUnitName,
            string plcGroupPath,
            string libraryFolderPath
            );


        void CreateFolder(
            string folderPath
            );

        void DeleteFolder(
            string folderPath
            );
    }
}
