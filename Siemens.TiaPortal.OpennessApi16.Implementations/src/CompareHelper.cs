/*
 * Flattens a TIA Portal compare result tree into text messages. GetCompareMessages walks each
 * child of the root element, and GetRootPaths and GetSubEntries recurse depth-first, building a "
 * > "-separated path from left names. One line is recorded for each Added, Deleted or Changed
 * element. Messages collect in a field list that each GetCompareMessages call replaces, and any
 * recorded difference sets the flag that IsContentDifferent reports.
 */
using Siemens.Engineering;
using Siemens.Engineering.Compare;
using Siemens.TiaPortal.OpennessApi16.Interfaces;
using Siemens.TiaPortal.OpennessContracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using log4net;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{

    public class CompareHelper
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(CompareHelper));

        #region PROPERTY
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<string> _compareResults;
        /// <summary>
        /// Set only by GetSubEntries, whenever it records a message.
        /// </summary>
        private bool _contentIsDifferent = false;

        #endregion

        #region PUBLIC
        public bool IsContentDifferent()
        {
            return _contentIsDifferent;
        }
        public List<string> GetCompareMessages(CompareResult compareResult)
        {
            // A new list on each call, so messages from an earlier comparison are not returned
            // again.
            _compareResults = new List<string>();
            var rootPath = string.Empty;
            try
            {
                foreach (CompareResultElement resultChildElement in compareResult.RootElement.Elements) //ROOT
                {
                    // The prefix changes only for a non-empty left name, so a child with an empty
                    // one reuses the previous child's prefix.
                    if (resultChildElement.LeftName != null && !String.IsNullOrEmpty(resultChildElement.LeftName))
                        rootPath = resultChildElement.LeftName + " > ";
                    GetRootPaths(resultChildElement, rootPath);
                }
            }
            catch (Exception ex) when (ex is EngineeringException ||
                                       ex is NonRecoverableException)
            {
                // Only these two Openness exception kinds are wrapped, with their message trimmed;
                // other exceptions propagate unchanged.
                throw new OpennessAccessException(ex.Message?.Trim());
            }
            return _compareResults;
        }
        #endregion 
        #region PRIVATE
        private void GetRootPaths(CompareResultElement compareResultElement, string rootPath)
        {
            GetSubEntries(compareResultElement, rootPath);
        }
        private void GetSubEntries(CompareResultElement compareResultElement, string messagePath)
        {
            var path = messagePath;
            if (compareResultElement.ComparisonResult == CompareResultState.Added ||
                compareResultElement.ComparisonResult == CompareResultState.Deleted ||
                 compareResultElement.ComparisonResult == CompareResultState.Changed
                )
            {
                // With parent path "Blocks > " and a changed child whose names are both "Main",
                // the child receives "Blocks > Main > " and this adds "Changed: Blocks > Main >
                // Main ::: Main".
                _compareResults.Add(compareResultElement.ComparisonResult.ToString() + ": " + path + compareResultElement.LeftName + " ::: " + compareResultElement.RightName);
                _contentIsDifferent = true;
            }
                
            // Elements in any other state still descend into their children, so differences nested
            // under them are found.
            if (compareResultElement.Elements.Count >= 1)
            {
                foreach (CompareResultElement resultChildElement in compareResultElement.Elements)
                {
                    // The child path extends the local path with the child's left name.
                    GetRootPaths(resultChildElement, path + resultChildElement.LeftName + " > ");
                }
            }
        }
        #endregion 
    }
}
