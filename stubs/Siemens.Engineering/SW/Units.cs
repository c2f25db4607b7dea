// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the software units: unit provider, unit group, units, safety units and unit relations.
using System;
using System.Linq;
using Siemens.Engineering.Library.MasterCopies;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.SW.Units
{
    public enum UnitRelationType
    {
        Uses,
        UsedBy,
        Isolated
    }

    /// <summary>The unit service of a PLC software; its unit group lives in the software's model.</summary>
    public class PlcUnitProvider
    {
        private readonly EngineeringObject _owner;

        internal PlcUnitProvider(EngineeringObject owner)
        {
            _owner = owner;
        }

        public PlcUnitGroup UnitGroup => _owner.Child<PlcUnitGroup>("UnitGroup");
    }

    /// <summary>The group of the software units of a PLC software; it has no name.</summary>
    public class PlcUnitGroup : EngineeringObject
    {
        internal PlcUnitGroup()
        {
        }

        public PlcUnitComposition Units => Composition<PlcUnitComposition>("Units");

        public PlcSafetyUnitComposition SafetyUnits => Composition<PlcSafetyUnitComposition>("SafetyUnits");

        /// <summary>Refuses an empty name or one that another unit of the group has.</summary>
        internal void CheckName(string name, PlcUnitBase unit)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new EngineeringException("The name of a software unit must not be empty.");
            }
            if (Units.Cast<PlcUnitBase>().Concat(SafetyUnits).Any(u => u != unit && string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new EngineeringException($"A software unit with the name '{name}' already exists.");
            }
        }
    }

    public abstract class PlcUnitBase : EngineeringObject
    {
        internal PlcUnitBase()
        {
            Attributes["Author"] = "";
            Attributes["NamespacePreset"] = "";
            Attributes["Comment"] = "";
        }

        public string Name
        {
            get => NameValue;
            set
            {
                (Parent as PlcUnitGroup)?.CheckName(value, this);
                NameValue = value;
                Modified();
            }
        }

        public string Author
        {
            get => Get<string>("Author");
            set => Set("Author", value ?? "");
        }

        public string NamespacePreset
        {
            get => Get<string>("NamespacePreset");
            set => Set("NamespacePreset", value ?? "");
        }

        public PlcBlockSystemGroup BlockGroup => Child<PlcBlockSystemGroup>("BlockGroup");

        public PlcTypeSystemGroup TypeGroup => Child<PlcTypeSystemGroup>("TypeGroup");

        public PlcExternalSourceSystemGroup ExternalSourceGroup => Child<PlcExternalSourceSystemGroup>("ExternalSourceGroup");

        public PlcTagTableGroup TagTableGroup => Child<PlcTagTableSystemGroup>("TagTableGroup");

        public PlcUnitRelationComposition Relations => Composition<PlcUnitRelationComposition>("Relations");

        public override void SetAttribute(string name, object value)
        {
            if (name == "Name")
            {
                Name = value as string;
                return;
            }
            base.SetAttribute(name, value);
        }

        internal override object CreateService(Type serviceType)
        {
            return Sw2Objects.CreateService(this, serviceType, true);
        }
    }

    public class PlcUnit : PlcUnitBase, IMasterCopySource
    {
        internal PlcUnit()
        {
        }

        public void Delete()
        {
            RemoveFromParent();
        }
    }

    public class PlcSafetyUnit : PlcUnitBase
    {
        internal PlcSafetyUnit()
        {
        }
    }

    public class PlcUnitComposition : Composition<PlcUnit>
    {
        internal PlcUnitComposition()
        {
        }

        public PlcUnit Create(string name)
        {
            (Owner as PlcUnitGroup)?.CheckName(name, null);
            return CreateItem<PlcUnit>(name);
        }

        public PlcUnit CreateFrom(MasterCopy masterCopy)
        {
            return Sw2Objects.CreateFrom(this, masterCopy);
        }
    }

    public class PlcSafetyUnitComposition : Composition<PlcSafetyUnit>
    {
        internal PlcSafetyUnitComposition()
        {
        }
    }

    public class PlcUnitRelation : EngineeringObject
    {
        internal PlcUnitRelation()
        {
            Attributes["RelatedObject"] = "";
            Attributes["RelationType"] = UnitRelationType.Uses;
        }

        public string RelatedObject => Get<string>("RelatedObject");

        public UnitRelationType RelationType => Get<UnitRelationType>("RelationType");
    }

    public class PlcUnitRelationComposition : Composition<PlcUnitRelation>
    {
        internal PlcUnitRelationComposition()
        {
        }

        public PlcUnitRelation Create(string relatedObject, UnitRelationType relationType)
        {
            if (string.IsNullOrEmpty(relatedObject))
            {
                throw new EngineeringException("The related object of a unit relation must not be empty.");
            }
            if (!Enum.IsDefined(typeof(UnitRelationType), relationType))
            {
                throw new EngineeringException($"The relation type '{relationType}' is not supported.");
            }
            if (this.Any(r => r.RelatedObject == relatedObject && r.RelationType == relationType))
            {
                throw new EngineeringException($"The relation '{relationType}' to '{relatedObject}' already exists.");
            }
            var relation = new PlcUnitRelation();
            relation.Attributes["RelatedObject"] = relatedObject;
            relation.Attributes["RelationType"] = relationType;
            return Add(relation);
        }
    }
}
