// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the option enums of the root namespace (import/export options, open and archive modes).
using System;

namespace Siemens.Engineering
{
    [Flags]
    public enum ImportOptions
    {
        None = 0,
        Override = 1,
        SkipInactiveCultures = 2,
        ActivateInactiveCultures = 4
    }

    [Flags]
    public enum ExportOptions
    {
        None = 0,
        WithDefaults = 1,
        WithReadOnly = 2
    }

    public enum DocumentInfoOptions
    {
        None
    }

    public enum OpenMode
    {
        ReadWrite
    }

    public enum ProjectArchivationMode
    {
        Compressed,
        DiscardRestorableDataAndCompressed
    }
}
