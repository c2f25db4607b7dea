/*
 * Named value type: name, namespace, and export to a directory with no format or option arguments.
 */
namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    public interface INamedValueType
    {
        string GetName();

        string GetNamespace();

        void Export(string targetDirectoryPath,
            bool keepFolderStructure
            );
    }
}
