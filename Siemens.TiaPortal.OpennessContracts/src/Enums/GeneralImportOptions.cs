/*
 * Four import choices numbered 0 to 3; the default value is Ignore.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum GeneralImportOptions
    {
        Ignore,
        Override,
        Append,
        SkipExisting
    }
}
