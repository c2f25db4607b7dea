/*
 * Wraps either a download result or a compiler result from the engineering API and flattens its
 * nested message tree into plain strings, lists filtered by state, a dictionary of messages with
 * translated states, and an overall return code. Private recursive helpers walk the tree
 * depth-first and produce ordered pairs of message text and native state. Each public method
 * checks the download result first, then the compiler result, and otherwise returns an empty
 * result or Error. Each constructor sets at most one of the two result fields. Deriving from
 * MarshalByRefObject lets instances be used by reference across application domain boundaries.
 */
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Universal implementation of the IExecutionResult interface
    /// This implementation handles download and compiler results
    /// </summary>
    public sealed class ExecutionResult : MarshalByRefObject, IExecutionResult
    {
        /// <summary>
        /// Set only by the download constructor. When it is non-null, every public method reads
        /// from it and ignores the compiler result.
        /// </summary>
        private readonly Siemens.Engineering.Download.DownloadResult _downloadResult;
        /// <summary>
        /// Set only by the compiler constructor, and consulted only when _downloadResult is null.
        /// </summary>
        private readonly Siemens.Engineering.Compiler.CompilerResult _compilerResult;
        /// <summary>
        /// Logger that PrintResult writes to.
        /// </summary>
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ExecutionResult));

        public ExecutionResult(Siemens.Engineering.Download.DownloadResult downloadResult)
        {
            // Null is rejected here, so an instance built this way always has a download result to
            // report on.
            _downloadResult = downloadResult ?? throw new ArgumentNullException(nameof(downloadResult));
        }

        public ExecutionResult(Siemens.Engineering.Compiler.CompilerResult compilerResult)
        {
            _compilerResult = compilerResult ?? throw new ArgumentNullException(nameof(compilerResult));
        }

        /// <summary>
        /// Leaves both results null. The message getters then return empty lists, and
        /// GetResultState returns Error.
        /// </summary>
        public ExecutionResult()
        {
            // Default constructor
        }


        #region Private helpers  

        /// <summary>
        /// Walks the tree depth-first in pre-order: a message's own text comes before its
        /// children's texts. A message with null or empty text is skipped, but its children are
        /// still visited. Duplicate texts are kept. The argument must be non-null; the callers
        /// ensure this with their null checks.
        /// </summary>
        private List<KeyValuePair<string, Siemens.Engineering.Download.DownloadResultState>> GetAllDownloadMessagesWithState(IEnumerable<Siemens.Engineering.Download.DownloadResultMessage> messages)
        {
            var allMessages = new List<KeyValuePair<string, Siemens.Engineering.Download.DownloadResultState>>();
            foreach (var message in messages)
            {
                if (!string.IsNullOrEmpty(message.Message))
                {
                    allMessages.Add(new KeyValuePair<string, Siemens.Engineering.Download.DownloadResultState>(message.Message, message.State));
                }
                // The Count check only avoids a recursive call that would return an empty list.
                if (message.Messages != null && message.Messages.Count > 0)
                {
                    allMessages.AddRange(GetAllDownloadMessagesWithState(message.Messages));
                }
            }
            return allMessages;
        }

        /// <summary>
        /// The download messages are structured as follows:
        /// _downloadResult
        /// +-- _downloadResult.Messages (List of DownloadResultMessages)
        ///     +-- message.Messages (List of DownloadResultMessages, also flagged as Type = DownloadResultMessage)
        ///         +-- message.Messages (...)
        ///             +-- ...
        /// </summary>
        private List<KeyValuePair<string, Siemens.Engineering.Download.DownloadResultState>> GetAllDownloadMessagesWithState()
        {
            // A null result or a null top-level Messages collection yields an empty list instead
            // of an exception.
            if (_downloadResult?.Messages != null)
            {
                return this.GetAllDownloadMessagesWithState(_downloadResult.Messages);
            }
            return new List<KeyValuePair<string, Siemens.Engineering.Download.DownloadResultState>>();
        }

        /// <summary>
        /// Handle nested messages for compiler results
        /// The compiler messages are structured as follows:
        /// _compilerResult
        /// +-- _compilerResult.Messages (List of CompilerResultMessages)
        ///     +-- message.Messages (List of CompilerResultMessages, also flagged as Type = CompilerResultMessage)
        ///         +-- message.Messages (...)
        ///             +-- ...
        /// </summary>
        private List<KeyValuePair<string, Siemens.Engineering.Compiler.CompilerResultState>> GetAllCompilerMessagesWithPath()
        {
            if (_compilerResult?.Messages != null)
            {
                // The walk starts with an empty prefix, so top-level messages without a Path get
                // their bare description.
                return this.GetAllCompilerMessagesWithPath(_compilerResult.Messages, "");
            }
            return new List<KeyValuePair<string, Siemens.Engineering.Compiler.CompilerResultState>>();
        }

        /// <summary>
        /// Builds each text from the ancestor paths joined with " &gt; ", followed by the
        /// description. Example: a parent with Path "PLC_1" and a child with Path "Main" and
        /// Description "X" give "PLC_1 &gt; Main &gt; X". A message's own Path is also prefixed to
        /// its own description.
        /// </summary>
        private List<KeyValuePair<string, Siemens.Engineering.Compiler.CompilerResultState>> GetAllCompilerMessagesWithPath(IEnumerable<Siemens.Engineering.Compiler.CompilerResultMessage> messages, string parentPath = "")
        {
            var allMessages = new List<KeyValuePair<string, Siemens.Engineering.Compiler.CompilerResultState>>();
            foreach (var message in messages)
            {
                // Compiler messages have a path for better findability of the origin
                var currentPath = parentPath;
                // Trim is used only for this test. A whitespace-only path is ignored, while a
                // non-blank path is appended untrimmed.
                if (!string.IsNullOrEmpty(message.Path?.Trim()))
                {
                    // Append the current path with a separator
                    currentPath += message.Path + " > ";
                }
                // Add the current message to the list
                if (!string.IsNullOrEmpty(message.Description?.Trim()))
                {
                    // A whitespace-only description adds no entry, but its children are still
                    // visited below with the accumulated path.
                    var messageText = currentPath + message.Description;
                    allMessages.Add(new KeyValuePair<string, Siemens.Engineering.Compiler.CompilerResultState>(messageText, message.State));
                }
                // Handle nested messages
                if (message.Messages != null && message.Messages.Count > 0)
                {
                    // Recursively call this method for nested messages
                    allMessages.AddRange(GetAllCompilerMessagesWithPath(message.Messages, currentPath));
                }
            }
            return allMessages;
        }

        #endregion

        #region Public contract methods

        /// <summary>
        /// Gets all messages with their state
        /// Provides translated states from either Download or Compiler results
        /// </summary>
        public Dictionary<string, Siemens.TiaPortal.OpennessContracts.Enums.ExecutionResultMessageState> GetAllMessagesWithState()
        {
            // Keyed by message text, so identical texts collapse into one entry. The indexer
            // assignment below overwrites rather than throws, so the state of the last duplicate
            // in walk order wins.
            var messagesWithState = new Dictionary<string, Siemens.TiaPortal.OpennessContracts.Enums.ExecutionResultMessageState>();

            // Process download messages if available
            if (_downloadResult?.Messages != null)
            {
                foreach (var message in GetAllDownloadMessagesWithState())
                {
                    // Translate the Download result state to our common state enum
                    Siemens.TiaPortal.OpennessContracts.Enums.ExecutionResultMessageState state;

                    // Translate the download state to common state
                    switch (message.Value)
                    {
                        case Siemens.Engineering.Download.DownloadResultState.Success:
                            state = Siemens.TiaPortal.OpennessContracts.Enums.ExecutionResultMessageState.Success;
                            break;
                        case Siemens.Engineering.Download.DownloadResultState.Warning:
                            state = Siemens.TiaPortal.OpennessContracts.Enums.ExecutionResultMessageState.Warning;
                            break;
                        case Siemens.Engineering.Download.DownloadResultState.Error:
                            state = Siemens.TiaPortal.OpennessContracts.Enums.ExecutionResultMessageState.Error;
                            break;
                        // Any native state other than Success, Warning or Error, including
                        // Information, maps to Information.
                        default:
                            state = Siemens.TiaPortal.OpennessContracts.Enums.ExecutionResultMessageState.Information;
                            break;
                    }
                    messagesWithState[message.Key] = state;
                }
            }
            // Process compiler messages if available
            else if (_compilerResult?.Messages != null)
            {
                foreach (var message in GetAllCompilerMessagesWithPath())
                {
                    // Translate the Compiler result state to our common state enum
                    Siemens.TiaPortal.OpennessContracts.Enums.ExecutionResultMessageState state;

                    // Translate the compiler state to common state
                    switch (message.Value)
                    {
                        case Siemens.Engineering.Compiler.CompilerResultState.Success:
                            state = Siemens.TiaPortal.OpennessContracts.Enums.ExecutionResultMessageState.Success;
                            break;
                        case Siemens.Engineering.Compiler.CompilerResultState.Warning:
                            state = Siemens.TiaPortal.OpennessContracts.Enums.ExecutionResultMessageState.Warning;
                            break;
                        case Siemens.Engineering.Compiler.CompilerResultState.Error:
                            state = Siemens.TiaPortal.OpennessContracts.Enums.ExecutionResultMessageState.Error;
                            break;
                        default:
                            // Same fallback as for download states: any other compiler state maps
                            // to Information.
                            state = Siemens.TiaPortal.OpennessContracts.Enums.ExecutionResultMessageState.Information;
                            break;
                    }
                    // As above, a later duplicate text overwrites the earlier entry's state.
                    messagesWithState[message.Key] = state;
                }
            }

            return messagesWithState;
        }

        /// <summary>
        /// Gets all messages as simple strings
        /// </summary>
        public IReadOnlyList<string> GetAllMessages()
        {
            if (_downloadResult?.Messages != null)
            {
                // Unlike GetAllMessagesWithState, this keeps duplicates and preserves the
                // depth-first order of the walk.
                return this.GetAllDownloadMessagesWithState().Select(m => m.Key).ToList();
            }
            if (_compilerResult?.Messages != null)
            {
                // Compiler texts here include their " > " path prefix.
                return this.GetAllCompilerMessagesWithPath().Select(m => m.Key).ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Gets all messages with warning state
        /// </summary>
        public IReadOnlyList<string> GetWarnings()
        {
            // Only the result itself is checked, not its Messages. A download result with null
            // Messages still returns here, with an empty list, because the helper guards against
            // it.
            if (_downloadResult != null)
            {
                // Filters on each message's own state, not the overall result state. A warning
                // nested under a successful parent is still included.
                return this.GetAllDownloadMessagesWithState()
                    .Where(m => m.Value == Siemens.Engineering.Download.DownloadResultState.Warning)
                    .Select(m => m.Key).ToList();
            }
            if (_compilerResult != null)
            {
                return this.GetAllCompilerMessagesWithPath()
                    .Where(m => m.Value == Siemens.Engineering.Compiler.CompilerResultState.Warning)
                    .Select(m => m.Key).ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Gets all messages with error state
        /// </summary>
        public IReadOnlyList<string> GetErrors()
        {
            if (_downloadResult != null)
            {
                // Same walk as GetWarnings, filtered on the Error state instead.
                return this.GetAllDownloadMessagesWithState()
                    .Where(m => m.Value == Siemens.Engineering.Download.DownloadResultState.Error)
                    .Select(m => m.Key).ToList();
            }
            if (_compilerResult != null)
            {
                return this.GetAllCompilerMessagesWithPath()
                    .Where(m => m.Value == Siemens.Engineering.Compiler.CompilerResultState.Error)
                    .Select(m => m.Key).ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Gets all messages with information state
        /// </summary>
        public IReadOnlyList<string> GetInformation()
        {
            if (_downloadResult != null)
            {
                // Compares against the native Information state exactly. Unlike the dictionary
                // mapping, other unmapped states are not counted as information here.
                return this.GetAllDownloadMessagesWithState()
                    .Where(m => m.Value == Siemens.Engineering.Download.DownloadResultState.Information)
                    .Select(m => m.Key).ToList();
            }
            if (_compilerResult != null)
            {
                return this.GetAllCompilerMessagesWithPath()
                    .Where(m => m.Value == Siemens.Engineering.Compiler.CompilerResultState.Information)
                    .Select(m => m.Key).ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Gets the overall result state
        /// </summary>
        public Siemens.TiaPortal.OpennessContracts.Enums.ReturnCode GetResultState()
        {
            // Uses only the result's top-level State and never inspects the individual messages.
            if (_downloadResult != null)
            {
                switch (_downloadResult.State)
                {
                    case Siemens.Engineering.Download.DownloadResultState.Warning:
                        return Siemens.TiaPortal.OpennessContracts.Enums.ReturnCode.Warning;
                    case Siemens.Engineering.Download.DownloadResultState.Error:
                        return Siemens.TiaPortal.OpennessContracts.Enums.ReturnCode.Error;
                    // Success, and any other state not matched above, reports Success.
                    default:
                        return Siemens.TiaPortal.OpennessContracts.Enums.ReturnCode.Success;
                }
            }
            if (_compilerResult != null)
            {
                switch (_compilerResult.State)
                {
                    case Siemens.Engineering.Compiler.CompilerResultState.Warning:
                        return Siemens.TiaPortal.OpennessContracts.Enums.ReturnCode.Warning;
                    case Siemens.Engineering.Compiler.CompilerResultState.Error:
                        return Siemens.TiaPortal.OpennessContracts.Enums.ReturnCode.Error;
                    default:
                        return Siemens.TiaPortal.OpennessContracts.Enums.ReturnCode.Success;
                }
            }
            // With no result at all, for example after the parameterless constructor, failure is
            // reported.
            return Siemens.TiaPortal.OpennessContracts.Enums.ReturnCode.Error;
        }

        /// <summary>
        /// Writes all messages to the log
        /// </summary>
        public void PrintResult()
        {
            // Uses the same flattened, ordered list as GetAllMessages, including compiler path
            // prefixes.
            var messages = GetAllMessages();
            foreach (var message in messages)
            {
                // Every message is logged at Info level, whatever its warning or error state.
                _log.Info(message ?? "");
            }
        }
        #endregion
    }
}
