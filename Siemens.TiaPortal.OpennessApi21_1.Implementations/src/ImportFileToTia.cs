/*
 * Imports one file at a time into a CPU's PLC software. The route depends on the file extension
 * and, for XML, on the file's type: data types go to the root type group, tag tables to the root
 * tag table group, and anything else to the block group carried with the file. Import and
 * ImportNoDependencies each resolve the PlcSoftware from the device's SoftwareContainer, log the
 * start and the end, and turn any exception into an error log entry so that a batch caller keeps
 * going. ImportXml holds the XML branch used by Import. ImportNoDependencies repeats that branch
 * inline, adds .s7dcl document import, and names external sources by the key.
 */
using System;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Performs the actual import of one file into the controller's software; errors are logged,
    /// never rethrown, so the caller carries on.
    /// </summary>
    public class ImportFileToTia
    {
        /// <summary>
        /// One static logger serves all three methods, because the class keeps no instance state.
        /// </summary>
        private static ILog _log = LogManager.GetLogger(typeof(ImportFileToTia));
        
        public static void Import(DeviceItem plc, ImportFileData importFileToTia, GeneralImportOptions importOptions)
        {
            FileInfo fileInfo = new FileInfo(importFileToTia.FilePath);
            try
            {   
                _log.Debug("Importing file: " + importFileToTia.FilePath);
                // The software is taken with an as-cast, so a device whose software is not
                // PlcSoftware gives null. The first access below then throws, and the catch turns
                // that into an error log entry instead of an exception.
                PlcSoftware software = plc.GetService<SoftwareContainer>().Software as PlcSoftware;
                // Non-XML files here go through an external source; .s7dcl files are only handled
                // in ImportNoDependencies.
                if (importFileToTia.Extension == ".xml"  )
                {
                    // This branch runs only for an Extension exactly equal to ".xml". The string
                    // comparison is case sensitive, so ".XML" goes to the external source branch
                    // instead.
                    ImportXml(software, importFileToTia, importOptions);
                }
                else
                {
                    // The source is created in the root external source group and named after the
                    // file's Name. If block generation throws, control jumps to the catch before
                    // Delete, so the created source stays in the project.
                    PlcExternalSource externalSource =
                        software.ExternalSourceGroup.ExternalSources.CreateFromFile(importFileToTia.Name, importFileToTia.FilePath);
                    // KeepOnNameConflict leaves an existing block with the same name in place. The
                    // blocks go to the file's block group; the source is removed again afterwards.
                    if (importFileToTia.Group is PlcBlockUserGroup userGroup)
                        externalSource.GenerateBlocksFromSource(userGroup, GenerateBlockOption.KeepOnNameConflict);
                    else
                        externalSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnNameConflict);
                    externalSource.Delete();
                }
                _log.Debug("Successfully imported file: " + importFileToTia.FilePath);
            }
            catch (Exception e)
            {
                // The caller receives no sign of failure; this log entry, with the message text
                // only, is the sole record.
                _log.Error("Block cannot be imported. Filepath: " + importFileToTia.FilePath + ". Error: " + e.Message);
                return;
            }
        }

        /// <summary>
        /// No exceptions are caught here. When ImportXml is called from Import, they reach Import's
        /// catch.
        /// </summary>
        public static void ImportXml(PlcSoftware software, ImportFileData importFileToTia, GeneralImportOptions importOptions)
        {
            FileInfo fileInfo = new FileInfo(importFileToTia.FilePath);
            // Dispatch is by Type. Udt always uses ImportOptions.Override, whatever importOptions
            // holds. TagTable imports into the root tag table group whatever the file's Group is.
            // Every other type goes into the file's Group, which must then be a PlcBlockGroup.
            switch (importFileToTia.Type)
            {
                case EnumType.Udt:
                    software.TypeGroup.Types.Import(fileInfo,ImportOptions.Override, SWImportOptions.IgnoreMissingReferencedObjects);
                    break;
                case EnumType.TagTable:
                    software.TagTableGroup.TagTables.Import(fileInfo, BasicHelper.ParseImportOptions(importOptions));
                    break;
                default:
                    (importFileToTia.Group as PlcBlockGroup).Blocks.Import(fileInfo, BasicHelper.ParseImportOptions(importOptions), SWImportOptions.IgnoreMissingReferencedObjects);
                    break;
            }
        }
        
        /// <summary>
        /// Imports one file by extension; the key is the file name, used as the document or
        /// external source name.
        /// </summary>
        public static void ImportNoDependencies(DeviceItem plc, System.Collections.Generic.KeyValuePair<String,BlockInfo> blockInfo, GeneralImportOptions importOptions)
        {
            FileInfo fileInfo = new FileInfo(blockInfo.Value.Path);
            try
            {
                _log.Debug("Importing file (no dependencies): " + blockInfo.Value.Path);
                PlcSoftware software = plc.GetService<SoftwareContainer>().Software as PlcSoftware;
                // Dispatch is by extension first. ".xml" branches again by Type as ImportXml does,
                // except that data types here use the parsed import options. ".s7dcl" is imported
                // as documents, and any other extension goes through an external source.
                switch (blockInfo.Value.Extension)
                {
                    case ".xml":
                        switch (blockInfo.Value.Type)
                        {
                            case EnumType.Udt:
                                software.TypeGroup.Types.Import(fileInfo,
                                    BasicHelper.ParseImportOptions(importOptions),
                                    SWImportOptions.IgnoreMissingReferencedObjects);
                                break;
                            case EnumType.TagTable:
                                software.TagTableGroup.TagTables.Import(fileInfo,
                                    BasicHelper.ParseImportOptions(importOptions));
                                break;
                            default:
                                //Import PLC Block 
                                (blockInfo.Value.Group as PlcBlockGroup).Blocks.Import(fileInfo,
                                    BasicHelper.ParseImportOptions(importOptions),
                                    SWImportOptions.IgnoreMissingReferencedObjects);
                                break;
                        }
                        break;
                    case ".s7dcl":
                        var importResult = (blockInfo.Value.Group as PlcBlockGroup).Blocks
                            .ImportFromDocuments(
                                new DirectoryInfo(Path.GetDirectoryName(blockInfo.Value.Path)),
                                blockInfo.Key,
                                BasicHelper.ParseImportDocumentOptions(importOptions));
                        
                        // Warnings and errors log their messages; an Error state imported nothing.
                        if (importResult.State != DocumentResultState.Succeeded)
                        {
                            foreach (var msg in importResult.Messages)
                            {
                                _log.Error(string.Format("Import message: {0}", msg));
                            }
                        }
                        // Returning here skips the success log. A Warning state falls through to
                        // it, after its messages were logged at error level above.
                        if (importResult.State == DocumentResultState.Error)
                        {
                            return;
                        }
                        break;
                    default:
                        // As in Import, but the source is named by the dictionary key instead of a
                        // Name property.
                        PlcExternalSource externalSource =
                            software.ExternalSourceGroup.ExternalSources.CreateFromFile(blockInfo.Key, blockInfo.Value.Path);    
                        if (blockInfo.Value.Group is PlcBlockUserGroup userGroup)
                            externalSource.GenerateBlocksFromSource(userGroup, GenerateBlockOption.KeepOnNameConflict);
                        else
                            externalSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnNameConflict);
                        externalSource.Delete();
                        break;
                }
                
                _log.Debug("Successfully imported file (no dependencies): " + blockInfo.Value.Path);
                
            }
            catch(Exception error)
            {
                _log.Error("Block cannot be imported. Filepath: " + blockInfo.Value.Path + ". Error: " + error.Message);
                return;
            }
        }
    }
}
