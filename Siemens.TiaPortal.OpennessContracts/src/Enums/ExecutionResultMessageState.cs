/*
 * Message severities numbered 0 to 3; IExecutionResult pairs each message with one.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
  public enum ExecutionResultMessageState
  {
    Success,
    Information,
    Warning,
    Error,
  }
}
