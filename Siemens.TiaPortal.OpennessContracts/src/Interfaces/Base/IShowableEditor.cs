/*
 * Declares a single parameterless method, ShowInEditor, that returns nothing.
 */
namespace Siemens.TiaPortal.OpennessContracts.Interfaces.Base
{
    public interface IShowableEditor
    {
        void ShowInEditor();
    }
}
