/*
 * Walks a TIA Portal Openness CompareResult tree depth-first and turns every element whose state
 * is ObjectsDifferent, LeftMissing or RightMissing into a text line. GetCompareMessages starts a
 * fresh message list and visits each top-level element. GetRootPaths forwards to GetSubEntries,
 * which records the element and recurses into its children with a growing " > "-separated path.
 * The message list and the difference flag are instance state shared by these calls.
 */
using System;
using System.Collections.Generic;
using Siemens.Engineering.Compare;
using Siemens.Engineering;
using Siemens.TiaPortal.OpennessContracts;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{

    /// <summary>
    /// CompareHelper for providing comparison results
    /// </summary>
    public class CompareHelper
    {
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(CompareHelper));
        private List<string> _compareResults;
        /// <summary>
        /// Set to true by GetSubEntries whenever it records an entry.
        /// </summary>
        private bool _contentIsDifferent = default;

        /// <summary>
        /// Returns true if the compared objects are not identical
        /// </summary>
        /// <returns></returns>
        public bool IsContentDifferent() => _contentIsDifferent;

        /// <summary>
        /// Returns the comparison result as string list
        /// </summary>
        /// <param name="compareResult"></param>
        /// <returns></returns>
        public List<string> GetCompareMessages(CompareResult compareResult)
        {
            // A new list is created on each call, so the returned list holds only this
            // comparison's messages.
            _compareResults = new List<string>();
            string rootPath = string.Empty;

            try
            {
                foreach (CompareResultElement compareResultElement in compareResult.RootElement.Elements)
                {
                    if ((null != compareResultElement.LeftName) &&
                            (!string.IsNullOrEmpty(compareResultElement.LeftName)))
                    {
                        rootPath = compareResultElement.LeftName + " > ";
                    }

                    GetRootPaths(compareResultElement, rootPath);
                }
            }
            catch (Exception ex) when (ex is EngineeringException ||
                                       ex is NonRecoverableException)
            {
                // Only Openness engineering failures are wrapped in OpennessAccessException, with
                // a trimmed message; any other exception passes through unchanged.
                throw new OpennessAccessException(ex.Message?.Trim());
            }

            return _compareResults;
        }

        private void GetRootPaths(CompareResultElement compareResultElement, string rootPath)
        {
            GetSubEntries(compareResultElement, rootPath);
        }

        private void GetSubEntries(CompareResultElement compareResultElement,
            string messagePath)
        {
            var path = messagePath;

            if (compareResultElement.ComparisonResult == CompareResultState.ObjectsDifferent ||
                compareResultElement.ComparisonResult == CompareResultState.LeftMissing ||
                compareResultElement.ComparisonResult == CompareResultState.RightMissing)
            {
                // Each message is the state, a colon, the accumulated path, the left name, " :::
                // ", and then the right name.
                _compareResults.Add(compareResultElement.ComparisonResult.ToString() + ": " + path +
                                    compareResultElement.LeftName + " ::: " + compareResultElement.RightName);

                _contentIsDifferent = true;
            }

            // Each child is passed the parent path plus its own left name and " > ", so nesting
            // depth appears as a chain of names.
            if (compareResultElement.Elements.Count >= 1)
                foreach (CompareResultElement subResultElement in compareResultElement.Elements)
                    GetRootPaths(subResultElement,
                                          path + subResultElement.LeftName +
                                          " > ");
        }
    }
}
