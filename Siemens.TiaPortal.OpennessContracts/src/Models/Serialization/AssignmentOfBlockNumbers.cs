using System.Runtime.Serialization;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    /// <summary>
    /// Block number ranges for safety blocks; members are ordered explicitly, so the data contract
    /// reads and writes them in this order regardless of field order in source.
    /// </summary>
    [DataContract(Namespace = "TestNamespace1")]
    public class AssignmentOfBlockNumbers
    {
        /// <summary>
        /// Manual means the From and To pairs below bound the numbers handed out;
        /// Automatic leaves numbering to the safety system.
        /// </summary>
        [DataMember(Order = 1)]
        public BlockNumbersManagementMode ManagementMode;

        /// <summary>
        /// Each From value pairs with the matching To value for the same block kind, both as
        /// unsigned 16-bit numbers from 0 to 65535.
        /// </summary>
        [DataMember(Order = 2)]
        public ushort FromDB;

        [DataMember(Order = 3)]
        public ushort FromFB;

        [DataMember(Order = 4)]
        public ushort FromFC;

        [DataMember(Order = 5)]
        public ushort ToDB;

        [DataMember(Order = 6)]
        public ushort ToFB;

        [DataMember(Order = 7)]
        public ushort ToFC;
    }
}
