/*
 * Product entry with a name, release and version, all returned as strings.
 */
namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IProduct
    {
        string GetName();

        string GetRelease();

        string GetVersion();
    }
}
