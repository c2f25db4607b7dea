// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Placeholder of the namespace Siemens.Engineering.Compiler.Messages, which the callers only import.
namespace Siemens.Engineering.Compiler.Messages
{
    /// <summary>Placeholder so that the namespace exists; the callers use no type of it.</summary>
    public sealed class MessagesPlaceholder
    {
        private MessagesPlaceholder()
        {
        }
    }
}
