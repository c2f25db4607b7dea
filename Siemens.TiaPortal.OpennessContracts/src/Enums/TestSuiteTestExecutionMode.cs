/*
 * Execution modes with pinned numbers, Simulation 0 and OnPlc 1, kept even if reordered.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum TestSuiteTestExecutionMode
    {
        Simulation = 0,
        OnPlc = 1
    }
}
