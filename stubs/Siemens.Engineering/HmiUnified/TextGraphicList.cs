// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Unified HMI text lists (document "<name>.hmi.yml").
using System.IO;

namespace Siemens.Engineering.HmiUnified.TextGraphicList
{
    public class HmiTextList : EngineeringObject
    {
        internal HmiTextList()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();
    }

    public class HmiTextListComposition : Composition<HmiTextList>
    {
        internal const string Kind = "HmiTextLists";

        internal HmiTextListComposition()
        {
        }

        /// <summary>Writes the text list of the given name to "&lt;directory&gt;/&lt;name&gt;.hmi.yml".</summary>
        public void Export(DirectoryInfo directory, string fileNameWithoutExtension)
        {
            var textList = Find(fileNameWithoutExtension)
                ?? throw new EngineeringException($"There is no text list '{fileNameWithoutExtension}'.");
            UnifiedDocuments.Write(Path.Combine(directory.FullName, fileNameWithoutExtension + UnifiedDocuments.Extension), Kind, new[] { textList });
        }

        /// <summary>Reads "&lt;name&gt;.hmi.yml" (or "&lt;name&gt;.yml", the name taken from such a file) and creates or updates its text lists.</summary>
        public void Import(DirectoryInfo directory, string fileNameWithoutExtension)
        {
            var path = Path.Combine(directory.FullName, fileNameWithoutExtension + UnifiedDocuments.Extension);
            if (!File.Exists(path))
            {
                path = Path.Combine(directory.FullName, fileNameWithoutExtension + ".yml");
            }
            UnifiedDocuments.Fill(this, UnifiedDocuments.Read(path, Kind));
        }
    }
}
