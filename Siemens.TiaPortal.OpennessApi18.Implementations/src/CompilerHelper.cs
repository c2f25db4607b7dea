/*
 * Flattens a compiler result tree into text lines filtered by a requested state name, and records
 * whether an error was collected. GetCompilerMessages resets the shared _compilerResults list and
 * hands each top-level message, with a " > "-terminated path prefix, to GetRootPaths, which only
 * forwards to GetSubEntries. GetSubEntries walks down child messages, extending the path, until it
 * reaches a message with a non-blank description; it then keeps or drops that message according to
 * logLevel. Collecting an Error-state message under "Error" or "All" sets _compileFailed, which
 * IsCompileFailed reports. Engineering exceptions raised while reading the result are rethrown as
 * OpennessAccessException.
 */
using log4net;
using Siemens.Engineering.Compiler;
using Siemens.TiaPortal.OpennessContracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;


namespace Siemens.TiaPortal.OpennessApi18.Implementations
{
    public class CompilerHelper
    {
        readonly ILog _log = LogManager.GetLogger(typeof(CompilerHelper));

        /// <summary>
        /// Gets the compiler results.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<string> _compilerResults;

        /// <summary>
        /// Only ever set to true in this class, so once an error is collected the flag stays true
        /// for later GetCompilerMessages calls on the same instance.
        /// </summary>
        private bool _compileFailed = false;
        /// <summary>
        /// Determines whether [is compile failed].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is compile failed]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsCompileFailed()
        {
            return _compileFailed;
        }

        /// <summary>
        /// Gets the compiler messages.
        /// </summary>
        /// <param name="compilerResult">The compiler result.</param>
        /// <param name="logLevel">Specify the desired log level ; Error, Warning, Information, Success, All</param>
        public List<string> GetCompilerMessages(CompilerResult compilerResult, string logLevel)
        {
            // A new list each call, so a list returned earlier is not appended to; GetSubEntries
            // adds to this field rather than to a local.
            _compilerResults = new List<string>();
            // Declared outside the loop, so a top-level message with a blank Path reuses the
            // prefix of the last earlier message that had one.
            string messagePath = string.Empty;
            try
            {
                foreach (CompilerResultMessage compilerResultMessage in compilerResult.Messages )
                {
                    // Blank means null, empty or only spaces; Trim(' ') strips space characters
                    // only.
                    if (compilerResultMessage.Path != null && !string.IsNullOrEmpty(compilerResultMessage.Path.Trim(' ')))
                    {
                        messagePath = compilerResultMessage.Path + " > ";
                    }
                    GetRootPaths(compilerResultMessage, messagePath, logLevel);

                }
            }
            catch (Exception ex) when (ex is Engineering.EngineeringException || ex is Engineering.NonRecoverableException)
            {
                // Only these two engineering exception types are wrapped; the message is trimmed,
                // and a null message stays null.
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return _compilerResults;
        }

        /// <summary>
        /// Gets the root paths.
        /// </summary>
        /// <param name="compilerResultMessage">The compiler result message.</param>
        /// <param name="rootPath">The root path.</param>
        /// <param name="logLevel">The log level</param>
        private void GetRootPaths(CompilerResultMessage compilerResultMessage, string rootPath, string logLevel)
        {
            GetSubEntries(compilerResultMessage, rootPath, logLevel);
        }
        /// <summary>
        /// Gets the sub entries.
        /// </summary>
        /// <param name="compilerResultMessage">The compiler result message.</param>
        /// <param name="messagePath">The message path.</param>
        /// <param name="logLevel">The log level</param>
        private void GetSubEntries(CompilerResultMessage compilerResultMessage, string messagePath, string logLevel)
        {
            // Local copy, so path segments added in the single-child branch do not leak into the
            // caller's prefix.
            string localMessagePath = messagePath;

            // A non-blank description ends the walk at this message: it is kept or dropped below,
            // and its children are never visited.
            if (!string.IsNullOrEmpty(compilerResultMessage.Description.Trim(' ')))
            {
                // Each kept line is State, ": ", path, then description; e.g. a Warning with path
                // "PLC_1 > Main > " and description "x" gives "Warning: PLC_1 > Main > x" under
                // "Warning" and nothing under "Error".
                switch (logLevel)
                {
                    case "Error":
                        if (compilerResultMessage.State == CompilerResultState.Error)
                        {
                            localMessagePath = compilerResultMessage.State + ": " + localMessagePath + compilerResultMessage.Description;
                            _compilerResults.Add(localMessagePath);
                            // Compiling counts as failed when the "Error" or "All" level is
                            // requested and an error message is actually collected.
                            _compileFailed = true;
                        }
                        break;
                    case "Warning":
                        if (compilerResultMessage.State == CompilerResultState.Warning)
                        {
                            localMessagePath = compilerResultMessage.State + ": " + localMessagePath + compilerResultMessage.Description;
                            _compilerResults.Add(localMessagePath);
                        }
                        break;
                    case "Information":
                        if (compilerResultMessage.State == CompilerResultState.Information)
                        {
                            localMessagePath = compilerResultMessage.State + ": " + localMessagePath + compilerResultMessage.Description;
                            _compilerResults.Add(localMessagePath);
                        }
                        break;
                    case "Success":
                        if (compilerResultMessage.State == CompilerResultState.Success)
                        {
                            localMessagePath = compilerResultMessage.State + ": " + localMessagePath + compilerResultMessage.Description;
                            _compilerResults.Add(localMessagePath);
                        }
                        break;
                    // Keeps every state, and still flags the compile as failed for Error messages.
                    case "All":
                        {
                            localMessagePath = compilerResultMessage.State + ": " + localMessagePath + compilerResultMessage.Description;
                            _compilerResults.Add(localMessagePath);
                            if (compilerResultMessage.State == CompilerResultState.Error)
                            {
                                _compileFailed = true;
                            }
                        }
                        break;
                    // Any other logLevel, including a different letter case such as "error", keeps
                    // only descriptions containing "Compiling finished", whatever their state.
                    default:
                        if (compilerResultMessage.Description.Contains("Compiling finished"))
                        {
                            localMessagePath = compilerResultMessage.State + ": " + localMessagePath + compilerResultMessage.Description;
                            _compilerResults.Add(localMessagePath);
                        }
                        break;
                }
                return;
            }

            // With several children, each child gets this level's prefix plus its own path, so
            // siblings never see each other's segments.
            if (compilerResultMessage.Messages.Count > 1)
            {
                foreach (CompilerResultMessage compilerResultSubMessage in compilerResultMessage.Messages)
                {
                    if (compilerResultSubMessage.Path != null && !string.IsNullOrEmpty(compilerResultSubMessage.Path.Trim(' ')))
                    {
                        GetRootPaths(compilerResultSubMessage, localMessagePath + compilerResultSubMessage.Path + " > ", logLevel);
                    }
                    else
                    {
                        GetRootPaths(compilerResultSubMessage, localMessagePath, logLevel);
                    }
                }
            }
            // With exactly one child, its path is appended and the walk continues directly; with
            // no children and a blank description, nothing is added.
            if (compilerResultMessage.Messages.Count == 1)
            {
                foreach (CompilerResultMessage compilerResultSubMessage in compilerResultMessage.Messages)
                {
                    if (compilerResultSubMessage.Path != null && !string.IsNullOrEmpty(compilerResultSubMessage.Path.Trim(' ')))
                    {
                        localMessagePath = localMessagePath + compilerResultSubMessage.Path + " > ";
                    }
                    GetSubEntries(compilerResultSubMessage, localMessagePath, logLevel);
                }
            }
        }
    }
}
