/*
 * Contract for a PLC device. Besides the IBaseScripting members, it covers going online and
 * offline, downloading over a PC interface or to a memory card, and comparing with the online
 * state. It also compiles hardware and software and has getters for program objects, software
 * units and safety administration. Its Import methods read a root directory into a target folder
 * under GeneralImportOptions.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IPlc : IBaseScripting,
        IGetProperties
    {
        string GetName();

        void OpenDeviceEditor();

        string GetOnlineState();

        void GoOffline();

        string GoOnline(
            string pcInterfaceType,
            string pcInterfaceName,
            string targetInterface
            );

        /// <summary>
        /// Takes the same three interface strings as GoOnline but returns an IExecutionResult.
        /// </summary>
        IExecutionResult Download(
            string pcInterfaceType,
            string pcInterfaceName,
            string targetInterface
            );

        string DownloadToMemoryCard(
            string downloadDirectoryPath,
            bool isPlcsimAdvanced
            );

        /// <summary>
        /// Returns a bool, unlike GoOnline, which returns a string.
        /// </summary>
        bool CompareToOnline();

        bool UpdateModuleDescription();

        IExecutionResult CompileHardware();

        IExecutionResult CompileSoftware();


        /// <summary>
        /// folderPath has no default here, unlike in the IHmi getters, so every call must pass one.
        /// </summary>
        IReadOnlyList<IPlcTagTable> GetPlcTagTables(
            string folderPath
            );

        IReadOnlyList<IProgramBlock> GetProgramBlocks(
            string folderPath
            );

        IReadOnlyList<ISystemBlock> GetSystemBlocks();   // always in root folder, without sub folder 

        IReadOnlyList<IUserDataType> GetUserDataTypes(
            string folderPath
            );

        IReadOnlyList<IWatchTable> GetPlcWatchTables(
            string folderPath
            );

        IReadOnlyList<IForceTable> GetPlcForceTables();    // always in root folder, without sub folder

        IReadOnlyList<ITechnologyObject> GetTechnologyObjects(
            string folderPath
            );

        IReadOnlyList<IExternalSource> GetExternalSources(
            string folderPath
            );


        /// <summary>
        /// Software units are listed without a folder path; CreateSoftwareUnit adds one by name.
        /// </summary>
        IReadOnlyList<ISoftwareUnit> GetSoftwareUnits();

        ISafetyAdministration GetSafetyAdministration();

        void UpgradeHardware(
            bool fullUpgrade
            );


        /// <summary>
        /// Each of these imports takes the root directory to read, the folder to place items in,
        /// and GeneralImportOptions. The ISoftwareUnit imports leave out the target folder.
        /// </summary>
        void ImportBlocks(
            string importRootDirectory,
            string targetFolderPath,
            GeneralImportOptions importOptions
            );

        void ImportPlcTags(
            string importRootDirectory,
            string targetFolderPath,
            GeneralImportOptions importOptions
            );

        void ImportDataTypes(
            string importRootDirectory,
            string targetFolderPath,
            GeneralImportOptions importOptions
            );

        void ImportTechnologyObjects(
            string importRootDirectory, 
            string targetFolderPath,
            GeneralImportOptions importOptions
            );

        void ImportWatchTables(
            string importRootDirectory,
            string targetFolderPath,
            GeneralImportOptions importOptions
            );


        ISoftwareUnit CreateSoftwareUnit(
            string name
            );

        /// <summary>
        /// Takes a full output path and reports the outcome as a bool rather than as an
        /// IExecutionResult.
        /// </summary>
        bool SafetyPrint(
            string fullOutputPath
            );
    }
}
