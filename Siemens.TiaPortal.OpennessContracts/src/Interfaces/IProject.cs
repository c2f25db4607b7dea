/*
 * Contract for an open project. It covers save, close, save-as and archive, CAx import and export,
 * editor and generator commands, and access to PLCs, HMIs, tests, rule sets and the project
 * library. It also imports and exports user-management and password-policy data, runs transactions
 * and commits server sessions.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IProject : IBaseScripting, IGetProperties
    {
        IPortal GetPortal();


        void Save();

        void Close();


        void SetSimulationSupport(
            bool value
            );

        /// <summary>
        /// Archive and SaveAs return strings, while the CAx import and export return bools.
        /// </summary>
        string Archive(
            string targetDirectoryPath,
            string archiveName,
            bool deleteExistingArchive
            );

        string SaveAs(
            string targetDirectoryPath,
            string projectName
            );

        bool ExportCaxData(
            string exportFilePath,
            string logFilePath
            );

        bool ImportCaxData(
            string importFilePath,
            string logFilePath
            );


        void OpenTopologyEditor();

        void OpenNetworkEditor();

        void WebBlockGenerate();

        void UpgradeHardware(
            bool fullUpgrade
            );

        void SiVArcFunctionGenerate();

        void UpdateModuleDescription();


        /// <summary>
        /// Devices, tests and rule sets come back as read-only lists; the project library comes
        /// back as a single IProjectLibrary.
        /// </summary>
        IReadOnlyList<IPlc> GetPlcs();

        IReadOnlyList<IHmi> GetHmis();

        IReadOnlyList<IApplicationTest> GetApplicationTests();

        IReadOnlyList<ISystemTest> GetSystemTests();

        IReadOnlyList<IRuleSet> GetRuleSets();


        IProjectLibrary GetProjectLibrary();

        void SetVirtualPlcSupport(
            bool value
            );

        /// <summary>
        /// Takes both a secret and the name of an environment variable, and returns a ReturnCode,
        /// unlike the void ExportUmacUmcConfig and the password-policy methods.
        /// </summary>
        ReturnCode ImportUmacUmcConfig(
            string importFilePath,
            string secret,
            string secretEnvValueName
            );


        void ExportUmacUmcConfig(
            string exportFilePath
            );

        void ExportPasswordPolicy(
            string exportFilePath
            );

        void ImportPasswordPolicy(
            string importFilePath
            );


        void Delete();

        /// <summary>
        /// The transaction methods take an undo text and a dialog text on start, a new dialog text
        /// on update and a rollback flag on end.
        /// </summary>
        void StartTransaction(
            string undoText,
            string dialogText
            );

        void EndTransaction(
            bool rollback
            );

        void UpdateTransaction(
            string dialogText
            );


        bool IsLocalSession();

        /// <summary>
        /// Takes a commit message and returns an int; IsLocalSession gives a bool.
        /// </summary>
        int CommitAndClose(
            string commitMessage
            );
    }
}
