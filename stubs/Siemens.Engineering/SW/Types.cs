// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the PLC data types (Siemens.Engineering.SW.Types): groups, types and their library types.
using System;
using System.IO;
using Siemens.Engineering.Library.MasterCopies;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;

namespace Siemens.Engineering.SW.Types
{
    public abstract class PlcTypeGroup : EngineeringObject
    {
        public string Name => NameValue;

        public PlcTypeComposition Types => Composition<PlcTypeComposition>("Types");

        public PlcTypeUserGroupComposition Groups => Composition<PlcTypeUserGroupComposition>("Groups");
    }

    public class PlcTypeSystemGroup : PlcTypeGroup
    {
        internal PlcTypeSystemGroup()
        {
        }

        public PlcSystemTypeGroupComposition SystemTypeGroups => Composition<PlcSystemTypeGroupComposition>("SystemTypeGroups");
    }

    public class PlcTypeUserGroup : PlcTypeGroup
    {
        internal PlcTypeUserGroup()
        {
        }
    }

    public class PlcTypeUserGroupComposition : Composition<PlcTypeUserGroup>
    {
        internal PlcTypeUserGroupComposition()
        {
        }

        public PlcTypeUserGroup Create(string name)
        {
            return CreateItem<PlcTypeUserGroup>(name);
        }
    }

    public class PlcSystemTypeGroup : EngineeringObject
    {
        internal PlcSystemTypeGroup()
        {
        }

        public PlcTypeComposition Types => Composition<PlcTypeComposition>("Types");
    }

    public class PlcSystemTypeGroupComposition : Composition<PlcSystemTypeGroup>
    {
        internal PlcSystemTypeGroupComposition()
        {
        }
    }

    public class PlcType : EngineeringObject, IGenerateSource, IMasterCopySource
    {
        internal PlcType()
        {
            Attributes["IsKnowHowProtected"] = false;
        }

        public string Name => NameValue;

        public bool IsKnowHowProtected => Get<bool>("IsKnowHowProtected");

        /// <summary>True when every PLC data type the members name exists in the PLC software.</summary>
        public bool IsConsistent => Sw1Code.IsConsistent(this);

        /// <summary>The store's attributes, and the computed IsConsistent.</summary>
        public override object GetAttribute(string name)
        {
            return name == "IsConsistent" ? IsConsistent : base.GetAttribute(name);
        }

        public void Delete()
        {
            RemoveFromParent();
        }

        /// <summary>Writes the type as SimaticML (SW.Types.PlcStruct).</summary>
        public void Export(FileInfo path, ExportOptions options, DocumentInfoOptions documentInfoOptions)
        {
            Sw1Files.WriteXml(path, Sw1Code.WriteXml(Sw1Code.ToUnit(this), options, IsKnowHowProtected, IsConsistent));
        }

        /// <summary>Writes &lt;name&gt;.s7dcl (TYPE … END_TYPE) and &lt;name&gt;.s7res.</summary>
        public void ExportAsDocuments(DirectoryInfo directory, string fileNameWithoutExtension)
        {
            Sw1Code.WriteDocuments(Sw1Code.ToUnit(this), directory, fileNameWithoutExtension, true);
        }

        internal override object CreateService(Type serviceType)
        {
            return Sw1Code.CreateService(this, serviceType);
        }
    }

    public class PlcTypeComposition : Composition<PlcType>
    {
        internal PlcTypeComposition()
        {
        }

        /// <summary>Reads a SimaticML type file (SW.Types.PlcStruct) and creates the type; one of the same name is replaced only with ImportOptions.Override.</summary>
        public void Import(FileInfo path, ImportOptions importOptions, SWImportOptions swImportOptions)
        {
            var unit = Sw1Code.ReadXml(ModelFile.LoadXml(path));
            if (unit == null)
            {
                throw new EngineeringException($"The file '{path.FullName}' holds no PLC data type.");
            }
            var type = Sw1Code.NewType(unit);
            Sw1Code.CheckReferences(Owner, type, swImportOptions);
            Sw1Code.Place(this, type, (importOptions & ImportOptions.Override) != 0);
        }

        /// <summary>Reads &lt;name&gt;.s7dcl (and .s7res) from the directory and creates its types; a type of the same name is replaced only with ImportDocumentOptions.Override.</summary>
        public void ImportFromDocuments(DirectoryInfo directory, string name, ImportDocumentOptions options)
        {
            var units = Sw1Code.ReadDocuments(directory, name);
            if (units.Count == 0)
            {
                throw new EngineeringException($"The document '{name}' holds no PLC data type.");
            }
            foreach (var unit in units)
            {
                Sw1Code.Place(this, Sw1Code.NewType(unit), (options & ImportDocumentOptions.Override) != 0);
            }
        }

        public PlcType CreateFrom(MasterCopy masterCopy)
        {
            return Sw1Code.PlaceCopy(this, masterCopy?.CreateInstanceCopy(Owner), "The master copy holds no PLC data type.");
        }

        /// <summary>A type made from the version's content, marked as its instance.</summary>
        public PlcType CreateFrom(PlcTypeLibraryTypeVersion libraryTypeVersion)
        {
            return Sw1Code.PlaceCopy(this, libraryTypeVersion?.CreateInstanceCopy(Owner), "The library type version holds no PLC data type.");
        }
    }

    public class PlcTypeLibraryTypeVersion : LibraryTypeVersion
    {
        internal PlcTypeLibraryTypeVersion()
        {
        }
    }

    /// <summary>The library type of a named value type; the code recognises it by its type name.</summary>
    public class PlcDocumentLibraryType : LibraryType
    {
        internal PlcDocumentLibraryType()
        {
        }
    }
}
