/*
 * Entry-point contract: a disposable handle on a portal process. It opens, copies, retrieves or
 * creates projects and global libraries, manages project servers and ends the session through
 * ClosePortal or Detach. As an IDisposable it fits a using block; the interface leaves it to the
 * implementation whether Dispose closes or detaches.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IPortal : System.IDisposable
    {
        int GetProcessId();

        /// <summary>
        /// serverProjectView defaults to false, so a plain call passes only the path.
        /// </summary>
        IProject OpenProject(
            string projectFilePath,
            bool serverProjectView = false
            );

        /// <summary>
        /// Each copy, retrieve and create variant takes a delete-existing flag with no default, so
        /// callers must choose it explicitly.
        /// </summary>
        IProject OpenProjectWithCopy(
            string projectFilePath,
            string targetDirectoryPath,
            bool deleteExistingProject
            );

        IProject RetrieveArchive(
            string targetDirectoryPath,
            string archiveFilePath,
            bool deleteExistingProject
            );

        IProject CreateProject(
            string targetDirectoryPath,
            string projectName,
            bool deleteExistingProject
            );

        /// <summary>
        /// Returns an IProject without any path argument, unlike the open and create methods.
        /// </summary>
        IProject GetProject();

        IReadOnlyList<IGlobalLibraryInfo> GetGlobalLibraryInfos();

        IGlobalLibrary GetGlobalLibrary(
            string name
            );

        IGlobalLibrary OpenGlobalLibrary(
            string path
            );

        IGlobalLibrary OpenGlobalLibraryWithCopy(
            string libraryFilePath,
            string targetDirectoryPath,
            bool deleteExistingProject
            );

        IGlobalLibrary RetrieveArchiveLibrary(
            string targetDirectoryPath,
            string archiveFilePath,
            bool deleteExistingProject
            );

        IGlobalLibrary CreateGlobalLibrary(
            string targetDirectoryPath,
            string libraryName,
            bool deleteExistingLibrary
            );

        void ClosePortal();

        void ShowOnlineFingerPrints(
            string mode,
            string pcInterface,
            string ipAddress
            );


        /// <summary>
        /// Project servers are listed by a server identifier string and added by url and name, and
        /// both return IProjectServer.
        /// </summary>
        IReadOnlyList<IProjectServer> GetProjectServers(
            string serverIdentifier
            );

        IProjectServer AddProjectServer(
            string url,
            string name
            );


        void SetUpgraderLog(
            string projectName
            );


        /// <summary>
        /// This method will leave TiaPortal open after your code is done
        /// </summary>
        void Detach();
    }
}
