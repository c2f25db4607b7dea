// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Comfort HMI connections.
using System.IO;

namespace Siemens.Engineering.Hmi.Communication
{
    public class Connection : EngineeringObject
    {
        internal Connection()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();

        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    public class ConnectionComposition : Composition<Connection>
    {
        internal ConnectionComposition()
        {
        }

        public void Import(FileInfo path, ImportOptions options) => HmiDocuments.Import(this, path, options);
    }
}
