/*
 * Data contract for one runtime group. The FOB values are nullable ints so they can stay unset,
 * while MaximumCycleTime and WarnCycleTime are plain ints that read as 0 when absent. Without
 * Order, the members serialize alphabetically.
 */
using System.Runtime.Serialization;

namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization
{
    [DataContract(Namespace = "TestNamespace1")]
    public class RuntimeGroup
    {
        [DataMember]
        public int? FOBCycleTime;

        [DataMember]
        public string FOBEventClass;

        [DataMember]
        public string FOBName;

        [DataMember]
        public int? FOBNumber;

        [DataMember]
        public int? FOBPhaseShift;

        [DataMember]
        public int? FOBPriority;

        [DataMember]
        public string InfoDbName;

        [DataMember]
        public string MainSafetyBlockIDbName;

        [DataMember]
        public string MainSafetyBlockName;

        [DataMember]
        public int MaximumCycleTime;

        [DataMember]
        public string Name;

        [DataMember]
        public string PostProcessingName;

        [DataMember]
        public string PreProcessingName;

        [DataMember]
        public int WarnCycleTime;
    }
}
