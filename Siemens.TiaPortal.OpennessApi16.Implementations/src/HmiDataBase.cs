/*
 * Abstract base for HMI data wrappers that reuses the export and path logic of PlcDataBase and
 * adds a protected hmiType field, which GetHmiType returns unchanged.
 */
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public abstract class HmiDataBase : PlcDataBase, IHmiDataBase
    {
        private IEngineeringObject _instance;
        protected OpennessContracts.Enums.HmiType hmiType;
        protected HmiDataBase(IEngineeringObject instance, log4net.ILog log) : base(instance, log)
        {
            _instance = instance;
        }

        protected HmiType GetHmiType()
        {
            return hmiType;
        }



    }
}
