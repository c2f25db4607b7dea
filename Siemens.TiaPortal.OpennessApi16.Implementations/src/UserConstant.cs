/*
 * Wraps one engineering PLC user constant for the shared PlcDataBase flow. Export prepares the
 * target file and folder, then InnerExport writes SimaticML with the mapped options. The name
 * comes from the engineering object. The folder structure comes from walking up through its parent
 * tag table and groups. External source and SimaticSD export throw NotSupportedException, which
 * passes the base class's filter unwrapped.
 */
using Siemens.Engineering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using log4net;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Tags;
using Siemens.TiaPortal.OpennessContracts.Interfaces;


namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public sealed class UserConstant : PlcDataBase, IUserConstant
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly Siemens.Engineering.SW.Tags.PlcUserConstant _userConstant;

        private ILog _log = LogManager.GetLogger(typeof(UserConstant));

        internal UserConstant(Siemens.Engineering.SW.Tags.PlcUserConstant userConstant) : base(
            userConstant, LogManager.GetLogger(typeof(UserConstant)))
        {
            _userConstant = userConstant ?? throw new ArgumentNullException(nameof(userConstant));
        }

        /// <summary>
        /// A null lease keeps this remoting object from expiring by lease.
        /// </summary>
        [SecurityCritical]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public override string _name => _userConstant.Name;
        /// <summary>
        /// A new one-item list is built per access, and SimaticML is the only advertised format.
        /// </summary>
        public override List<string> _supportedExportFormats => new List<string>{"SimaticML"};

        protected override void InnerExport(string filePath, OpennessContracts.Enums.ExportOptions exportOptions)
        {
            // ParseOptions converts the contract enum, and any value it does not map throws
            // ArgumentOutOfRangeException before the engineering export runs.
            _userConstant.Export(
                new FileInfo(filePath),
                ParseOptions(exportOptions));

            _log.Info("User constant: "+_userConstant.Name+" exported successfully as SimaticML");
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
            throw new NotSupportedException("User constant can not generate external source");
        }

        protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
        {
            throw new NotSupportedException("User constant can not be exported as SimaticSD");
        }

        protected override List<string> GetParentGroupName()
        {
            List<string> groupPath = new List<string>();
            IEngineeringObject currentParent = _userConstant.Parent;

            // A constant in table Limits under group Line1 yields [Line1, Limits]. The table name
            // is inserted first and each outer group goes in front of it. Null names are skipped,
            // and any other parent type ends the walk.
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
            // The engineering constant is deleted first, then this wrapper is disposed.
            _userConstant.Delete();
            this.Dispose();
        }
    }
}
