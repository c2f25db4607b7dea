// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the technology objects: technological instance DB groups and technological instance DBs.
using System;
using System.IO;
using Siemens.Engineering.Library.MasterCopies;

namespace Siemens.Engineering.SW.TechnologicalObjects
{
    public abstract class TechnologicalInstanceDBGroup : EngineeringObject
    {
        public TechnologicalInstanceDBComposition TechnologicalObjects => Composition<TechnologicalInstanceDBComposition>("TechnologicalObjects");

        public TechnologicalInstanceDBUserGroupComposition Groups => Composition<TechnologicalInstanceDBUserGroupComposition>("Groups");
    }

    /// <summary>The technology object group of a PLC software; it has no name.</summary>
    public class TechnologicalInstanceDBSystemGroup : TechnologicalInstanceDBGroup
    {
        internal TechnologicalInstanceDBSystemGroup()
        {
        }
    }

    public class TechnologicalInstanceDBUserGroup : TechnologicalInstanceDBGroup
    {
        internal TechnologicalInstanceDBUserGroup()
        {
        }

        public string Name => NameValue;
    }

    public class TechnologicalInstanceDBUserGroupComposition : Composition<TechnologicalInstanceDBUserGroup>
    {
        internal TechnologicalInstanceDBUserGroupComposition()
        {
        }

        public TechnologicalInstanceDBUserGroup Create(string name)
        {
            return CreateItem<TechnologicalInstanceDBUserGroup>(name);
        }
    }

    public class TechnologicalInstanceDB : EngineeringObject, IMasterCopySource
    {
        internal TechnologicalInstanceDB()
        {
            Attributes["TypeIdentifier"] = "";
            Attributes["IsConsistent"] = true;
            Attributes["IsKnowHowProtected"] = false;
        }

        public string Name => NameValue;

        /// <summary>
        /// Only the stored attribute, true from the constructor unless set; TIA Portal reports it
        /// from the object's compile state.
        /// </summary>
        public bool IsConsistent => Get<bool>("IsConsistent");

        public bool IsKnowHowProtected => Get<bool>("IsKnowHowProtected");

        public void Delete()
        {
            RemoveFromParent();
        }

        /// <summary>
        /// Both option arguments are ignored and an existing file is overwritten; TIA Portal
        /// Openness rejects an export to an existing file.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options, DocumentInfoOptions documentInfoOptions)
        {
            Sw2Objects.Export(this, path, options);
        }

        internal override object CreateService(Type serviceType)
        {
            return Sw2Objects.CreateService(this, serviceType, true);
        }
    }

    public class TechnologicalInstanceDBComposition : Composition<TechnologicalInstanceDB>
    {
        internal TechnologicalInstanceDBComposition()
        {
        }

        public TechnologicalInstanceDB CreateFrom(MasterCopy masterCopy)
        {
            return Sw2Objects.CreateFrom(this, masterCopy);
        }

        public void Import(FileInfo path, ImportOptions importOptions)
        {
            Sw2Objects.Import(this, path, importOptions);
        }
    }
}
