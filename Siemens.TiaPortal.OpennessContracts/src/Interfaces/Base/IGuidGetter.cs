/*
 * Declares a type identifier and a type-version identifier as strings, plus a library-type flag.
 */
namespace Siemens.TiaPortal.OpennessContracts.Interfaces.Base
{
    public interface IGuidGetter
    {
        string GetTypeGuid();

        string GetTypeVersionGuid();

        bool IsLibraryType();
    }
}
