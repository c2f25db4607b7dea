/*
 * Data contracts for a safety administration configuration, whose root carries a password flag, a
 * serial number, one Settings block with its AssignmentOfBlockNumbers, and a list of RuntimeGroup
 * entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    [DataContract(Namespace = "TestNamespace1")]
    public class Settings
    {
        /// <summary>
        /// IsRequired makes DataContractSerializer reject input lacking this element with a
        /// SerializationException.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public bool ActivationOfFChangeHistory;

        [DataMember(Order = 2, IsRequired = true)]
        public bool CreateDriverInstanceDataBlocksWithoutPrefix;

        [DataMember(Order = 3, IsRequired = true)]
        public bool SafetyModeCanBeDisabled;

        [DataMember(Order = 4)]
        public string SafetySystemVersionValue;

        /// <summary>
        /// Nullable so that an unset value stays distinct from false.
        /// </summary>
        [DataMember(Order = 5)]
        public bool? EnableConsistentUploadFromFCpu;

        [DataMember(Order = 6)]
        public bool? EnableFCommunicationIdTag;

        [DataMember(Order = 7)]
        public AssignmentOfBlockNumbers AssignmentOfBlockNumbers;
    }

    [DataContract(Namespace = "TestNamespace1")]
    public class SafetyAdministrationConfiguration
    {
        /// <summary>
        /// Only instances built in code get these defaults; DataContractSerializer skips
        /// constructors, so elements absent from the input stay null after reading.
        /// </summary>
        public SafetyAdministrationConfiguration()
        {
            Settings = new Settings();
            Settings.AssignmentOfBlockNumbers = new AssignmentOfBlockNumbers();
            RuntimeGroups = new List<RuntimeGroup>();
        }

        [DataMember(Order = 1)]
        public bool IsSafetyOfflineProgramPasswordSet;

        [DataMember(Order = 2)]
        public string OfflineSerialNumber;

        [DataMember(Order = 3)]
        public Settings Settings;

        [DataMember(Order = 4)]
        public List<RuntimeGroup> RuntimeGroups;
    }
}
