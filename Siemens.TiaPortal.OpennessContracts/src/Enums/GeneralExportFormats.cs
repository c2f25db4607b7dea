/*
 * Three export formats plus three aliases sharing their numbers, so UserXML equals SimaticML (0).
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum GeneralExportFormats
    {
        SimaticML,
        ExternalSource,
        SimaticSD,
        UserXML = SimaticML,
        SCL = ExternalSource,
        SourceAndXML = SimaticSD
    }
}
