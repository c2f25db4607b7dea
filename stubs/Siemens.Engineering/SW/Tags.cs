// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the PLC tag tables: tag table groups, tag tables, tags, user constants and system constants.
using System;
using System.IO;
using Siemens.Engineering.Library.MasterCopies;

namespace Siemens.Engineering.SW.Tags
{
    public abstract class PlcTagTableGroup : EngineeringObject
    {
        public string Name => NameValue;

        public PlcTagTableComposition TagTables => Composition<PlcTagTableComposition>("TagTables");

        public PlcTagTableUserGroupComposition Groups => Composition<PlcTagTableUserGroupComposition>("Groups");
    }

    /// <summary>The tag table group of a PLC software or a software unit; it has no name.</summary>
    public class PlcTagTableSystemGroup : PlcTagTableGroup
    {
        internal PlcTagTableSystemGroup()
        {
        }
    }

    public class PlcTagTableUserGroup : PlcTagTableGroup
    {
        internal PlcTagTableUserGroup()
        {
        }
    }

    public class PlcTagTableUserGroupComposition : Composition<PlcTagTableUserGroup>
    {
        internal PlcTagTableUserGroupComposition()
        {
        }

        public PlcTagTableUserGroup Create(string name)
        {
            return CreateItem<PlcTagTableUserGroup>(name);
        }
    }

    public class PlcTagTable : EngineeringObject, IMasterCopySource
    {
        internal PlcTagTable()
        {
        }

        public string Name => NameValue;

        public PlcTagComposition Tags => Composition<PlcTagComposition>("Tags");

        public PlcUserConstantComposition UserConstants => Composition<PlcUserConstantComposition>("UserConstants");

        public PlcSystemConstantComposition SystemConstants => Composition<PlcSystemConstantComposition>("SystemConstants");

        public void Delete()
        {
            RemoveFromParent();
        }

        public void Export(FileInfo path, ExportOptions options)
        {
            // Export options are not used here and an existing file is overwritten, whereas TIA
            // Portal Openness rejects an export to a file that already exists.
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

    public class PlcTagTableComposition : Composition<PlcTagTable>
    {
        internal PlcTagTableComposition()
        {
        }

        public PlcTagTable Create(string name)
        {
            return CreateItem<PlcTagTable>(name);
        }

        public PlcTagTable CreateFrom(MasterCopy masterCopy)
        {
            return Sw2Objects.CreateFrom(this, masterCopy);
        }

        public void Import(FileInfo path, ImportOptions importOptions)
        {
            Sw2Objects.Import(this, path, importOptions);
        }
    }

    public class PlcTag : EngineeringObject, IMasterCopySource
    {
        internal PlcTag()
        {
            Attributes["DataTypeName"] = "Bool";
            Attributes["LogicalAddress"] = "";
            Attributes["Comment"] = "";
        }

        public string Name => NameValue;

        public void Delete()
        {
            RemoveFromParent();
        }

        public void Export(FileInfo path, ExportOptions options)
        {
            Sw2Objects.Export(this, path, options);
        }

        internal override object CreateService(Type serviceType)
        {
            return Sw2Objects.CreateService(this, serviceType, false);
        }
    }

    /// <summary>
    /// Only creation from a master copy is offered; unlike TIA Portal Openness, this stub has no
    /// Create(name) for a single tag.
    /// </summary>
    public class PlcTagComposition : Composition<PlcTag>
    {
        internal PlcTagComposition()
        {
        }

        public PlcTag CreateFrom(MasterCopy masterCopy)
        {
            return Sw2Objects.CreateFrom(this, masterCopy);
        }
    }

    public class PlcUserConstant : EngineeringObject
    {
        internal PlcUserConstant()
        {
            Attributes["DataTypeName"] = "Int";
            Attributes["Value"] = "0";
            Attributes["Comment"] = "";
        }

        public string Name => NameValue;

        public void Delete()
        {
            RemoveFromParent();
        }

        public void Export(FileInfo path, ExportOptions options)
        {
            Sw2Objects.Export(this, path, options);
        }

        internal override object CreateService(Type serviceType)
        {
            return Sw2Objects.CreateService(this, serviceType, false);
        }
    }

    public class PlcUserConstantComposition : Composition<PlcUserConstant>
    {
        internal PlcUserConstantComposition()
        {
        }
    }

    public class PlcSystemConstant : EngineeringObject
    {
        internal PlcSystemConstant()
        {
            Attributes["DataTypeName"] = "";
            Attributes["Value"] = "";
        }

        public string Name => NameValue;

        internal override object CreateService(Type serviceType)
        {
            return Sw2Objects.CreateService(this, serviceType, false);
        }
    }

    public class PlcSystemConstantComposition : Composition<PlcSystemConstant>
    {
        internal PlcSystemConstantComposition()
        {
        }
    }
}
