using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Generated application test; SetScope binds it to a PLC and a PLCSIM instance before it runs.
    /// </summary>
    public interface IApplicationTest
    {
        /// <summary>
        ///     Gets the name of the generated application test.
        /// </summary>
        /// <returns> The name of the generated application test. </returns>
        string GetName();

        /// <summary>
        ///     Exports the specified generated application test to the specified directory.
        /// </summary>
        /// <param name="targetDirectoryPath"> The target directory path. </param>
        /// <returns>
        ///     <see langword="true" /> if application tests can be exported into the specified target directory;
        ///     otherwise, <see langword="false" />.
        /// </returns>
        bool Export(string targetDirectoryPath);

        /// <summary>
        ///     Sets the scope of the generated application test.
        /// </summary>
        /// <param name="plcName"> The name of the SIMATIC PLC. </param>
        /// <param name="instanceName"> The name of the PLCSIM instance. </param>
        /// <param name="executionMode"> The test execution mode. </param>
        void SetScope(string plcName, string instanceName, TestSuiteTestExecutionMode executionMode);
    }
}
