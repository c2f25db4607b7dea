/*
 * Contract for an HMI device. Besides the IBaseScripting members, it gives the name and HMI type,
 * opens the device editor and compiles software and hardware into IExecutionResult values. It has
 * getters for tag tables, screens, text lists, alarms, alarm classes, connections, cycles, scripts
 * and graphic lists. A matching set of Import methods reads from a root directory under
 * GeneralImportOptions. The folder-aware getters take a folderPath that defaults to an empty
 * string.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
    {
    public interface IHmi : IBaseScripting,
        IGetProperties
        {
        string GetName();

        string GetHmiType();


        void OpenDeviceEditor();

        IExecutionResult CompileSoftware();

        IExecutionResult CompileHardware();

        void UpgradeHardware(bool fullUpgrade);



        IReadOnlyList<IHmiTagTable> GetHmiTagTables( string folderPath = "" );

        IReadOnlyList<IHmiScreen> GetScreens(
            string folderPath = ""
            );

        /// <summary>
        /// slideInName defaults to null rather than to an empty string, unlike the folder-path
        /// getters.
        /// </summary>
        IReadOnlyList<IHmiScreen> GetSlideInScreens(
            string slideInName = null
            );

        /// <summary>
        /// Global screen elements and the screen overview come back as single IHmiScreen objects,
        /// not as lists.
        /// </summary>
        IHmiScreen GetGlobalScreenElements();

        IHmiScreen GetScreenOverview();

        IReadOnlyList<IHmiTextList> GetTextLists();

        IReadOnlyList<IHmiAlarm> GetAlarms();

        IReadOnlyList<IHmiAlarmClass> GetAlarmClasses();

        IReadOnlyList<IHmiConnection> GetConnections();

        IReadOnlyList<IHmiCycle> GetCycles();

        IReadOnlyList<IHmiScript> GetScripts( string folderPath = "" );

        IReadOnlyList<IHmiGraphicList> GetGraphicLists();

        /// <summary>
        /// Tags, scripts and the screen, popup and template imports take a targetFolderPath.
        /// Connections, cycles, text lists, graphic lists and slide-in screens import without one.
        /// </summary>
        void ImportHmiTags(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions);

        void ImportHmiConnections(string importRootDirectory, GeneralImportOptions importOptions);

        void ImportHmiCycles(string importRootDirectory, GeneralImportOptions importOptions);

        void ImportHmiScripts(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions);

        void ImportHmiTextLists(string importRootDirectory, GeneralImportOptions importOptions);

        void ImportHmiGraphicLists(string importRootDirectory, GeneralImportOptions importOptions);

        void ImportHmiScreens(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions);

        void ImportHmiPopupScreens(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions);

        void ImportHmiTemplateScreens(string importRootDirectory, string targetFolderPath, GeneralImportOptions importOptions);

        void ImportHmiSlideInScreens(string importRootDirectory, GeneralImportOptions importOptions);

        /// <summary>
        /// These two imports take a single file path instead of a root directory.
        /// </summary>
        void ImportGlobalElements(string file, GeneralImportOptions importOptions);

        void ImportScreenOverview(string file, GeneralImportOptions importOptions);
        }
    }
