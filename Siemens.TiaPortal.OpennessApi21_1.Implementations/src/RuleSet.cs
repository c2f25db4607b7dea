/*
 * Wraps a style-guide rule set from the Openness test suite behind IRuleSet, exposing its name, an
 * export to an XML file named after the rule set, and deletion. Engineering-side failures in the
 * try blocks are rethrown as OpennessAccessException with the trimmed message, and the object is
 * also passed to the BaseScripting base with a logger.
 */
using System;
using System.Diagnostics;
using System.IO;
using Siemens.Engineering;

using Siemens.Engineering.TestSuite.StyleGuide;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using log4net;


namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public sealed class RuleSet : BaseScripting, IRuleSet
    {
        #region fields
            
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Engineering.TestSuite.StyleGuide.RuleSet _ruleSet;

        private ILog _log = LogManager.GetLogger(typeof(RuleSet));

        #endregion

        internal RuleSet(Engineering.TestSuite.StyleGuide.RuleSet ruleSet) : base(ruleSet, LogManager.GetLogger(typeof(RuleSet)))
        {
            _ruleSet = ruleSet ?? throw new ArgumentNullException(nameof(ruleSet));
        }

        #region All host and interface depending method

        public string GetName()
        {
            try
            {
              
                
                return _ruleSet.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {

                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
        /// <summary>
        /// Returns the SaveToFile result. Any existing file of the same name is deleted first, and
        /// the target folder is created if it is missing. Only the save and the log call are inside
        /// the try, so I/O errors from the delete or from the directory creation pass through
        /// unchanged.
        /// </summary>
        public bool Export(string targetDirectoryPath)
        {
            const string extension ="xml"; 
            var filePath = BasicHelper.BuildPath(targetDirectoryPath, null, _ruleSet.Name,extension);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            var directoryPath = BasicHelper.NameToPathName(targetDirectoryPath);
            Directory.CreateDirectory(directoryPath);
            try
            {
                var result = _ruleSet.SaveToFile(new FileInfo(filePath));
                _log.Info("Rule Set: " + _ruleSet.Name + " exported successfully");
                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Delete runs before Dispose, because it needs the underlying rule set to still be usable.
        /// </summary>
        protected override void InnerDelete()
        {
            _ruleSet.Delete();

            //free runtime COM object
            Dispose();
        }
        #endregion
    }
}
