/*
 * Flattens a compiler result tree into a list of text lines filtered by a level name, and
 * remembers whether an error was seen. GetCompilerMessages hands each top-level message and its
 * path prefix to GetSubEntries. GetSubEntries follows child messages and builds a path chain
 * joined by " > " until it reaches a message with a non-blank description. That message becomes
 * one line of the form "State: path > ... > description", which the level switch keeps or drops.
 * The line list is rebuilt on every call, while the failed flag lives on the instance and is read
 * through IsCompileFailed after a call.
 */
using Siemens.Engineering.Compiler;
using System.Collections.Generic;
using Siemens.Engineering.SW;
using log4net;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public class CompilerHelper
    {
        private ILog _log = LogManager.GetLogger(typeof(CompilerHelper));

        /// <summary>
        /// Filled by the switch in GetSubEntries during one GetCompilerMessages call and returned
        /// by that call; the attribute hides it from debugger variable windows.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private List<string> _compilerResults;
        /// <summary>
        /// Set to true when an error-state message passes the "Error" or "All" filter; nothing in
        /// this class sets it back to false.
        /// </summary>
        private bool _compileFailed = false;
        public bool IsCompileFailed()
        {
            return _compileFailed;
        }
        /// <summary>
        /// Returns the lines for the messages in compilerResult that match logLevel. Openness
        /// engineering failures during the walk are rethrown as OpennessAccessException with the
        /// trimmed message, and the partly filled list is not returned.
        /// </summary>
        public List<string> GetCompilerMessages(CompilerResult compilerResult, string logLevel)
        {
            _compilerResults = new List<string>();
            string messagePath = string.Empty;
            try
            {
                foreach (CompilerResultMessage compilerResultMessage in compilerResult.Messages)
                {
                    // A top-level message with a non-blank path starts the prefix, e.g. path
                    // "PLC_1" gives "PLC_1 > ".
                    if (compilerResultMessage.Path != null && !string.IsNullOrEmpty(compilerResultMessage.Path.Trim(' ')))
                    {
                        messagePath = compilerResultMessage.Path + " > ";
                    }
                    GetRootPaths(compilerResultMessage, messagePath, logLevel);
                }
            }
            catch (System.Exception ex) when (ex is Siemens.Engineering.EngineeringException || ex is Siemens.Engineering.NonRecoverableException)
            {
                throw new Siemens.TiaPortal.OpennessContracts.OpennessAccessException(ex.Message?.Trim());
            }
            return _compilerResults;
        }

        /// <summary>
        /// Passes straight through to GetSubEntries; it is used for each top-level message and for
        /// each child when a message has several children.
        /// </summary>
        private void GetRootPaths(CompilerResultMessage compilerResultMessage, string rootPath, string logLevel)
        {
            GetSubEntries(compilerResultMessage, rootPath, logLevel);
        }

        /// <summary>
        /// Emits one line for this message or descends into its children, never both: a non-blank
        /// description ends the branch, so children of such a message are not visited. Example with
        /// level "All": root path "PLC_1" with a blank description, one child "Main" with a blank
        /// description, and a grandchild with a blank path, description "Block compiled" and state
        /// Success give "Success: PLC_1 &gt; Main &gt; Block compiled".
        /// </summary>
        private void GetSubEntries(CompilerResultMessage compilerResultMessage, string messagePath, string logLevel)
        {
            string subMessage = messagePath;

            if (!string.IsNullOrEmpty(compilerResultMessage.Description.Trim(' ')))
            {
                // Level names are matched exactly and case-sensitively. Each named level keeps
                // only messages of that state, while "All" keeps every message.
                switch (logLevel)
                {
                    // Only the "Error" and "All" levels set the failed flag. With other levels, errors are
                    // neither collected nor flagged.
                    case "Error":
                        if (compilerResultMessage.State == CompilerResultState.Error)
                        {
                            subMessage = compilerResultMessage.State + ": " + subMessage + compilerResultMessage.Description;
                            _compilerResults.Add(subMessage);
                            _compileFailed = true;
                        }
                        break;
                    case "Warning":
                        if (compilerResultMessage.State == CompilerResultState.Warning)
                        {
                            subMessage = compilerResultMessage.State + ": " + subMessage + compilerResultMessage.Description;
                            _compilerResults.Add(subMessage);
                        }
                        break;
                    case "Information":
                        if (compilerResultMessage.State == CompilerResultState.Information)
                        {
                            subMessage = compilerResultMessage.State + ": " + subMessage + compilerResultMessage.Description;
                            _compilerResults.Add(subMessage);
                        }
                        break;
                    case "Success":
                        if (compilerResultMessage.State == CompilerResultState.Success)
                        {
                            subMessage = compilerResultMessage.State + ": " + subMessage + compilerResultMessage.Description;
                            _compilerResults.Add(subMessage);
                        }
                        break;
                    case "All":
                        subMessage = compilerResultMessage.State + ": " + subMessage + compilerResultMessage.Description;
                        _compilerResults.Add(subMessage);
                        if (compilerResultMessage.State == CompilerResultState.Error)
                        {
                            _compileFailed = true;
                        }
                        break;
                    // Any other level name, including null, keeps only messages whose description
                    // contains "Compiling finished", whatever their state.
                    default:
                        if (compilerResultMessage.Description.Contains("Compiling finished"))
                        {
                            subMessage = compilerResultMessage.State + ": " + subMessage + compilerResultMessage.Description;
                            _compilerResults.Add(subMessage);
                        }
                        break;
                }
                return;
            }

            // With several children, each child gets its own copy of the prefix extended by its
            // own path, so siblings never see each other's path.
            if (compilerResultMessage.Messages.Count > 1)
            {
                foreach (CompilerResultMessage subEntry in compilerResultMessage.Messages)
                {
                    if (subEntry.Path != null && !string.IsNullOrEmpty(subEntry.Path.Trim(' ')))
                    {
                        GetRootPaths(subEntry, subMessage + subEntry.Path + " > ", logLevel);
                    }
                    else
                    {
                        GetRootPaths(subEntry, subMessage, logLevel);
                    }
                }
            }
            // With exactly one child the prefix is extended in place, and a child with a blank
            // path inherits the prefix unchanged. With zero children the branch ends without
            // output.
            if (compilerResultMessage.Messages.Count == 1)
            {
                foreach (CompilerResultMessage subEntry in compilerResultMessage.Messages)
                {
                    if (subEntry.Path != null && !string.IsNullOrEmpty(subEntry.Path.Trim(' ')))
                    {
                        subMessage = subMessage + subEntry.Path + " > ";
                    }
                    GetSubEntries(subEntry, subMessage, logLevel);
                }
            }
        }


    }
}
