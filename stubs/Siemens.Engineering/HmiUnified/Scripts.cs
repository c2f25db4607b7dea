// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Unified HMI script modules (document "<module>.hmi.yml").
using System.IO;
using System.Linq;

namespace Siemens.Engineering.HmiUnified.Scripts
{
    public class HmiScriptModule : EngineeringObject
    {
        internal HmiScriptModule()
        {
        }

        public string Name => NameValue;

        /// <summary>Writes the module to "&lt;directory&gt;/&lt;name&gt;.hmi.yml".</summary>
        public void Export(DirectoryInfo directory)
        {
            UnifiedDocuments.Write(Path.Combine(directory.FullName, Name + UnifiedDocuments.Extension), HmiScriptModuleComposition.Kind, new[] { this });
        }
    }

    public class HmiScriptModuleComposition : Composition<HmiScriptModule>
    {
        internal const string Kind = "HmiScriptModules";

        internal HmiScriptModuleComposition()
        {
        }

        /// <summary>Creates or updates, by name, the modules of every script module document of the directory.</summary>
        public void Import(DirectoryInfo directory)
        {
            if (!directory.Exists)
            {
                throw new EngineeringException($"The directory '{directory.FullName}' does not exist.");
            }
            var documents = directory.GetFiles("*" + UnifiedDocuments.Extension)
                .Where(file => File.ReadLines(file.FullName).FirstOrDefault()?.Trim() == Kind + ":")
                .ToList();
            if (documents.Count == 0)
            {
                throw new EngineeringException($"The directory '{directory.FullName}' holds no script module document.");
            }
            foreach (var document in documents)
            {
                UnifiedDocuments.Fill(this, UnifiedDocuments.Read(document.FullName, Kind));
            }
        }
    }
}
