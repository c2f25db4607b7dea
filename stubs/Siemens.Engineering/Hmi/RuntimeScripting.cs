// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Comfort HMI VB scripts and their folders.
using System.IO;
using Siemens.Engineering.Library.MasterCopies;

namespace Siemens.Engineering.Hmi.RuntimeScripting
{
    public class VBScript : EngineeringObject, IMasterCopySource
    {
        internal VBScript()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();

        /// <summary>
        /// The options argument is ignored: this stub writes a plain XML document of the object's
        /// stored values and overwrites an existing file, while the real export writes SimaticML
        /// shaped by the ExportOptions and fails when the file already exists.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    public class VBScriptComposition : Composition<VBScript>
    {
        internal VBScriptComposition()
        {
        }

        public VBScript CreateFrom(VBScriptLibraryTypeVersion libraryTypeVersion) => HmiDocuments.CreateFrom(this, libraryTypeVersion);

        public VBScript CreateFrom(MasterCopy masterCopy) => HmiDocuments.CreateFrom(this, masterCopy);

        public void Import(FileInfo path, ImportOptions options) => HmiDocuments.Import(this, path, options);
    }

    public abstract class VBScriptFolder : EngineeringObject
    {
        internal VBScriptFolder()
        {
        }

        public VBScriptComposition VBScripts => Composition<VBScriptComposition>("VBScripts");

        public VBScriptUserFolderComposition Folders => Composition<VBScriptUserFolderComposition>("Folders");
    }

    /// <summary>The root VB script folder of an HMI target.</summary>
    public class VBScriptSystemFolder : VBScriptFolder
    {
        internal VBScriptSystemFolder()
        {
        }
    }

    public class VBScriptUserFolder : VBScriptFolder
    {
        internal VBScriptUserFolder()
        {
        }

        public string Name => NameValue;
    }

    public class VBScriptUserFolderComposition : Composition<VBScriptUserFolder>
    {
        internal VBScriptUserFolderComposition()
        {
        }

        public VBScriptUserFolder Create(string name) => CreateItem<VBScriptUserFolder>(name);
    }

    public class VBScriptLibraryTypeVersion : Siemens.Engineering.Library.Types.LibraryTypeVersion
    {
        internal VBScriptLibraryTypeVersion()
        {
        }
    }
}
