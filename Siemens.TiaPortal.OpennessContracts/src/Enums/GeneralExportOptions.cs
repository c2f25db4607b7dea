/*
 * Three export options numbered 0 to 2; the default value is WithDefaults.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum GeneralExportOptions
    {
        WithDefaults,
        None,
        WithReadOnly
    }
}
