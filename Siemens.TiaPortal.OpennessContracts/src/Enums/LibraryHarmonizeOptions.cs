/*
 * Six harmonize choices numbered 0 to 5; the default value is ExactlyAsLibrary.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum LibraryHarmonizeOptions
    {
        ExactlyAsLibrary,
        ImproveOnly,
        AddOnly,
        AddNewOutdated,
        OutdatedVersion,
        OutdatedNotVersioned
    }
}
