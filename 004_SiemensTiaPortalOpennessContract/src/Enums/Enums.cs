using System;

namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum BlockNumbersManagementMode
    {
        FixedRange = 0,
        FSystemManaged = 1
    }

    public enum CleanUpMode
    {
        PreserveDefaultVersionOfUnusedTypes = 0,
        DeleteUnusedTypes = 1
    }

    public enum ConflictMode
    {
        None = 0,
        CancelIfStructureConflicts = 1,
        RetainStructure = 2,
        UpdateStructure = 3
    }

    public enum CrossReferenceFilter
    {
        AllObjects = 0,
        ObjectsWithReferences = 1,
        ObjectsWithoutReferences = 2,
        UnusedObjects = 3
    }

    public enum DeleteMode
    {
        None = 0,
        AutomaticallyDelete = 1,
        DoNotDelete = 2
    }

    public enum DependenciesMode
    {
        DoNotAutomaticallyCreateOrReleaseDependencies = 0,
        AutomaticallyCreateOrReleaseDependenciesIfRequired = 1
    }

    public enum DeviceType
    {
        PLC = 0,
        HMI = 1,
        Device = 2
    }

    public enum ExportFormats
    {
        SimaticML = 0,
        ExternalSource = 1,
        SimaticSD = 2
    }

    public enum ExportOptions
    {
        WithDefaults = 0,
        None = 1,
        WithReadOnly = 2
    }

    public enum HarmonizeOptions
    {
        HarmonizePathsAndNames = 0,
        HarmonizePaths = 1,
        HarmonizeNames = 2
    }

    public enum HmiType
    {
        Comfort = 0,
        Unified = 1
    }

    public enum LibraryExportOptions
    {
        None = 0,
        WithLibraryVersionInfoFile = 1,
        OnlyLibraryVersionInfoFile = 2
    }

    public enum LibraryTypeOrFolder
    {
        LibraryType = 0,
        LibraryTypeFolder = 1
    }

    public enum LibraryTypeVersionState
    {
        Commited = 0,
        InWork = 1
    }

    public enum OpcuaServerInterfaces
    {
        StandardSIMATIC = 0,
        UserDefined = 1
    }

    public enum PortalMode
    {
        WithGraphicalUserInterface = 0,
        WithoutGraphicalUserInterface = 1,
        AnyUserInterface = 2
    }

    /// <summary>
    /// Values are spaced by 10, e.g. Warning is 10 and Error is 20, presumably so they can serve as
    /// process exit codes.
    /// </summary>
    public enum ReturnCode
    {
        Success = 0,
        Warning = 10,
        Error = 20
    }

    public enum TestExecutionMode
    {
        SystemManagedPLCSIMInstance = 0,
        ExternallyManagedPLCSIMInstance = 1
    }

    public enum UmacUserMode
    {
        /// <summary>
        /// Global or project specific user
        /// </summary>
        Project = 0,

        /// <summary>
        /// Global only user
        /// </summary>
        Global = 1
    }

    public enum UnitRelationType
    {
        SoftwareUnit = 0,
        NonUnitDB = 1,
        TODB = 2
    }

    public enum UpdateMode
    {
        None = 0,
        ForceSetAnyUpdatedVersionAsDefault = 1,
        NoDefaultVersionChange = 2,
        SetOnlyHigherUpdatedVersionAsDefault = 3
    }

    public static class ExtensionMethods
    {
        /// <summary>
        /// Maps an API level to its major.minor version, e.g. V15_1 becomes 15.1. None has no
        /// version and throws.
        /// </summary>
        public static Version ToVersion(this ApiLevel apiLevel)
        {
            switch (apiLevel)
            {
                case ApiLevel.V15_1:
                    return new Version(15, 1);
                case ApiLevel.V16:
                    return new Version(16, 0);
                case ApiLevel.V17:
                    return new Version(17, 0);
                case ApiLevel.V18:
                    return new Version(18, 0);
                case ApiLevel.V19:
                    return new Version(19, 0);
                case ApiLevel.V20:
                    return new Version(20, 0);
                case ApiLevel.V21:
                    return new Version(21, 0);
                default:
                    throw new ArgumentOutOfRangeException(nameof(apiLevel), apiLevel, null);
            }
        }

        /// <summary>
        /// Unlike ToVersion, None is accepted here and shown as n/a.
        /// </summary>
        public static string ToFriendlyName(this ApiLevel apiLevel)
        {
            switch (apiLevel)
            {
                case ApiLevel.V15_1:
                    return "V15.1";
                case ApiLevel.V16:
                    return "V16";
                case ApiLevel.V17:
                    return "V17";
                case ApiLevel.V18:
                    return "V18";
                case ApiLevel.V19:
                    return "V19";
                case ApiLevel.V20:
                    return "V20";
                case ApiLevel.V21:
                    return "V21";
                case ApiLevel.None:
                    return "n/a";
                default:
                    throw new ArgumentOutOfRangeException(nameof(apiLevel), apiLevel, null);
            }
        }
    }

    /// <summary>
    /// None is 0 and the rest follow in ascending order, so the values sort by release; insert new
    /// levels at the end.
    /// </summary>
    public enum ApiLevel
    {
        None = 0,
        V15_1,
        V16,
        V17,
        V18,
        V19,
        V20,
        V21
    }
}
