/*
 * Names the kinds of data an item can be classed as.
 */
namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Values are implicit, from Udt as 0 to OtherDb as 7, so reordering members renumbers them.
    /// </summary>
    public enum EnumType
    {
        Udt,
        GlobalDb,
        InstanceDb,
        Fc,
        Fb,
        Ob,
        TagTable,
        OtherDb
    }
}
