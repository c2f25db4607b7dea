/*
 * Contract for one version of a library type. It exposes metadata (author, Guid, version number,
 * modified date, state and comment) and a link back to its ILibraryType. It can look up instances
 * per device and instantiate into a device, software unit and folder. Export and the Edit,
 * Release, Discard and SetAsDefault operations complete it.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface ILibraryTypeVersion : IBaseScripting, IGetProperties
    {
        string GetAuthor();

        Guid GetGuid();

        /// <summary>
        /// Returns System.Version, while Release takes the new version as a plain string.
        /// </summary>
        Version GetVersionNumber();

        DateTime GetModifiedDate();

        LibraryTypeVersionState GetState();

        ILibraryType GetTypeObject();

        /// <summary>
        /// Takes only a device name and returns instances as IPlcDataBase items, so callers reach
        /// name, paths and export through that contract.
        /// </summary>
        IReadOnlyList<IPlcDataBase> FindInstances(
            string deviceName
            );

        IReadOnlyList<string> GetSupportedExportFormat();

        void Instantiate(
            string deviceName,
            string softwareUnitName,
            string folderPath
            );

        /// <summary>
        /// The format is a string here, whereas IPlcDataBase.Export takes the GeneralExportFormats enum.
        /// keepFolderStructure defaults to false.
        /// </summary>
        void Export(
            string targetDirectoryPath,
            string format,
            LibraryExportOptions libraryExportOptions,
            bool keepFolderStructure = false
            );

        /// <summary>
        /// Edit returns an ILibraryTypeVersion for the given device. Release and Discard take no
        /// target argument, so they act on the version they are called on.
        /// </summary>
        ILibraryTypeVersion Edit(
            string deviceName
            );

        void Release(
            LibraryDependenciesMode mode,
            string version,
            string author,
            string comment
            );

        void Discard();

        void SetAsDefault();

        string GetComment();
    }
}
