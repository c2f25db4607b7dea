/*
 * Data contracts for a software unit and its relations, each relation pairing a related object's
 * string with a UnitRelationType.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    [DataContract(Namespace = "TestNamespace1")]
    public class Relation
    {
        [DataMember]
        public string RelatedObject;

        [DataMember]
        public UnitRelationType RelationType;
    }

    [DataContract(Namespace = "TestNamespace1")]
    public class SoftwareUnitConfiguration
    {
        [DataMember(Order = 1)]
        public string Name;

        [DataMember(Order = 2)]
        public string NamespacePreset;

        [DataMember(Order = 3)]
        public string Author;

        [DataMember(Order = 4)]
        public List<Relation> Relations;

        [DataMember(Order = 5)]
        public bool SafetyUnit;

        /// <summary>
        /// Without Order, Comment serializes before the ordered members rather than after
        /// SafetyUnit.
        /// </summary>
        [DataMember]
        public string Comment;
    }
}
