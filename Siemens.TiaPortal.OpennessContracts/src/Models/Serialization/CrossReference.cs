/*
 * Data contracts for a cross-reference report. CrossReferences holds source objects, each source
 * nests child sources to any depth and lists the objects it references, and each referenced object
 * lists the locations where it is used. All share the TestNamespace1 contract namespace, and the
 * Name settings make elements appear as Location, ReferenceObject, SourceObject and
 * CrossReferences instead of the class names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    /// <summary>
    /// With no Order given, DataContractSerializer writes these members alphabetically, Name before
    /// Type.
    /// </summary>
    [DataContract(Namespace = "TestNamespace1")]
    public class UnderlyingObject
    {
        [DataMember]
        public string Type;

        [DataMember]
        public string Name;
    }

    [DataContract(Namespace = "TestNamespace1", Name = "Location")]
    public class CrossReferenceLocation
    {
        /// <summary>
        /// Order 1 to 8 fixes the element sequence that is written and expected when reading.
        /// </summary>
        [DataMember(Order = 1)]
        public string Access;

        [DataMember(Order = 2)]
        public string Address;

        [DataMember(Order = 3)]
        public string Name;

        [DataMember(Order = 4)]
        public string ReferenceLocation;

        [DataMember(Order = 5)]
        public string ReferenceType;

        [DataMember(Order = 6)]
        public string ReferencedAs;

        [DataMember(Order = 7)]
        public string ReferencedAsName;

        [DataMember(Order = 8)]
        public string TypeName;
    }

    [DataContract(Namespace = "TestNamespace1", Name = "ReferenceObject")]
    public class CrossReferenceReferenceObject
    {
        [DataMember(Order = 1)]
        public string Address;

        [DataMember(Order = 2)]
        public string Device;

        [DataMember(Order = 3)]
        public string Name;

        [DataMember(Order = 4)]
        public string Path;

        [DataMember(Order = 5)]
        public string TypeName;

        [DataMember(Order = 6)]
        public UnderlyingObject UnderlyingObject;

        [DataMember(Order = 7)]
        public List<CrossReferenceLocation> Locations;

        /// <summary>
        /// DataContractSerializer does not run constructors, so a deserialized instance keeps a
        /// null Locations when that element is absent; only instances built in code start with an
        /// empty list.
        /// </summary>
        public CrossReferenceReferenceObject()
        {
            Locations = new List<CrossReferenceLocation>();
        }
    }

    [DataContract(Namespace = "TestNamespace1", Name = "SourceObject")]
    public class CrossReferenceSourceObject
    {
        [DataMember(Order = 1)]
        public string Name;

        [DataMember(Order = 2)]
        public string Address;

        [DataMember(Order = 3)]
        public string Device;

        [DataMember(Order = 4)]
        public string Path;

        [DataMember(Order = 5)]
        public string TypeName;

        [DataMember(Order = 6)]
        public UnderlyingObject UnderlyingObject;

        /// <summary>
        /// This list has the class's own type, which makes sources a tree.
        /// </summary>
        [DataMember(Order = 7)]
        public List<CrossReferenceSourceObject> Children;

        [DataMember(Order = 8)]
        public List<CrossReferenceReferenceObject> References;

        public CrossReferenceSourceObject()
        {
            Children = new List<CrossReferenceSourceObject>();
            References = new List<CrossReferenceReferenceObject>();
        }
    }

    [DataContract(Namespace = "TestNamespace1", Name = "CrossReferences")]
    public class CrossReferences
    {
        [DataMember]
        public List<CrossReferenceSourceObject> Sources;

        /// <summary>
        /// The empty Sources list is guaranteed only for instances built in code, for the same
        /// constructor reason as the classes above.
        /// </summary>
        public CrossReferences()
        {
            Sources = new List<CrossReferenceSourceObject>();
        }
    }
}
