using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Force table of a PLC with consistency checking.
    /// </summary>
    public interface IForceTable : IPlcDataBase, IBaseScripting, IGetProperties
    {
        /// <summary>
        ///     Checks whether the foce table is consistent.
        /// </summary>
        /// <returns> <c>true</c> it the force table is consistent, otherwise <c>false</c>. </returns>
        bool IsConsistent();
    }
}
