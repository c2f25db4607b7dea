/*
 * Writes one file at a time into a PLC's software through the TIA Portal Openness API. SimaticML
 * XML files are imported into the group stored with the file, using the type, tag-table or block
 * collection chosen by the parsed type. Any other extension is added as an external source named
 * after the file and compiled into blocks. Import takes an ImportFileData node and
 * ImportNoDependencies takes a name/BlockInfo pair; both catch every exception and print it, so
 * callers carry on without knowing whether the import worked.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public class ImportFileToTia
    {
        /// <summary>
        /// Imports a single block to the specified group
        /// </summary>
        /// <param name="plc">The target plc device to import file to.</param>
        /// <param name="importFileToTia">The import file data.</param>
        public static void Import(DeviceItem plc, ImportFileData importFileToTia)
        {
            FileInfo fileInfo = new FileInfo(importFileToTia.FilePath);
            try
            {
                // The software comes from the device's SoftwareContainer service. If it is not
                // PlcSoftware the cast yields null, and the external-source branch then fails
                // inside the try and ends in the console message.
                PlcSoftware software = plc.GetService<SoftwareContainer>().Software as PlcSoftware;
                if (importFileToTia.Extension == ".xml")
                {
                    ImportXml(software, importFileToTia);
                }
                else
                {
                    PlcExternalSource substituteSource = software.ExternalSourceGroup.ExternalSources.CreateFromFile(importFileToTia.Name, importFileToTia.FilePath);
                    // KeepOnError asks Openness to keep the generated blocks even when the source
                    // reports errors.
                    substituteSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Block cannot be imported\nFilepath: {importFileToTia.FilePath}\nError message:\n{e.Message}");
            }
        }

        /// <summary>
        /// Imports an XML file to TIA.
        /// </summary>
        /// <param name="software">The software of the PLC.</param>
        /// <param name="importFileToTia">Containing the file data.</param>
        public static void ImportXml(PlcSoftware software, ImportFileData importFileToTia)
        {
            FileInfo fileInfo = new FileInfo(importFileToTia.FilePath);
            // The stored group is cast to the collection kind that matches the parsed type; a
            // group of another kind gives null and the import throws. This method has no catch, so
            // the exception reaches its caller, and from Import it ends in the console message.
            switch (importFileToTia.Type)
            {
                case EnumType.Udt:
                    PlcTypeGroup udtGroup = importFileToTia.Group as PlcTypeGroup;
                    // Override replaces an existing object of the same name.
                    // IgnoreMissingReferencedObjects lets the import go ahead when referenced
                    // types or blocks are not yet in the project.
                    udtGroup.Types.Import(fileInfo, ImportOptions.Override, SWImportOptions.IgnoreMissingReferencedObjects);
                    break;
                case EnumType.TagTable:
                    PlcTagTableGroup tagGroup = importFileToTia.Group as PlcTagTableGroup;
                    // Tag tables are imported with Override only.
                    tagGroup.TagTables.Import(fileInfo, ImportOptions.Override);
                    break;
                default:
                    PlcBlockGroup blockGroup = importFileToTia.Group as PlcBlockGroup;
                    blockGroup.Blocks.Import(fileInfo, ImportOptions.Override, SWImportOptions.IgnoreMissingReferencedObjects);
                    break;
            }

        }

        /// <summary>
        /// Imports a single block to the specified group
        /// </summary>
        /// <param name="plc">The target plc device to import file to.</param>
        /// <param name="blockInfo">The block info and filename to import.</param>
        public static void ImportNoDependencies(DeviceItem plc, KeyValuePair<string, BlockInfo> blockInfo)
        {
            FileInfo fileInfo = new FileInfo(blockInfo.Value.Path);
            try
            {
                PlcSoftware software = plc.GetService<SoftwareContainer>().Software as PlcSoftware;
                // Repeats the ImportXml dispatch inline, with the same casts and options, but
                // inside this method's catch.
                if (blockInfo.Value.Extension == ".xml")
                {
                    switch (blockInfo.Value.Type)
                    {
                        case EnumType.Udt:
                            PlcTypeGroup udtGroup = blockInfo.Value.Group as PlcTypeGroup;
                            udtGroup.Types.Import(fileInfo, ImportOptions.Override, SWImportOptions.IgnoreMissingReferencedObjects);
                            break;
                        case EnumType.TagTable:
                            PlcTagTableGroup tagGroup = blockInfo.Value.Group as PlcTagTableGroup;
                            tagGroup.TagTables.Import(fileInfo, ImportOptions.Override);
                            break;
                        default:
                            PlcBlockGroup blockGroup = blockInfo.Value.Group as PlcBlockGroup;
                            blockGroup.Blocks.Import(fileInfo, ImportOptions.Override, SWImportOptions.IgnoreMissingReferencedObjects);
                            break;
                    }
                }
                else
                {
                    // The external source is named by the dictionary key, which is the file name
                    // without extension.
                    PlcExternalSource substituteSource = software.ExternalSourceGroup.ExternalSources.CreateFromFile(blockInfo.Key, blockInfo.Value.Path);
                    substituteSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
                }
            }
            catch (Exception e)
            {
                // The failure is only printed, and the resolver still records the name as
                // imported.
                Console.WriteLine($"Block cannot be imported\nFilepath: {blockInfo.Value.Path}\nError message:\n{e.Message}");
            }
            
        }
    }
}
