// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Unified HMI connections.
namespace Siemens.Engineering.HmiUnified.HmiConnections
{
    public class HmiConnection : EngineeringObject
    {
        internal HmiConnection()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();
    }

    public class HmiConnectionComposition : Composition<HmiConnection>
    {
        internal HmiConnectionComposition()
        {
        }
    }
}
