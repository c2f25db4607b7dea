// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Comfort HMI text lists and graphic lists.
using System.IO;

namespace Siemens.Engineering.Hmi.TextGraphicList
{
    public class TextList : EngineeringObject
    {
        internal TextList()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();

        /// <summary>
        /// The options argument is ignored and an existing file is overwritten, unlike the real
        /// SimaticML export, which fails on an existing file.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    public class TextListComposition : Composition<TextList>
    {
        internal TextListComposition()
        {
        }

        public void Import(FileInfo path, ImportOptions options) => HmiDocuments.Import(this, path, options);
    }

    public class GraphicList : EngineeringObject
    {
        internal GraphicList()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();

        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    public class GraphicListComposition : Composition<GraphicList>
    {
        internal GraphicListComposition()
        {
        }

        public void Import(FileInfo path, ImportOptions options) => HmiDocuments.Import(this, path, options);
    }
}
