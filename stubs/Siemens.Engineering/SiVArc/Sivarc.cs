// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the SiVArc service of a project: generation is recorded on the HMI software's attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.SW;

namespace Siemens.Engineering.SiVArc
{
    [Flags]
    public enum GenerationOptions
    {
        FillMissingTags = 1,
        Functions = 2,
        DataBlocks = 4
    }

    public class Sivarc
    {
        private readonly ProjectBase _project;

        internal Sivarc(ProjectBase project)
        {
            _project = project;
        }

        /// <summary>
        /// Generates for the HMI devices (by device name) from the PLC software (by software name): each HMI
        /// software gets the attributes "SivarcGeneratedFrom" (the PLC names), "SivarcGenerationOptions" and
        /// "SivarcGenerationTime". An unknown name is refused.
        /// </summary>
        public void Generate(IEnumerable<string> hmiDeviceNames, IEnumerable<string> plcSoftwareNames, GenerationOptions options)
        {
            var devices = _project.AllDevices.ToList();
            var software = devices.SelectMany(device => device.AllDeviceItems).Select(item => item.Software).Where(s => s != null).ToList();
            var plcNames = (plcSoftwareNames ?? Enumerable.Empty<string>()).ToList();
            foreach (var plcName in plcNames)
            {
                if (!software.OfType<PlcSoftware>().Any(plc => plc.NameValue == plcName))
                {
                    throw new EngineeringException($"The PLC software '{plcName}' was not found.");
                }
            }
            foreach (var hmiName in hmiDeviceNames ?? Enumerable.Empty<string>())
            {
                var hmi = devices.Where(device => device.Name == hmiName)
                    .SelectMany(device => device.AllDeviceItems)
                    .Select(item => item.Software)
                    .FirstOrDefault(s => s is HmiTarget || s is HmiSoftware);
                if (hmi == null)
                {
                    throw new EngineeringException($"The HMI device '{hmiName}' was not found.");
                }
                hmi.Set("SivarcGeneratedFrom", string.Join(",", plcNames));
                hmi.Set("SivarcGenerationOptions", options.ToString());
                hmi.Set("SivarcGenerationTime", DateTime.Now);
            }
        }
    }
}
