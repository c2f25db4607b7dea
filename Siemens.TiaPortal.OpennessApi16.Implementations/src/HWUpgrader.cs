/*
 * Provides two helpers for TIA Portal Openness objects. HwUpgrader finds the TiaPortal instance
 * that owns an engineering object by walking up its parent chain, and its upgrade entry points
 * only write log messages. CompilerHelper turns the tree of messages in a CompilerResult into flat
 * strings filtered by a level name, building each prefix from the Path values of the messages
 * above it, joined with " > ". While doing so it records whether any Error-state message matched,
 * so a caller runs GetCompilerMessages first and reads IsCompileFailed afterwards.
 */
using System;
using System.Collections.Generic;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.Compiler;
using Siemens.TiaPortal.OpennessContracts;
using log4net;


namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// Holds only a logger; each method takes the engineering object it works on as an argument, so
    /// one instance can serve any number of device items.
    /// </summary>
    public class HwUpgrader
    {
        /// <summary>
        /// Climbs the Parent chain one level per recursive call and returns the first ancestor that
        /// is a TiaPortal, or null when an object with no parent is reached first. The object
        /// passed in is never tested itself, only its ancestors; for an object three levels below
        /// the portal the method recurses twice before the cast succeeds.
        /// </summary>
        public Siemens.Engineering.TiaPortal GetTiaPortalParent(IEngineeringObject obj)
        {
            if (obj.Parent == null)
                return null;
            if (obj.Parent is Siemens.Engineering.TiaPortal)
            {
                return (Siemens.Engineering.TiaPortal)obj.Parent;
            }
            return GetTiaPortalParent(obj.Parent);
        }

        /// <summary>
        /// Upgrade Hardware Version Firmware And Device Version.
        /// Not supported at this version; only a log message is written.
        /// </summary>
        /// <param name="deviceItemToUpgrade">Upgrade Hardware Item</param>
        public void UpgradeHardwareFirmwareAndDeviceVersion(DeviceItem deviceItemToUpgrade)
        {
          // The device item is never read; the call writes one Info entry and changes nothing in
          // the project.
          _log.Info("This feature is not supported at this TIA Openess version");
        }

        /// <summary>
        /// Upgrade Hardware Firmware only.
        /// Not supported at this version; only a log message is written.
        /// </summary>
        /// <param name="deviceItemToUpgrade">Upgrade Hardware Item</param>
        public void UpgradeHardwareFirmwareOnly(DeviceItem deviceItemToUpgrade)
        {
            // Same no-op as above, but logged at Warn level rather than Info.
            _log.Warn("This feature is not supported at this version");
        }

        /// <summary>
        /// Logs a warning and always returns false, so any caller treats the safety administration
        /// check as not passed.
        /// </summary>
        private bool CheckSafetyAdministration(DeviceItem deviceItemToUpgrade)
        {
            _log.Warn("This feature is not supported at this version");
            return false;
        }

        /// <summary>
        /// Per-instance logger named after HwUpgrader.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(HwUpgrader));
    }

    /// <summary>
    /// State is kept across calls on one instance: _compilerResults is replaced on each
    /// GetCompilerMessages call, while _compileFailed is only ever set to true and never cleared.
    /// </summary>
    public class CompilerHelper
    {
        /// <summary>
        /// Hidden from debugger variable views.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private List<string> _compilerResults;

        private bool _compileFailed = false;
        /// <summary>
        /// True once any "Error"-level GetCompilerMessages call on this instance has matched a
        /// message in Error state; calls with other levels, including "All", never set it.
        /// </summary>
        public bool IsCompileFailed()
        {
            return this._compileFailed;
        }

        /// <summary>
        /// Per-instance logger named after CompilerHelper.
        /// </summary>
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(CompilerHelper));

        /// <summary>
        /// Gets a formatted list of compiler messages based on the logLevel you select.
        /// 
        /// This helper class is designed to properly format the messages from the compile process in a way that
        /// is easier to apply test logic with based on log levels
        /// </summary>
        /// <param name="compilerResult">valid compilerResult from any Engineering software compile result</param>
        /// <param name="logLevel">One of the following: All,Error,Warning,Success,Information</param>
        /// <returns>The formatted compiler messages.</returns>
        public List<string> GetCompilerMessages(CompilerResult compilerResult, string logLevel)
        {
            // A new list is created on every call, so the returned list holds only this call's
            // matches and a list returned earlier is not changed by later calls.
            this._compilerResults = new List<string>();
            string rootPath = string.Empty;

            try
            {
                foreach (CompilerResultMessage subMessage in compilerResult.Messages)
                {
                    // A top-level message with a non-blank Path gives the prefix "Path > " to
                    // itself and to its descendants; Trim(' ') removes only spaces, so a path of
                    // spaces alone adds no prefix.
                    if (subMessage.Path != null && !string.IsNullOrEmpty(subMessage.Path.Trim(' ')))
                    {
                        rootPath = subMessage.Path + " > ";
                    }

                    // Each top-level message is walked depth first, so matches are appended in the
                    // order they appear in the result tree.
                    this.GetRootPaths(subMessage, rootPath, logLevel);
                }
            }
            catch (Exception ex) when (ex is EngineeringException || ex is  NonRecoverableException)
            {
                // Engineering failures while reading the result are rethrown as
                // OpennessAccessException with the trimmed message; other exception types pass
                // through unchanged.
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return this._compilerResults;
        }

        /// <summary>
        /// Forwards its arguments to GetSubEntries unchanged; the two methods call each other to
        /// recurse through nested messages.
        /// </summary>
        private void GetRootPaths(CompilerResultMessage compilerResultMessage, string rootPath, string logLevel)
        {
            this.GetSubEntries(compilerResultMessage, rootPath, logLevel);
        }

        /// <summary>
        /// A message with a non-blank Description is treated as a leaf: it is filtered by logLevel
        /// and its children are not visited. A blank Description only passes its path prefix down
        /// to the children. Example: prefix "PLC_1 &gt; ", child Path "Main", child Description
        /// "Tag missing", State Error and level "Error" give "Error: PLC_1 &gt; Main &gt; Tag
        /// missing".
        /// </summary>
        private void GetSubEntries(CompilerResultMessage compilerResultMessage, string messagePath, string logLevel)
        {
            string formattedString = messagePath;

            // Only space characters are trimmed, so a description made of tabs or line breaks
            // still counts as text and is formatted.
            if (!string.IsNullOrEmpty(compilerResultMessage.Description.Trim(' ')))
            {
                // Level names are compared exactly and case-sensitively. Each named level keeps
                // only messages in that state, and each kept line is built as "State: prefix +
                // Description".
                switch (logLevel)
                {
                    case "Error":
                        if (compilerResultMessage.State == CompilerResultState.Error)
                        {
                            CompilerResultState compilerResultState = compilerResultMessage.State;
                            formattedString = compilerResultState.ToString() + ": " + formattedString + compilerResultMessage.Description;
                            this._compilerResults.Add(formattedString);
                            // This is the only place that sets the failure flag read by
                            // IsCompileFailed.
                            this._compileFailed = true;
                        }

                        break;
                    case "Warning":
                        if (compilerResultMessage.State == CompilerResultState.Warning)
                        {
                            CompilerResultState compilerResultState = compilerResultMessage.State;
                            formattedString = compilerResultState.ToString() + ": " + formattedString + compilerResultMessage.Description;
                            this._compilerResults.Add(formattedString);
                        }

                        break;
                    case "Information":
                        if (compilerResultMessage.State == CompilerResultState.Information)
                        {
                            CompilerResultState compilerResultState = compilerResultMessage.State;
                            formattedString = compilerResultState.ToString() + ": " + formattedString + compilerResultMessage.Description;
                            this._compilerResults.Add(formattedString);
                        }

                        break;
                    case "Success":
                        if (compilerResultMessage.State == CompilerResultState.Success)
                        {
                            CompilerResultState compilerResultState = compilerResultMessage.State;
                            formattedString = compilerResultState.ToString() + ": " + formattedString + compilerResultMessage.Description;
                            this._compilerResults.Add(formattedString);
                        }

                        break;
                    // "All" keeps a leaf message whatever its state.
                    case "All":
                        {
                            CompilerResultState compilerResultState = compilerResultMessage.State;
                            formattedString = compilerResultState.ToString() + ": " + formattedString + compilerResultMessage.Description;
                            this._compilerResults.Add(formattedString);
                        }
                        break;
                    // Any other string, including null or a differently cased level name, keeps
                    // only leaf messages whose description contains "Compiling finished", whatever
                    // their state.
                    default:
                        if(compilerResultMessage.Description.Contains("Compiling finished")){
                            CompilerResultState compilerResultState = compilerResultMessage.State;
                            formattedString = compilerResultState.ToString() + ": " + formattedString + compilerResultMessage.Description;
                            this._compilerResults.Add(formattedString);
                        }
                        break;
                }

                // Returning here means the children of a described message are never formatted.
                return;
            }

            // With several children, each child builds its own prefix from formattedString, so one
            // sibling's path never leaks into another's.
            if (compilerResultMessage.Messages.Count > 1)
            {
                foreach (CompilerResultMessage subMessage in compilerResultMessage.Messages)
                {
                    if (subMessage.Path != null && !string.IsNullOrEmpty(subMessage.Path.Trim(' ')))
                    {
                        GetRootPaths(subMessage, formattedString + subMessage.Path + " > ", logLevel);
                    }
                    else
                    {
                        GetRootPaths(subMessage, formattedString, logLevel);
                    }
                }
            }

            // With exactly one child, the prefix is extended inline and GetSubEntries is called
            // directly; the output matches the branch above. With no children and a blank
            // description, nothing is added.
            if (compilerResultMessage.Messages.Count == 1)
            {
                foreach (CompilerResultMessage subMessage in compilerResultMessage.Messages)
                {
                    if (subMessage.Path != null && !string.IsNullOrEmpty(subMessage.Path.Trim(' ')))
                    {
                        formattedString = formattedString + subMessage.Path + " > ";
                    }

                    GetSubEntries(subMessage, formattedString, logLevel);
                }
            }
        }
    }

}
