/*
 * Defines the enumerations shared across the Openness contracts, plus extension methods that turn
 * an ApiLevel into a System.Version or a display string. Several enums give one value more than
 * one name, so these aliases compare equal and cannot be told apart once stored. Where a member is
 * 0, a field or variable that is never assigned takes that member, which decides what an unset
 * value means.
 */
using System;

namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    /// <summary>
    /// Manual is 0, so an AssignmentOfBlockNumbers whose ManagementMode is never set reads as
    /// Manual.
    /// </summary>
    public enum BlockNumbersManagementMode
    {
        Manual = 0,
        Automatic = 1
    }

    public enum CleanUpMode
    {
        PreserveDefaultVersionOfUnusedTypes = 0,
        DeleteUnusedTypes = 1
    }

    public enum ConflictMode
    {
        /// <summary>
        /// Unknown is 0 here, as in DeleteMode and UpdateMode, so an unset value stays distinct
        /// from every real choice.
        /// </summary>
        Unknown = 0,
        Fail = 1,
        Skip = 2,
        Override = 3,
        Generate = 4,
        Merge = 5,
        No = 6
    }

    /// <summary>
    /// Values run from 0 to 17 without gaps and are not bit flags, so combining them with | gives
    /// an unrelated member: Local | Global is 8 | 9 = 9, which is just Global.
    /// </summary>
    public enum CrossReferenceFilter
    {
        AllObjects = 0,
        ObjectsWithReferences = 1,
        ObjectsWithoutReferences = 2,
        UnusedObjects = 3,
        None = 4,
        ExcludeTags = 5,
        ExcludeSystemConstants = 6,
        ForUiDisplayedText = 7,
        Local = 8,
        Global = 9,
        Direct = 10,
        All = 11,
        IncomingOnly = 12,
        OutgoingOnly = 13,
        InstancesOnly = 14,
        LibraryDependenciesOnly = 15,
        SoftwareUnitsOnly = 16,
        Unfiltered = 17
    }

    public enum DeleteMode
    {
        Unknown = 0,
        Scoped = 1,
        Global = 2,
        No = 3,
        Yes = 4,
        OnlyUserVersions = 5
    }

    public enum DependenciesMode
    {
        DoNotAutomaticallyCreateOrReleaseDependencies = 0,
        AutomaticallyCreateOrReleaseDependenciesIfRequired = 1
    }

    public enum DeviceType
    {
        /// <summary>
        /// PLC, not Unknown, is 0, so an unassigned DeviceType reads as PLC.
        /// </summary>
        PLC = 0,
        HMI = 1,
        Unknown = 2
    }

    public enum ExportFormats
    {
        SimaticML = 0,
        ExternalSource = 1,
        SimaticSD = 2
    }

    public enum ExportOptions
    {
        /// <summary>
        /// WithDefaults is 0 while None is 1, so the default value of this enum is WithDefaults
        /// rather than None.
        /// </summary>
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
        Unified = 1,
        /// <summary>
        /// Default, HmiClassic and ClassicHmi all equal Comfort (0), and the Unified aliases all
        /// equal 1; converting a value back to a name cannot tell which alias was written.
        /// </summary>
        Default = Comfort,
        HmiClassic = Comfort,
        ClassicHmi = Comfort,
        HmiUnified = Unified,
        UnifiedHmi = Unified
    }

    public enum LibraryExportOptions
    {
        None = 0,
        Force = 1,
        IgnoreUnitSpecificDependencies = 2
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
        OpcuaServerSource = 0,
        OpcuaServerObject = 1
    }

    public enum PortalMode
    {
        WithUserInterface = 0,
        WithoutUserInterface = 1,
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
        Error = 20,
        InvalidArgument = 30,
        /// <summary>
        /// The aliases share numeric codes, for example LibraryTextImportFail equals Error (20), so
        /// a switch over ReturnCode can list only one name per value.
        /// </summary>
        Warnings = Warning,
        LibraryTextImportSuccess = Success,
        LibraryTextImportWarning = Warning,
        LibraryTextImportFail = Error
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
        Local = 0,

        /// <summary>
        /// Global only user
        /// </summary>
        Global = 1
    }

    public enum UnitRelationType
    {
        Uses = 0,
        UsedBy = 1,
        Isolated = 2
    }

    public enum UpdateMode
    {
        Unknown = 0,
        Copy = 1,
        Update = 2,
        CopyAndUpdate = 3,
        Force = 4,
        ForceOnlyLibraryLinks = 5,
        No = 6
    }

    public static class ExtensionMethods
    {
        /// <summary>
        /// Maps an API level to its major.minor version, e.g. V15_1 becomes 15.1. None has no
        /// version and throws.
        /// </summary>
        public static Version ToVersion(this ApiLevel apiLevel)
        {
            // Each named level maps to a fixed major and minor version. None, and any cast value
            // outside the enum such as (ApiLevel)99, reach the default branch and throw. Whole
            // releases get minor 0, so V16 gives 16.0, which compares greater than the 15.1
            // returned for V15_1.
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
            // The labels drop the minor part when it is zero, so V17 yields "V17" and not "V17.0";
            // values outside the enum still throw.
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
        /// <summary>
        /// Members after None take implicit consecutive values, from V15_1 as 1 up to V21 as 7.
        /// Each new level also needs its own case in both switches above, or those methods throw
        /// for it.
        /// </summary>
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
