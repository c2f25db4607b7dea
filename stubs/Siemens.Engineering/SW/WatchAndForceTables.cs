// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the watch and force tables and their groups.
using System;
using System.IO;

namespace Siemens.Engineering.SW.WatchAndForceTables
{
    public abstract class PlcWatchAndForceTableGroup : EngineeringObject
    {
        public PlcWatchTableComposition WatchTables => Composition<PlcWatchTableComposition>("WatchTables");

        public PlcForceTableComposition ForceTables => Composition<PlcForceTableComposition>("ForceTables");

        public PlcWatchAndForceTableUserGroupComposition Groups => Composition<PlcWatchAndForceTableUserGroupComposition>("Groups");
    }

    /// <summary>The watch and force table group of a PLC software; it has no name.</summary>
    public class PlcWatchAndForceTableSystemGroup : PlcWatchAndForceTableGroup
    {
        internal PlcWatchAndForceTableSystemGroup()
        {
        }
    }

    public class PlcWatchAndForceTableUserGroup : PlcWatchAndForceTableGroup
    {
        internal PlcWatchAndForceTableUserGroup()
        {
        }

        public string Name => NameValue;
    }

    public class PlcWatchAndForceTableUserGroupComposition : Composition<PlcWatchAndForceTableUserGroup>
    {
        internal PlcWatchAndForceTableUserGroupComposition()
        {
        }

        public PlcWatchAndForceTableUserGroup Create(string name)
        {
            return CreateItem<PlcWatchAndForceTableUserGroup>(name);
        }
    }

    public class PlcWatchTable : EngineeringObject
    {
        internal PlcWatchTable()
        {
            Attributes["IsConsistent"] = true;
        }

        public string Name => NameValue;

        public bool IsConsistent => Get<bool>("IsConsistent");

        public void Delete()
        {
            RemoveFromParent();
        }

        public void Export(FileInfo path, ExportOptions options, DocumentInfoOptions documentInfoOptions)
        {
            // The documentInfoOptions argument is ignored in this stub, so no document information
            // goes into the file; the Openness export takes it into account.
            Sw2Objects.Export(this, path, options);
        }

        public void ShowInEditor()
        {
            TiaPortal.ShowInEditor(this, "Editor");
        }

        internal override object CreateService(Type serviceType)
        {
            return Sw2Objects.CreateService(this, serviceType, false);
        }
    }

    public class PlcWatchTableComposition : Composition<PlcWatchTable>
    {
        internal PlcWatchTableComposition()
        {
        }

        public void Import(FileInfo path, ImportOptions importOptions)
        {
            Sw2Objects.Import(this, path, importOptions);
        }
    }

    public class PlcForceTable : EngineeringObject
    {
        internal PlcForceTable()
        {
            Attributes["IsConsistent"] = true;
        }

        public string Name => NameValue;

        public bool IsConsistent => Get<bool>("IsConsistent");

        public void Export(FileInfo path, ExportOptions options, DocumentInfoOptions documentInfoOptions)
        {
            // As with watch tables, documentInfoOptions is ignored here, unlike the Openness
            // export, which honours it.
            Sw2Objects.Export(this, path, options);
        }

        public void ShowInEditor()
        {
            TiaPortal.ShowInEditor(this, "Editor");
        }

        internal override object CreateService(Type serviceType)
        {
            return Sw2Objects.CreateService(this, serviceType, false);
        }
    }

    public class PlcForceTableComposition : Composition<PlcForceTable>
    {
        internal PlcForceTableComposition()
        {
        }
    }
}
