/*
 * Read-only description of an installation: software name, API level, technical and public API
 * versions as System.Version, installation path and library file path.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IPortalInfo
    {
        string SoftwareName { get; }

        ApiLevel UsedApiLevel { get; }

        System.Version TechnicalVersion { get; }

        string InstallationPath { get; }

        System.Version PublicApiVersion { get; }

        string LibraryFilePath { get; }
    }
}
