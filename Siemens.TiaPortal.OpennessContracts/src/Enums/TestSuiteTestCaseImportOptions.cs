/*
 * Two test-case import choices, All (0) and OnltyTestcases (1); the default is All.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
  public enum TestSuiteTestCaseImportOptions
  {
    All,
    OnltyTestcases,
  }
}
