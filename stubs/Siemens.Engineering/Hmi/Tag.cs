// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Comfort HMI tags: tag tables, tags and the tag folders.
using System.IO;
using Siemens.Engineering.Library.MasterCopies;

namespace Siemens.Engineering.Hmi.Tag
{
    public class TagTable : EngineeringObject, IMasterCopySource
    {
        internal TagTable()
        {
        }

        public string Name => NameValue;

        public TagComposition Tags => Composition<TagComposition>("Tags");

        public void Delete() => RemoveFromParent();

        /// <summary>
        /// The options argument is ignored: this stub writes plain XML and overwrites an existing
        /// file, while the real export writes SimaticML shaped by the ExportOptions and fails when
        /// the file exists.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    public class TagTableComposition : Composition<TagTable>
    {
        internal TagTableComposition()
        {
        }

        public TagTable CreateFrom(MasterCopy masterCopy) => HmiDocuments.CreateFrom(this, masterCopy);

        public void Import(FileInfo path, ImportOptions options) => HmiDocuments.Import(this, path, options);
    }

    public class Tag : EngineeringObject, IMasterCopySource
    {
        internal Tag()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();

        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    public class TagComposition : Composition<Tag>
    {
        internal TagComposition()
        {
        }

        public Tag CreateFrom(MasterCopy masterCopy) => HmiDocuments.CreateFrom(this, masterCopy);
    }

    public abstract class TagFolder : EngineeringObject
    {
        internal TagFolder()
        {
        }

        public TagTableComposition TagTables => Composition<TagTableComposition>("TagTables");

        public TagUserFolderComposition Folders => Composition<TagUserFolderComposition>("Folders");
    }

    /// <summary>The root tag folder of an HMI target.</summary>
    public class TagSystemFolder : TagFolder
    {
        internal TagSystemFolder()
        {
            NameValue = "HMI tags";
        }

        public string Name => NameValue;
    }

    public class TagUserFolder : TagFolder
    {
        internal TagUserFolder()
        {
        }

        public string Name => NameValue;
    }

    public class TagUserFolderComposition : Composition<TagUserFolder>
    {
        internal TagUserFolderComposition()
        {
        }

        public TagUserFolder Create(string name) => CreateItem<TagUserFolder>(name);
    }
}
