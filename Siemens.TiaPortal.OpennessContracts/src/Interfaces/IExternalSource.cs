namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// External source file of a PLC that can be compiled into a block.
    /// </summary>
    public interface IExternalSource
    {
        /// <summary>
        ///     Gets the name of the external source.
        /// </summary>
        /// <returns> The name of the external source. </returns>
        string GetName();

        /// <summary>
        ///     Generates a block based on the external source and adds it to the software container of the PLC.
        /// </summary>
        void BlockGen();
    }
}
