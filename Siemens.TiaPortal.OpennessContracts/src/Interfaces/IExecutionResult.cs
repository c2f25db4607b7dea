using Siemens.TiaPortal.OpennessContracts.Enums;
using System.Collections.Generic;

namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    /// <summary>
    /// Outcome of a compile, download or similar call, split into messages by severity.
    /// </summary>
    public interface IExecutionResult
    {
        /// <summary>
        /// Returns the state of the execution.
        /// </summary>
        ReturnCode GetResultState();

        /// <summary>
        /// Returns all messages that were left by the execution.
        /// </summary>
        IReadOnlyList<string> GetAllMessages();

        /// <summary>
        /// Returns all warnings that were left by the execution.
        /// </summary>
        IReadOnlyList<string> GetWarnings();

        /// <summary>
        /// Returns all errors that were left by the execution.
        /// </summary>
        IReadOnlyList<string> GetErrors();

        /// <summary>
        /// Returns all info messages that were left by the execution.
        /// </summary>
        IReadOnlyList<string> GetInformation();

        /// <summary>
        /// Returns all messages that were left by the execution and their severity.
        /// </summary>
        Dictionary<string, ExecutionResultMessageState> GetAllMessagesWithState();

        /// <summary>
        /// Prints the final result to the console of the last execution.
        /// </summary>
        void PrintResult();
    }
}
