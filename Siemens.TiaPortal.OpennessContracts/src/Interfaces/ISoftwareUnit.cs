/*
 * Software unit contract: a named unit with compilation, and getters for tag tables, program and
 * system blocks, data types, external sources and named value types. It exports and imports its
 * configuration through a single file path. It imports blocks, tags and data types from a
 * directory under GeneralImportOptions and exports filtered cross references.
 */
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface ISoftwareUnit : IBaseScripting,
        IGetProperties
    {
        string GetName();

        IExecutionResult Compile();


        /// <summary>
        /// Unlike the IPlc getters, these take no folder path.
        /// </summary>
        IReadOnlyList<IPlcTagTable> GetPlcTagTables();

        IReadOnlyList<IProgramBlock> GetProgramBlocks();

        IReadOnlyList<ISystemBlock> GetSystemBlocks();   // always in root folder, without sub folder 

        IReadOnlyList<IUserDataType> GetUserDataTypes();

        IReadOnlyList<IExternalSource> GetExternalSources();

        IReadOnlyList<INamedValueType> GetNamedValueTypes();

        void ExportConfiguration(
            string exportFilePath
            );

        void ImportConfiguration(
            string importFilePath
            );


        /// <summary>
        /// These imports take only a root directory and options, with no target folder, unlike the
        /// ones in IPlc.
        /// </summary>
        void ImportBlocks(
            string importRootDirectory,
            GeneralImportOptions importOptions
            );

        void ImportPlcTags(
            string importRootDirectory,
            GeneralImportOptions importOptions
            );

        void ImportDataTypes(
            string importRootDirectory,
            GeneralImportOptions importOptions
            );


        void ExportCrossReferences(
            string targetDirectoryPath,
            CrossReferenceFilter filter
            );
    }
}
