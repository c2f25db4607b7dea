using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// A master copy from a library that can be copied into a device's software.
    /// </summary>
    public interface IMasterCopy : IBaseScripting, IGetProperties
    {
        string GetName();
        string GetAuthor();
        DateTime GetCreationDate();
        string GetContentName();
        string GetContentType();

        /// <summary>
        /// Instantiates the master copy in the target software.
        /// </summary>
        /// <param name="deviceName">The target device name there the software will be created.</param>
        /// <param name="softwareUnitName">The target software unit name there the software will be created.</param>
        /// <param name="folderPath">The target folder where the software (plc software) will be created.</param>
        void Instantiate(string deviceName, string softwareUnitName, string folderPath);
    }
}
