// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Unified HMI tags, tag tables (document "<table>.hmi.yml") and tag table groups.
using System.IO;

namespace Siemens.Engineering.HmiUnified.HmiTags
{
    public class HmiTag : EngineeringObject
    {
        internal HmiTag()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();
    }

    public class HmiTagComposition : Composition<HmiTag>
    {
        internal const string Kind = "HmiTags";

        internal HmiTagComposition()
        {
        }

        /// <summary>Writes the tags of the table to "&lt;directory&gt;/&lt;table name&gt;.hmi.yml".</summary>
        public void Export(DirectoryInfo directory)
        {
            UnifiedDocuments.Write(DocumentPath(directory), Kind, this);
        }

        /// <summary>Reads "&lt;directory&gt;/&lt;table name&gt;.hmi.yml" and creates or updates its tags by name.</summary>
        public void Import(DirectoryInfo directory)
        {
            UnifiedDocuments.Fill(this, UnifiedDocuments.Read(DocumentPath(directory), Kind));
        }

        private string DocumentPath(DirectoryInfo directory)
        {
            return Path.Combine(directory.FullName, Owner.NameValue + UnifiedDocuments.Extension);
        }
    }

    public class HmiTagTable : EngineeringObject
    {
        internal HmiTagTable()
        {
        }

        public string Name => NameValue;

        public HmiTagComposition Tags => Composition<HmiTagComposition>("Tags");

        public void Delete() => RemoveFromParent();
    }

    public class HmiTagTableComposition : Composition<HmiTagTable>
    {
        internal HmiTagTableComposition()
        {
        }

        public HmiTagTable Create(string name) => CreateItem<HmiTagTable>(name);
    }

    public class HmiTagTableGroup : EngineeringObject
    {
        internal HmiTagTableGroup()
        {
        }

        public string Name => NameValue;

        public HmiTagTableComposition TagTables => Composition<HmiTagTableComposition>("TagTables");

        public HmiTagTableGroupComposition Groups => Composition<HmiTagTableGroupComposition>("Groups");
    }

    public class HmiTagTableGroupComposition : Composition<HmiTagTableGroup>
    {
        internal HmiTagTableGroupComposition()
        {
        }

        public HmiTagTableGroup Create(string name) => CreateItem<HmiTagTableGroup>(name);
    }
}
