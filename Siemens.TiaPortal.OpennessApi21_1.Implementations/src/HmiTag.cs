/*
 * Wraps a single HMI tag from either the classic Tag model or the unified HmiTag model behind
 * HmiDataBase. Classic tags export to SimaticML files. Unified tags cannot be exported, and
 * neither model can generate external sources or export SimaticSD documents. The folder path is
 * built by walking up the Openness parent chain, and deletion works for both models before the
 * wrapper is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.Communication;
using Siemens.Engineering.Hmi.Tag;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.HmiTags;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using UnifiedHmiTag = Siemens.Engineering.HmiUnified.HmiTags.HmiTag;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <inheritdoc cref="IHmiTag" />
    public sealed class HmiTag : HmiDataBase, IHmiTag
    {
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(HmiTag));

        /// <summary>
        /// Opennes object that represents HMI tag
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly IEngineeringObject _hmiTag;

        /// <inheritdoc cref="HmiTag" />
        /// <param name="hmiTag">Tag object</param>
        /// <exception cref="ArgumentNullException">When hmiTag is null</exception>
        internal HmiTag(Tag hmiTag) : base(hmiTag, log4net.LogManager.GetLogger(typeof(HmiTag)))
        {
            // Classic marker; _name, InnerExport and InnerDelete read it back through GetHmiType()
            // to choose the Tag cast.
            hmiType = HmiType.HmiClassic;
            
            _hmiTag = hmiTag ?? throw new ArgumentNullException(nameof(HmiTag));
        }
        
        /// <inheritdoc cref="HmiTag" />
        /// <param name="hmiTag">UnifiedHmiTag object</param>
        /// <exception cref="ArgumentNullException">When hmiTag is null</exception>
        internal HmiTag(UnifiedHmiTag hmiTag) : base(hmiTag, log4net.LogManager.GetLogger(typeof(HmiTag)))
        {
            hmiType = HmiType.HmiUnified;
            
            _hmiTag = hmiTag ?? throw new ArgumentNullException(nameof(HmiTag));
        }

        /// <inheritdoc />
        public override string _name => GetHmiType() switch
        {
            HmiType.HmiClassic => ((Tag)_hmiTag).Name,
            _ => ((UnifiedHmiTag)_hmiTag).Name
        };

        public override List<string> _supportedExportFormats { get; }

        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // Only classic tags reach an Openness Export call. For unified tags the exception is
            // thrown before any export is attempted.
            if (GetHmiType() == HmiType.HmiClassic)
            {
                ((Tag)_hmiTag).Export(new FileInfo(filePath),
                    ParseOptions(exportOptions));
                this._log.Info($"Hmi Tag: {((Tag)_hmiTag).Name} exported successfully");   
            }
            else
            {
                throw new NotSupportedException("Hmi unified tags cannot be exported");
            }
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure) =>
            throw new NotSupportedException("Hmi Tag can not generate external source");

        protected override void InnerExportAsDocuments(DirectoryInfo dir,string fileNameWithoutExtension) =>
            throw new NotSupportedException("Hmi Tag can not be exported as SimaticSD");

        /// <summary>
        /// Returning null from InitializeLifetimeService gives the object an infinite remoting
        /// lease, so the remoting lease manager does not expire it while it is referenced across
        /// application domains.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService() => null;

        protected override List<string> GetParentGroupName()
        {
            // Names are collected from the innermost parent outward, so each one is inserted at
            // index 0 to give a root-first path.
            List<string> groupList = new List<string>();

            IEngineeringObject parentObject = ((IEngineeringInstance)_hmiTag).Parent;
            // Walks up while the parent is a classic TagTable or TagUserFolder. For example, a tag
            // in table Motors inside folder Line1 yields Line1, Motors.
            while (parentObject != null)
            {
                if (parentObject is TagTable tagTable)
                {
                    string tableName = tagTable.Name;
                    // A null name is skipped, but the walk still moves up through that container.
                    if (tableName != null)
                    {
                        groupList.Insert(0, tableName);
                    }
                    parentObject = tagTable.Parent;
                }
                else if (parentObject is TagUserFolder tagFolder)
                {
                    string folderName = tagFolder.Name;
                    if (folderName != null)
                    {
                        groupList.Insert(0, folderName);
                    }
                    parentObject = tagFolder.Parent;
                }
                else
                {
                    // The first parent of any other type ends the walk. The result is therefore
                    // never null, but it may be empty.
                    break;
                }
            }
            return groupList;
        }

        public override string GetType()
        {
            // The constant result is the same for both models. _name is read first for the log
            // messages.
            _log.Info($"Retrieving type for HMI tag '{this._name}'...");
            _log.Debug($"Type for HMI tag '{this._name}': {nameof(HmiTag)}");
            
            return nameof(HmiTag);
        }

        /// <summary>
        /// Deletes the wrapped tag of either model.
        /// </summary>
        protected override void InnerDelete()
        {
            if (GetHmiType() == HmiType.HmiClassic)
            {
                ((Tag)_hmiTag).Delete();
            }
            else
            {
                ((UnifiedHmiTag)_hmiTag).Delete();
            }
            // Follows only a Delete call that returned without throwing.
            Dispose();
        }
    }
}
