/*
 * Named rule set that exports to a directory and reports the outcome as a bool.
 */
namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface IRuleSet
    {
        string GetName();

        bool Export(
            string targetDirectoryPath
            );
    }
}
