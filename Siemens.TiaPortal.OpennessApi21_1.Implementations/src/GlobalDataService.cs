/*
 * Holds process-wide shared state: the attached TIA Portal process and the PLC software found in
 * the project. The private constructor and the static readonly field make one instance, reached
 * through Instance.
 */
using Siemens.Engineering;
using Siemens.Engineering.SW;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public class GlobalDataService
    {
        private TiaPortalProcess _tiaProcess;
        private IEnumerable<PlcSoftware> _foundDevicesInProject = new List<PlcSoftware>();

        private GlobalDataService()
        {
        }

        private static readonly GlobalDataService _instance = new GlobalDataService();

        public static GlobalDataService Instance => _instance;

        public TiaPortalProcess TiaProcess
        {
            get => _tiaProcess;
            set
            {
                _tiaProcess = value;
            }
        }

        public IEnumerable<PlcSoftware> PlcDevices 
        {
            get => _foundDevicesInProject;
            set
            {
                // Null is replaced by an empty list, so readers can enumerate PlcDevices without a
                // null check.
                _foundDevicesInProject = value ?? new List<PlcSoftware>();
            } 
        }
    }
}
