/*
 * Project server contract: host, port and server name, adding projects, listing server project
 * paths, and creating and deleting local sessions.
 */
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IProjectServer : IBaseScripting, 
        IGetProperties
    {
        string GetHost();

        int GetPort();

        string GetServerName();

        void PrintInfo();

        void AddProject(
            string projectFilePath
            );

        /// <summary>
        /// exclusive defaults to true, so a three-argument call asks for an exclusive session; the
        /// result is a string.
        /// </summary>
        string CreateLocalSession(
            string serverProjectPath,
            string sessionDirectory,
            string sessionName,
            bool exclusive = true
            );

        /// <summary>
        /// group defaults to null, so it may be left out.
        /// </summary>
        IReadOnlyList<string> GetServerProjectPaths(
            string group = null
            );

        void DeleteLocalSession(
            string sessionFilePath,
            string serverProjectPath
            );
    }
}
