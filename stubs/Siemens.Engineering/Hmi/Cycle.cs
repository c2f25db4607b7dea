// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Comfort HMI cycles.
using System.IO;

namespace Siemens.Engineering.Hmi.Cycle
{
    public class Cycle : EngineeringObject
    {
        internal Cycle()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();

        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    public class CycleComposition : Composition<Cycle>
    {
        internal CycleComposition()
        {
        }

        public void Import(FileInfo path, ImportOptions options) => HmiDocuments.Import(this, path, options);
    }
}
