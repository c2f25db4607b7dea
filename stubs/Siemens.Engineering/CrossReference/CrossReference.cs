// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the cross-reference service (Siemens.Engineering.CrossReference): which objects of
// the same PLC software refer to an object by name, and which it refers to.
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;

namespace Siemens.Engineering.CrossReference
{
    public enum CrossReferenceFilter
    {
        AllObjects,
        ObjectsWithReferences,
        ObjectsWithoutReferences,
        UnusedObjects,
        InstancesOnly,
        LibraryDependenciesOnly,
        SoftwareUnitsOnly,
        Unfiltered,
        Local,
        Global,
        Direct,
        All
    }

    public class CrossReferenceService
    {
        private readonly EngineeringObject _owner;

        internal CrossReferenceService(EngineeringObject owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// One source for the object (for a container such as a software unit: one source whose
        /// children are the blocks, types, tags... inside it). Each source lists the objects that
        /// refer to it ("UsedBy") and that it refers to ("Uses"), with one location per reference.
        /// </summary>
        public CrossReferenceResult GetCrossReferences(CrossReferenceFilter filter)
        {
            if (!Enum.IsDefined(typeof(CrossReferenceFilter), filter))
            {
                throw new EngineeringException($"The filter '{filter}' is not supported.");
            }
            var scope = Sw1Code.Scope(_owner).Descendants().Where(Sw1Code.IsReferenceable).ToList();
            var references = scope.ToDictionary(item => item, Sw1Code.References);
            var result = new CrossReferenceResult();
            SourceObject source;
            if (Sw1Code.IsReferenceable(_owner))
            {
                source = Source(_owner, scope, references, filter);
            }
            else
            {
                source = new SourceObject(_owner);
                foreach (var child in _owner.Descendants().Where(Sw1Code.IsReferenceable))
                {
                    var childSource = Source(child, scope, references, filter);
                    if (childSource != null)
                    {
                        source.ChildList.Add(childSource);
                    }
                }
            }
            if (source != null)
            {
                result.SourceList.Add(source);
            }
            return result;
        }

        private static SourceObject Source(EngineeringObject item, List<EngineeringObject> scope,
            Dictionary<EngineeringObject, List<Sw1Reference>> references, CrossReferenceFilter filter)
        {
            var source = new SourceObject(item);
            var incoming = false;
            // objects that refer to this one
            if (filter != CrossReferenceFilter.Direct)
            {
                foreach (var other in scope.Where(o => o != item))
                {
                    var uses = references[other].Where(r => r.Name == item.NameValue).ToList();
                    if (uses.Count > 0 && Keep(filter, item, other, uses))
                    {
                        var reference = new ReferenceObject(other);
                        reference.LocationList.AddRange(uses.Select(r => new Location(r, "UsedBy", item)));
                        source.ReferenceList.Add(reference);
                        incoming = true;
                    }
                }
            }
            // objects this one refers to
            foreach (var group in references.TryGetValue(item, out var own) ? own.GroupBy(r => r.Name) : Enumerable.Empty<IGrouping<string, Sw1Reference>>())
            {
                var target = scope.FirstOrDefault(o => o != item && o.NameValue == group.Key);
                if (target != null && Keep(filter, item, target, group.ToList()))
                {
                    var reference = new ReferenceObject(target);
                    reference.LocationList.AddRange(group.Select(r => new Location(r, "Uses", target)));
                    source.ReferenceList.Add(reference);
                }
            }
            switch (filter)
            {
                case CrossReferenceFilter.ObjectsWithReferences:
                    return source.ReferenceList.Count > 0 ? source : null;
                case CrossReferenceFilter.ObjectsWithoutReferences:
                    return source.ReferenceList.Count == 0 ? source : null;
                case CrossReferenceFilter.UnusedObjects:
                    return incoming ? null : source;
                default:
                    return source;
            }
        }

        private static bool Keep(CrossReferenceFilter filter, EngineeringObject item, EngineeringObject other, List<Sw1Reference> uses)
        {
            switch (filter)
            {
                case CrossReferenceFilter.InstancesOnly:
                    return uses.Any(r => r.Access == "Instance" || r.Access == "Type");
                case CrossReferenceFilter.LibraryDependenciesOnly:
                    return item.Attributes.ContainsKey("LibraryTypeVersionGuid") || other.Attributes.ContainsKey("LibraryTypeVersionGuid");
                case CrossReferenceFilter.SoftwareUnitsOnly:
                    return Unit(item) != Unit(other);
                case CrossReferenceFilter.Local:
                    return Unit(item) == Unit(other);
                default:
                    return true;
            }
        }

        /// <summary>The software unit that holds the object, or null.</summary>
        private static IEngineeringObject Unit(EngineeringObject item)
        {
            for (var current = item.Parent; current != null; current = current.Parent)
            {
                if (current.GetType().Name.EndsWith("Unit", StringComparison.Ordinal))
                {
                    return current;
                }
            }
            return null;
        }

        internal static string TypeNameOf(EngineeringObject item)
        {
            return item.GetType().Name;
        }

        internal static string AddressOf(EngineeringObject item)
        {
            if (item is PlcBlock block)
            {
                var family = block is DataBlock ? "DB" : block.GetType().Name;
                return "%" + family + block.Number;
            }
            return item.Get("LogicalAddress", "");
        }

        internal static string DeviceOf(EngineeringObject item)
        {
            return item.Ancestor<Siemens.Engineering.HW.Device>()?.Name ?? "";
        }

        /// <summary>The names of the named objects above the object, below the project, joined with '/'.</summary>
        internal static string PathOf(EngineeringObject item)
        {
            var names = new List<string>();
            for (var current = item.Parent as EngineeringObject; current != null && !(current is ProjectBase); current = current.Parent as EngineeringObject)
            {
                if (!string.IsNullOrEmpty(current.NameValue))
                {
                    names.Insert(0, current.NameValue);
                }
            }
            return string.Join("/", names);
        }
    }

    /// <summary>The answer of GetCrossReferences: the source objects asked for.</summary>
    public class CrossReferenceResult
    {
        internal readonly List<SourceObject> SourceList = new List<SourceObject>();

        internal CrossReferenceResult()
        {
        }

        public IList<SourceObject> Sources => SourceList.AsReadOnly();
    }

    /// <summary>What a source object and a reference object tell of their object.</summary>
    public abstract class CrossReferenceObject
    {
        internal CrossReferenceObject(EngineeringObject item)
        {
            UnderlyingObject = item;
            Name = item.NameValue;
            Address = CrossReferenceService.AddressOf(item);
            Device = CrossReferenceService.DeviceOf(item);
            Path = CrossReferenceService.PathOf(item);
            TypeName = CrossReferenceService.TypeNameOf(item);
        }

        public string Name { get; }

        public string Address { get; }

        public string Device { get; }

        public string Path { get; }

        public string TypeName { get; }

        public IEngineeringObject UnderlyingObject { get; }
    }

    /// <summary>An object whose references are listed; a container lists its content as children.</summary>
    public class SourceObject : CrossReferenceObject
    {
        internal readonly List<SourceObject> ChildList = new List<SourceObject>();
        internal readonly List<ReferenceObject> ReferenceList = new List<ReferenceObject>();

        internal SourceObject(EngineeringObject item) : base(item)
        {
        }

        public IList<SourceObject> Children => ChildList.AsReadOnly();

        public IList<ReferenceObject> References => ReferenceList.AsReadOnly();
    }

    /// <summary>An object related to the source, with the places of the references.</summary>
    public class ReferenceObject : CrossReferenceObject
    {
        internal readonly List<Location> LocationList = new List<Location>();

        internal ReferenceObject(EngineeringObject item) : base(item)
        {
        }

        public IList<Location> Locations => LocationList.AsReadOnly();
    }

    /// <summary>One reference: where it sits (ReferenceLocation), how (Access), its direction (ReferenceType "Uses"/"UsedBy") and what it names.</summary>
    public class Location
    {
        internal Location(Sw1Reference reference, string referenceType, EngineeringObject referenced)
        {
            Access = reference.Access;
            Address = CrossReferenceService.AddressOf(referenced);
            Name = reference.Name;
            ReferenceLocation = reference.Location;
            ReferenceType = referenceType;
            ReferencedAs = "\"" + reference.Name + "\"";
            ReferencedAsName = referenced.NameValue;
            TypeName = CrossReferenceService.TypeNameOf(referenced);
        }

        public string Access { get; }

        public string Address { get; }

        public string Name { get; }

        public string ReferenceLocation { get; }

        public string ReferenceType { get; }

        public string ReferencedAs { get; }

        public string ReferencedAsName { get; }

        public string TypeName { get; }
    }
}
