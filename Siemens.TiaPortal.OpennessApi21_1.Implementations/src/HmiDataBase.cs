namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    #region usings
    using log4net;
    using Siemens.Engineering;
    using Siemens.TiaPortal.OpennessContracts.Enums;
    using Siemens.TiaPortal.OpennessContracts.Interfaces;
    using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
    #endregion

    /// <summary>
    /// Controller data base with an HMI type added. The type is set only by subclasses, through the
    /// protected field.
    /// </summary>
    public abstract class HmiDataBase : PlcDataBase, IHmiDataBase
    {
        private IEngineeringObject _instance;

        /// <summary>
        /// Hmi type this object is acting as.
        /// </summary>
        protected HmiType hmiType;

        #region constructor
        /// <summary>
        /// Constructor of HmiScreen. Expects an instance of a <see cref="IEngineeringObject"/>
        /// to create a bi-directional links between differentiated HMI screens
        /// instances and interface.
        /// </summary>
        /// <param name="instance">IEngineeringObject with instance of a HmiBlock</param>
        /// <param name="log">Current Log4Net for this library</param>
        protected HmiDataBase(IEngineeringObject instance,
            ILog log) : base(instance, log)
        {
            // This keeps a separate reference to the instance. The base class already holds the
            // same object in its own private field.
            this._instance = instance;
        }
        #endregion

        #region methods
        /// <summary>
        /// Get Hmi type this object is acting as.
        /// </summary>
        /// <returns></returns>
        protected HmiType GetHmiType()
        {
            // The value is whatever a subclass assigned. If it never did, this is the default of
            // HmiType.
            return this.hmiType;
        }
        #endregion methods
    }
}
