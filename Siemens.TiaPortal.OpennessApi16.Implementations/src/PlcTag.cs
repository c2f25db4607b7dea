/*
 * Wraps one engineering PLC tag so that the shared export, naming and path logic of PlcDataBase
 * works on it. Only SimaticML export is implemented. Export in the base class builds the file
 * path, deletes any old file and creates the folder, then calls InnerExport here. The other two
 * Inner export methods throw NotSupportedException, which the base class's exception filter does
 * not catch, so callers receive it unwrapped.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Tags;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public sealed class PlcTag : PlcDataBase, IPlcTag
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.SW.Tags.PlcTag _plcTag;

        /// <summary>
        /// This class keeps its own logger field, and the base class receives a logger of the same
        /// name through the constructor.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(PlcTag));

        internal PlcTag(Siemens.Engineering.SW.Tags.PlcTag plcTag) : base(
            plcTag, LogManager.GetLogger(typeof(PlcTag)))
        {
            _plcTag = plcTag ?? throw new ArgumentNullException(nameof(plcTag));
        }

        public override string _name => _plcTag.Name;
        /// <summary>
        /// A new one-item list is built on every access, so GetSupportedExportFormat reports
        /// SimaticML only.
        /// </summary>
        public override List<string> _supportedExportFormats => new List<string>{"SimaticML"};

        protected override void InnerExport(string filePath, OpennessContracts.Enums.ExportOptions exportOptions)
        {
            _plcTag.Export(new System.IO.FileInfo(filePath), ParseOptions(exportOptions));
            _log.Info("Plc Tag: "+ _plcTag.Name+" exported successfully as SimaticML");

        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("PLC Tag can not generate external source");
        }

        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            throw new NotSupportedException("PLC Tag can not be exported as SimaticSD");
        }

        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so the lease never makes it
        /// expire.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Gets the parent groups of the PLC tag.
        /// </summary>
        /// <returns>List of PLC tag table user group names.</returns>
        protected override List<string> GetParentGroupName()
        {
            List<string> groupPath = new List<string>();
            IEngineeringObject currentParent = _plcTag.Parent;

            // Walks up from the tag. Its own table name is inserted first, then each enclosing
            // group goes in front at index 0. A tag in table Motors under group Line1 therefore
            // yields [Line1, Motors]. Null names are skipped, and the walk ends at the first
            // parent that is neither a table nor a group.
            while (currentParent != null)
            {
                if (currentParent is Siemens.Engineering.SW.Tags.PlcTagTable plcTagTable)
                {
                    if (plcTagTable.Name != null) groupPath.Insert(0, plcTagTable.Name);
                    currentParent = plcTagTable.Parent;
                }
                else if (currentParent is PlcTagTableGroup plcTagTableGroup)
                {

                    if (plcTagTableGroup.Name != null) groupPath.Insert(0, plcTagTableGroup.Name);
                    currentParent = plcTagTableGroup.Parent;
                }
                else
                {
                    break; // Stop at PlcSoftware or any other parent level
                }
            }

            return groupPath;
        }

        public override string GetType()
        {
            throw new NotImplementedException();
        }

        protected override void InnerDelete()
        {
            _plcTag.Delete();
            this.Dispose();
        }
    }
}
