/*
 * Mirrors folder trees on disk into groups of a TIA Portal project through the Openness API and
 * imports the files found in each folder: PLC blocks, PLC types, PLC tag tables, watch tables,
 * technology objects, and HMI Comfort and HMI Unified tags, scripts and screens. Each public
 * Create…AndImportFiles method first imports the files of one directory into the group it is
 * given. A private companion then walks the subdirectories, finds or creates a group of the same
 * name, and calls the public method again, so the tree is filled depth first with a folder's own
 * files before those of its children. The CreateOrGet…Structure helpers take a list of folder
 * names and return the deepest group of that chain, creating missing levels on the way. For text
 * sources, one external source group is handed through every recursion level and serves as a
 * staging area.
 */
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.Tag;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.HmiTags;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.WatchAndForceTables;
using System;
using System.Collections.Generic;
using System.IO;

namespace Siemens.TiaPortal.OpennessApi21.Implementations
{
    /// <summary>
    /// Stateless; every method works only on the Openness objects and directory paths passed in, so
    /// calls for different group kinds are independent of each other.
    /// </summary>
    public static class ImportHelper
    {
        /// <summary>
        /// Entry point for PLC blocks. Imports the block files directly in directory into
        /// plcBlockGroup, then recurses into each subdirectory. The same plcExternalSourceGroup is
        /// passed down unchanged, so text sources from every depth are staged in that one group
        /// while the generated blocks land in the matching block group.
        /// </summary>
        public static void CreateBlockGroupsAndImportFiles(PlcBlockGroup plcBlockGroup, PlcExternalSourceGroup plcExternalSourceGroup, string directory, ILog log)
        {
            // The try covers both this level's files and its subfolders. Each recursive call has
            // its own try, so a failure inside a subfolder is logged there and the loop over its
            // siblings in the parent goes on.
            try
            {
                // Import all available files in TIA Portal
                ImportToPlc(plcBlockGroup, plcExternalSourceGroup, directory);

                // Create new group and import all files there too
                CreateGroupInTiaPortal(plcBlockGroup, plcExternalSourceGroup, directory, log);
            }
            catch (Exception e)
            {
                // The exception is swallowed after logging. Files and subfolders of this directory
                // that come after the failing one are not processed, and the caller sees no error.
                log.Error(e.Message ?? "");
            }
        }

        /// <summary>
        /// Maps each subdirectory name to a child block group. For example, directory
        /// "C:\Export\Blocks" with subfolder "Motors" targets a group "Motors" under plcBlockGroup.
        /// </summary>
        private static void CreateGroupInTiaPortal(PlcBlockGroup plcBlockGroup, PlcExternalSourceGroup plcExternalSourceGroup, string directory, ILog log)
        {
            // Create all necessary PlcBlockGroups 
            foreach (var directoryPath in Directory.GetDirectories(directory))
            {
                // Find returns null when no child group has that name. The existing group is
                // reused in the else branch, so running the import twice over the same tree merges
                // into the groups already there instead of creating new ones.
                if (plcBlockGroup.Groups.Find(Path.GetFileName(directoryPath)) == null)
                {
                    // Create returns the new user group, which becomes the target of the recursive
                    // call for that subfolder's files and its own subfolders.
                    CreateBlockGroupsAndImportFiles(plcBlockGroup.Groups.Create(Path.GetFileName(directoryPath)), plcExternalSourceGroup, directoryPath, log);
                }
                else
                {
                    CreateBlockGroupsAndImportFiles(plcBlockGroup.Groups.Find(Path.GetFileName(directoryPath)), plcExternalSourceGroup, directoryPath, log);
                }
            }
        }

        /// <summary>
        /// Picks the import path by file extension. Files with any other extension are skipped
        /// without notice. The extension comparison in the switch is case sensitive, so "Main.SCL"
        /// does not match ".scl".
        /// </summary>
        private static void ImportToPlc(PlcBlockGroup plcBlockGroup, PlcExternalSourceGroup plcExternalSourceGroup, string directory)
        {
            // Only the files directly in directory are handled here. Subdirectories are left to
            // CreateGroupInTiaPortal.
            foreach (string filepath in Directory.GetFiles(directory))
            {
                switch (Path.GetExtension(filepath))
                {
                    // The .scl, .awl and .db cases run the same steps. The file is added as an
                    // external source, blocks are generated from it, and the source is removed
                    // again.
                    case ".scl":
                        // The external source is named after the file name with its extension, for
                        // example "Pump.scl", inside the shared source group.
                        PlcExternalSource plcExternalSource = plcExternalSourceGroup.ExternalSources.CreateFromFile(Path.GetFileName(filepath), filepath);
                        // A system group is the root of the block tree. There the overload without
                        // a target group is used. Any other group is passed as a user group so
                        // that the generated blocks are placed in it.
                        if (plcBlockGroup is PlcBlockSystemGroup)
                        {
                            // KeepOnError tells generation to keep what it produced even if the
                            // source has errors.
                            plcExternalSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
                        }
                        else
                        {
                            plcExternalSource.GenerateBlocksFromSource(plcBlockGroup as PlcBlockUserGroup, GenerateBlockOption.KeepOnError);
                        }
                        // The external source only serves to generate blocks and is deleted right
                        // afterwards. If generation throws, this line is skipped and the exception
                        // goes to the catch in CreateBlockGroupsAndImportFiles.
                        plcExternalSource.Delete();
                        break;
                    // An XML export is imported straight into the group's block collection.
                    // Override replaces blocks of the same name. The SW options allow import
                    // despite structural changes, missing referenced objects and unit attributes.
                    case ".xml":
                        plcBlockGroup.Blocks.Import(new FileInfo(filepath), ImportOptions.Override, SWImportOptions.IgnoreStructuralChanges | SWImportOptions.IgnoreMissingReferencedObjects | SWImportOptions.IgnoreUnitAttributes);
                        break;
                    // Statement list source, handled exactly like the .scl case.
                    case ".awl":
                        plcExternalSource = plcExternalSourceGroup.ExternalSources.CreateFromFile(Path.GetFileName(filepath), filepath);
                        if (plcBlockGroup is PlcBlockSystemGroup)
                        {
                            plcExternalSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
                        }
                        else
                        {
                            plcExternalSource.GenerateBlocksFromSource(plcBlockGroup as PlcBlockUserGroup, GenerateBlockOption.KeepOnError);
                        }
                        plcExternalSource.Delete();
                        break;
                    // Data block source, handled exactly like the .scl case.
                    case ".db":
                        plcExternalSource = plcExternalSourceGroup.ExternalSources.CreateFromFile(Path.GetFileName(filepath), filepath);
                        if (plcBlockGroup is PlcBlockSystemGroup)
                        {
                            plcExternalSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
                        }
                        else
                        {
                            plcExternalSource.GenerateBlocksFromSource(plcBlockGroup as PlcBlockUserGroup, GenerateBlockOption.KeepOnError);
                        }
                        plcExternalSource.Delete();
                        break;
                    // ImportFromDocuments gets the containing directory and the bare document
                    // name. For example, "C:\Export\Main.s7dcl" yields directory "C:\Export" and
                    // name "Main".
                    case ".s7dcl":
                        plcBlockGroup.Blocks.ImportFromDocuments(new DirectoryInfo(directory), Path.GetFileNameWithoutExtension(filepath), ImportDocumentOptions.Override);
                        break;
                }
            }
        }

        /// <summary>
        /// Same recursive pattern for PLC tag tables. Every file in directory is passed to
        /// TagTables.Import regardless of its extension, so the folder is expected to hold only tag
        /// table exports.
        /// </summary>
        public static void CreateTagGroupAndImportFiles(PlcTagTableGroup plcTagTableGroup, string directory, ILog log)
        {
            try
            {
                // Import all available files in TIA Portal
                foreach (var filepath in Directory.GetFiles(directory))
                {
                    // Override replaces an existing tag table of the same name. An exception here
                    // ends the loop for this directory, skips its subfolders, and is logged below.
                    plcTagTableGroup.TagTables.Import(new FileInfo(filepath), ImportOptions.Override);
                }

                // Create new group and import all files there too
                CreatesPlcTagTableGroupsInTiaPortal(plcTagTableGroup, directory, log);
            }
            catch (Exception e)
            {
                log.Error(e.Message ?? "");
            }
        }

        /// <summary>
        /// Finds or creates a child tag table group per subdirectory and recurses through
        /// CreateTagGroupAndImportFiles, which brings its own try/catch for that level.
        /// </summary>
        private static void CreatesPlcTagTableGroupsInTiaPortal(PlcTagTableGroup plcTagTableGroup, string directory, ILog log)
        {
            // Create all necessary PlcTagTableGroups 
            foreach (var directoryPath in Directory.GetDirectories(directory))
            {
                if (plcTagTableGroup.Groups.Find(Path.GetFileName(directoryPath)) == null)
                {
                    CreateTagGroupAndImportFiles(plcTagTableGroup.Groups.Create(Path.GetFileName(directoryPath)), directoryPath, log);
                }
                else
                {
                    CreateTagGroupAndImportFiles(plcTagTableGroup.Groups.Find(Path.GetFileName(directoryPath)), directoryPath, log);
                }
            }
        }

        /// <summary>
        /// HMI Comfort tag tables. Unlike the PLC variants there is no try/catch here or in the
        /// companion, so any import or folder error propagates to the caller and stops the whole
        /// walk.
        /// </summary>
        public static void CreateHmiComfortTagTableGroupAndImportFiles(TagFolder hmiTagTableGroup, string directory)
        {
            // Import all available files in TIA Portal
            foreach (var filepath in Directory.GetFiles(directory))
            {
                // Every file in the folder is imported as a tag table, whatever its extension, and
                // Override replaces tables of the same name.
                hmiTagTableGroup.TagTables.Import(new FileInfo(filepath), ImportOptions.Override);
            }

            // Create new group and import all files there too
            CreatesHmiComfortTagTableGroupsInTiaPortal(hmiTagTableGroup, directory);
        }

        /// <summary>
        /// Subfolder names become HMI tag folders, either found or created, and each is filled by
        /// calling CreateHmiComfortTagTableGroupAndImportFiles on it.
        /// </summary>
        private static void CreatesHmiComfortTagTableGroupsInTiaPortal(TagFolder hmiTagTableGroup, string directory)
        {
            // Create all necessary HmiTagTableGroups 
            foreach (var directoryPath in Directory.GetDirectories(directory))
            {
                if (hmiTagTableGroup.Folders.Find(Path.GetFileName(directoryPath)) == null)
                {
                    CreateHmiComfortTagTableGroupAndImportFiles(hmiTagTableGroup.Folders.Create(Path.GetFileName(directoryPath)), directoryPath);
                }
                else
                {
                    CreateHmiComfortTagTableGroupAndImportFiles(hmiTagTableGroup.Folders.Find(Path.GetFileName(directoryPath)), directoryPath);
                }
            }
        }

        /// <summary>
        /// HMI Comfort VB scripts. Each file in the folder is imported into scriptsFolder, then
        /// subfolders are mirrored. Errors propagate to the caller.
        /// </summary>
        public static void CreateHmiComfortVbScriptsGroupAndImportFiles(VBScriptFolder scriptsFolder, string directory)
        {
            // Import all available files in TIA Portal
            foreach (var filepath in Directory.GetFiles(directory))
            {
                scriptsFolder.VBScripts.Import(new FileInfo(filepath), ImportOptions.Override);
            }

            // Create new group and import all files there too
            CreatesHmiComfortVbScriptsGroupsInTiaPortal(scriptsFolder, directory);
        }

        /// <summary>
        /// Same find-or-create step as the other Comfort walkers. The only difference is that the
        /// Find result is kept in a variable and reused.
        /// </summary>
        private static void CreatesHmiComfortVbScriptsGroupsInTiaPortal(VBScriptFolder scriptsFolder, string directory)
        {
            // Create all necessary VBScript folders 
            foreach (var directoryPath in Directory.GetDirectories(directory))
            {
                // A null result means no script folder of that name exists yet under
                // scriptsFolder.
                var vbFiolder = scriptsFolder.Folders.Find(Path.GetFileName(directoryPath));
                if (vbFiolder == null)
                {
                    CreateHmiComfortVbScriptsGroupAndImportFiles(scriptsFolder.Folders.Create(Path.GetFileName(directoryPath)), directoryPath);
                }
                else
                {
                    CreateHmiComfortVbScriptsGroupAndImportFiles(vbFiolder, directoryPath);
                }
            }
        }

        /// <summary>
        /// HMI Unified tags at the software root. Only files ending in ".hmi.yml" are considered.
        /// Each one names a tag table that is found or created on rootHmiSoftware before tags are
        /// imported into it. Subfolders are then mirrored as tag table groups through the group
        /// overload, and errors propagate.
        /// </summary>
        public static void CreateHmiUnifiedTagTableGroupsOnAndImportFilesOnRoot(HmiSoftware rootHmiSoftware, string directory)
        {
            // Import all available files in TIA Portal
            foreach (var filePath in Directory.GetFiles(directory, "*.hmi.yml"))
            {
                // The table name is the file name minus the ".hmi.yml" suffix. For example,
                // "Motors.hmi.yml" has length 14, and removing 8 characters leaves "Motors".
                var tagTableName = Path.GetFileName(filePath);
                tagTableName = tagTableName.Substring(0, tagTableName.Length - ".hmi.yml".Length);
                // Find returns null for an unknown table, and only then is a table of that name
                // created. An existing table keeps its identity and receives the import.
                var tagTable = rootHmiSoftware.TagTables.Find(tagTableName);
                if (tagTable == null)
                {
                    tagTable = rootHmiSoftware.TagTables.Create(tagTableName);
                }
                // The tag import is given the directory that holds the file, not the file itself,
                // with the table chosen by the loop.
                tagTable.Tags.Import(new DirectoryInfo(directory));
            }

            // Create new group and import all files there too
            CreatesHmiUnifiedTagTableGroupsInTiaPortal(rootHmiSoftware.TagTableGroups, directory);
        }

        /// <summary>
        /// Same as the root variant but for a tag table group. Tables are found or created in
        /// hmiTagTableGroup.TagTables, and child groups are created in hmiTagTableGroup.Groups.
        /// </summary>
        public static void CreateHmiUnifiedTagTableGroupAndImportFiles(HmiTagTableGroup hmiTagTableGroup, string directory)
        {
            // Import all available files in TIA Portal
            foreach (var filePath in Directory.GetFiles(directory, "*.hmi.yml"))
            {
                var tagTableName = Path.GetFileName(filePath);
                tagTableName = tagTableName.Substring(0, tagTableName.Length - ".hmi.yml".Length);
                var tagTable = hmiTagTableGroup.TagTables.Find(tagTableName);
                if (tagTable == null)
                {
                    tagTable = hmiTagTableGroup.TagTables.Create(tagTableName);
                }
                // As at the root, the import is handed the directory, and the table picked from
                // the file name decides where the tags go.
                tagTable.Tags.Import(new DirectoryInfo(directory));
            }

            // Create new group and import all files there too
            CreatesHmiUnifiedTagTableGroupsInTiaPortal(hmiTagTableGroup.Groups, directory);
        }

        /// <summary>
        /// Works on a group composition rather than a group, so the root HmiSoftware.TagTableGroups
        /// and any group's Groups can share this walker.
        /// </summary>
        private static void CreatesHmiUnifiedTagTableGroupsInTiaPortal(HmiTagTableGroupComposition hmiTagTableGroup, string directory)
        {
            // Create all necessary HmiTagTableGroups 
            foreach (var directoryPath in Directory.GetDirectories(directory))
            {
                // The subdirectory's plain name, for example "Drives" from
                // "C:\Export\Tags\Drives", becomes the group name.
                var hmiTagTableGroupName = Path.GetFileName(directoryPath);
                // Skip sub-tables
                if (hmiTagTableGroupName.EndsWith(".hmi")) continue;
                // The composition's Find returns null when the name is unknown. In that case
                // Create adds the group and its result is used as the recursion target.
                var subHmiTagTableGroup = hmiTagTableGroup.Find(hmiTagTableGroupName);
                if (subHmiTagTableGroup == null)
                {
                    CreateHmiUnifiedTagTableGroupAndImportFiles(hmiTagTableGroup.Create(hmiTagTableGroupName), directoryPath);
                }
                else
                {
                    CreateHmiUnifiedTagTableGroupAndImportFiles(subHmiTagTableGroup, directoryPath);
                }
            }
        }

        /// <summary>
        /// HMI Comfort screens. Each file in the folder is imported as a screen, and subfolders
        /// become screen folders. Errors propagate to the caller.
        /// </summary>
        public static void CreateHmiComfortScreenGroupAndImportFiles(ScreenFolder hmiScreenGroup, string directory)
        {
            // Import all available files in TIA Portal
            foreach (var filepath in Directory.GetFiles(directory))
            {
                // Every file is treated as a screen export, and Override replaces a screen of the
                // same name.
                hmiScreenGroup.Screens.Import(new FileInfo(filepath), ImportOptions.Override);
            }

            // Create new group and import all files there too
            CreatesHmiComfortScreenGroupsInTiaPortal(hmiScreenGroup, directory);
        }

        private static void CreatesHmiComfortScreenGroupsInTiaPortal(ScreenFolder hmiScreenGroup, string directory)
        {
            // Create all necessary screen folders 
            foreach (var directoryPath in Directory.GetDirectories(directory))
            {
                if (hmiScreenGroup.Folders.Find(Path.GetFileName(directoryPath)) == null)
                {
                    CreateHmiComfortScreenGroupAndImportFiles(hmiScreenGroup.Folders.Create(Path.GetFileName(directoryPath)), directoryPath);
                }
                else
                {
                    CreateHmiComfortScreenGroupAndImportFiles(hmiScreenGroup.Folders.Find(Path.GetFileName(directoryPath)), directoryPath);
                }
            }
        }

        /// <summary>
        /// Mirrors subdirectories into popup screen folders. It is reached from
        /// CreateHmiComfortPopupScreenGroupAndImportFiles and calls that method again per
        /// subfolder.
        /// </summary>
        private static void CreatesHmiComfortPopupScreenGroupsInTiaPortal(ScreenPopupFolder hmiScreenGroup, string directory)
        {
            // Create all necessary popup screen folders 
            foreach (var directoryPath in Directory.GetDirectories(directory))
            {
                if (hmiScreenGroup.Folders.Find(Path.GetFileName(directoryPath)) == null)
                {
                    CreateHmiComfortPopupScreenGroupAndImportFiles(hmiScreenGroup.Folders.Create(Path.GetFileName(directoryPath)), directoryPath);
                }
                else
                {
                    CreateHmiComfortPopupScreenGroupAndImportFiles(hmiScreenGroup.Folders.Find(Path.GetFileName(directoryPath)), directoryPath);
                }
            }
        }

        /// <summary>
        /// Popup screens: imports every file of the folder into ScreenPopups, then descends into
        /// subfolders. Errors propagate to the caller.
        /// </summary>
        public static void CreateHmiComfortPopupScreenGroupAndImportFiles(ScreenPopupFolder hmiScreenGroup, string directory)
        {
            // Import all available files in TIA Portal
            foreach (var filepath in Directory.GetFiles(directory))
            {
                hmiScreenGroup.ScreenPopups.Import(new FileInfo(filepath), ImportOptions.Override);
            }

            // Create new group and import all files there too
            CreatesHmiComfortPopupScreenGroupsInTiaPortal(hmiScreenGroup, directory);
        }

        /// <summary>
        /// Mirrors subdirectories into template screen folders, recursing through
        /// CreateHmiComfortTemplateScreenGroupAndImportFiles.
        /// </summary>
        private static void CreatesHmiComfortTemplateScreenGroupsInTiaPortal(ScreenTemplateFolder hmiScreenGroup, string directory)
        {
            // Create all necessary template screen folders 
            foreach (var directoryPath in Directory.GetDirectories(directory))
            {
                if (hmiScreenGroup.Folders.Find(Path.GetFileName(directoryPath)) == null)
                {
                    CreateHmiComfortTemplateScreenGroupAndImportFiles(hmiScreenGroup.Folders.Create(Path.GetFileName(directoryPath)), directoryPath);
                }
                else
                {
                    CreateHmiComfortTemplateScreenGroupAndImportFiles(hmiScreenGroup.Folders.Find(Path.GetFileName(directoryPath)), directoryPath);
                }
            }
        }

        /// <summary>
        /// Screen templates: every file in the folder is imported into ScreenTemplates with
        /// Override, then subfolders are mirrored. Errors propagate.
        /// </summary>
        public static void CreateHmiComfortTemplateScreenGroupAndImportFiles(ScreenTemplateFolder hmiScreenGroup, string directory)
        {
            // Import all available files in TIA Portal
            foreach (var filepath in Directory.GetFiles(directory))
            {
                hmiScreenGroup.ScreenTemplates.Import(new FileInfo(filepath), ImportOptions.Override);
            }

            // Create new group and import all files there too
            CreatesHmiComfortTemplateScreenGroupsInTiaPortal(hmiScreenGroup, directory);
        }

        /// <summary>
        /// PLC data types. Same structure as the block variant, with one try/catch per directory
        /// level and the shared external source group passed down for .udt sources.
        /// </summary>
        public static void CreateTypeGroupsAndImportFiles(PlcTypeGroup plcTypeGroup, PlcExternalSourceGroup plcExternalSourceGroup, string directory, ILog log)
        {
            try
            {
                // Files come first so a folder's own types are in place before its subfolders are
                // processed.
                ImportFiles(plcTypeGroup, plcExternalSourceGroup, directory);

                // Recurses through CreatesGroupInTiaPortal, which calls this method again for each
                // found or created child type group.
                CreatesGroupInTiaPortal(plcTypeGroup, plcExternalSourceGroup, directory, log);
            }
            catch (Exception e)
            {
                log.Error(e.Message ?? "");
            }
        }

        /// <summary>
        /// One child type group per subdirectory name. An existing group is reused, and a missing
        /// one is created.
        /// </summary>
        private static void CreatesGroupInTiaPortal(PlcTypeGroup plcTypeGroup, PlcExternalSourceGroup plcExternalSourceGroup, string directory, ILog log)
        {
            // Create all necessary PlcTypeGroups 
            foreach (var directoryPath in Directory.GetDirectories(directory))
            {
                if (plcTypeGroup.Groups.Find(Path.GetFileName(directoryPath)) == null)
                {
                    CreateTypeGroupsAndImportFiles(plcTypeGroup.Groups.Create(Path.GetFileName(directoryPath)), plcExternalSourceGroup, directoryPath, log);
                }
                else
                {
                    CreateTypeGroupsAndImportFiles(plcTypeGroup.Groups.Find(Path.GetFileName(directoryPath)), plcExternalSourceGroup, directoryPath, log);
                }
            }
        }

        /// <summary>
        /// Handles files by suffix through separate if checks. A path ending in one suffix cannot
        /// end in another, so at most one branch runs per file, and other files are ignored.
        /// EndsWith is case sensitive here.
        /// </summary>
        private static void ImportFiles(PlcTypeGroup plcTypeGroup, PlcExternalSourceGroup plcExternalSourceGroup, string directory)
        {
            foreach (string filepath in Directory.GetFiles(directory))
            {
                if (filepath.EndsWith(".xml"))
                {
                    // XML type exports are imported with Override. The option set leaves out
                    // IgnoreStructuralChanges, which the block import includes.
                    plcTypeGroup.Types.Import(new FileInfo(filepath), ImportOptions.Override, SWImportOptions.IgnoreMissingReferencedObjects | SWImportOptions.IgnoreUnitAttributes);
                }
                // A .udt text source goes through an external source and type generation. The root
                // type group uses the overload without a target, and a user group receives the
                // generated types.
                if (filepath.EndsWith(".udt"))
                {
                    var plcExternalSource = plcExternalSourceGroup.ExternalSources.CreateFromFile(Path.GetFileName(filepath), filepath);
                    if (plcTypeGroup is PlcTypeSystemGroup)
                    {
                        plcExternalSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
                    }
                    else
                    {
                        plcExternalSource.GenerateBlocksFromSource(plcTypeGroup as PlcTypeUserGroup, GenerateBlockOption.KeepOnError);
                    }
                    // The source is looked up again by its file name, for example "Motor.udt", and
                    // deleted, so the staging group does not keep it. If generation throws, this
                    // is skipped.
                    plcExternalSourceGroup.ExternalSources.Find(Path.GetFileName(filepath)).Delete();
                }
                // As for blocks, ImportFromDocuments takes the directory and the name without
                // extension, for example "Motor" from "Motor.s7dcl".
                if (filepath.EndsWith(".s7dcl"))
                {
                    plcTypeGroup.Types.ImportFromDocuments(new DirectoryInfo(directory), Path.GetFileNameWithoutExtension(filepath), ImportDocumentOptions.Override);
                }
            }
        }

        /// <summary>
        /// Watch tables: imports every file in the folder into WatchTables with Override, then
        /// mirrors subfolders. Each level logs and swallows its own exceptions.
        /// </summary>
        public static void CreateWatchTableGroupsAndImportFiles(PlcWatchAndForceTableGroup plcWatchAndForceTableGroup, string directory, ILog log)
        {
            try
            {
                // Import all available files in TIA Portal
                foreach (var filepath in Directory.GetFiles(directory))
                {
                    plcWatchAndForceTableGroup.WatchTables.Import(new FileInfo(filepath), ImportOptions.Override);
                }

                // Create new group and import all files there too
                CreatesPlcWatchAndForceTableGroupsInTiaPortal(plcWatchAndForceTableGroup, directory, log);
            }
            catch (Exception e)
            {
                log.Error(e.Message ?? "");
            }
        }

        private static void CreatesPlcWatchAndForceTableGroupsInTiaPortal(PlcWatchAndForceTableGroup plcWatchAndForceTableGroup, string directory, ILog log)
        {
            // Create all necessary PlcWatchTableGroups 
            foreach (var directoryPath in Directory.GetDirectories(directory))
            {
                if (plcWatchAndForceTableGroup.Groups.Find(Path.GetFileName(directoryPath)) == null)
                {
                    CreateWatchTableGroupsAndImportFiles(plcWatchAndForceTableGroup.Groups.Create(Path.GetFileName(directoryPath)), directoryPath, log);
                }
                else
                {
                    CreateWatchTableGroupsAndImportFiles(plcWatchAndForceTableGroup.Groups.Find(Path.GetFileName(directoryPath)), directoryPath, log);
                }
            }
        }

        /// <summary>
        /// Technology objects: every file in the folder is imported into TechnologicalObjects of
        /// the given group, then subfolders become child groups. Exceptions are logged per level
        /// and not rethrown.
        /// </summary>
        public static void CreateTechnologyObjectsGroupAndImportFiles(TechnologicalInstanceDBGroup technologicalInstanceDBGroup, string directory, ILog log)
        {
            try
            {
                // Import all available files in TIA Portal
                foreach (var filepath in Directory.GetFiles(directory))
                {
                    technologicalInstanceDBGroup.TechnologicalObjects.Import(new FileInfo(filepath), ImportOptions.Override);
                }

                // Create new group and import all files there too
                CreatesTechnologyObjectsGroupsInTiaPortal(technologicalInstanceDBGroup, directory, log);
            }
            catch (Exception e)
            {
                log.Error(e.Message ?? "");
            }
        }

        private static void CreatesTechnologyObjectsGroupsInTiaPortal(TechnologicalInstanceDBGroup technologicalInstanceDBGroup, string directory, ILog log)
        {
            // Create all necessary TechnologyObjectGroups 
            foreach (var directoryPath in Directory.GetDirectories(directory))
            {
                if (technologicalInstanceDBGroup.Groups.Find(Path.GetFileName(directoryPath)) == null)
                {
                    CreateTechnologyObjectsGroupAndImportFiles(technologicalInstanceDBGroup.Groups.Create(Path.GetFileName(directoryPath)), directoryPath, log);
                }
                else
                {
                    CreateTechnologyObjectsGroupAndImportFiles(technologicalInstanceDBGroup.Groups.Find(Path.GetFileName(directoryPath)), directoryPath, log);
                }
            }
        }

        /// <summary>
        /// Resolves a path of group names below plcBlockGroup. For example, ["Plant", "Line1"]
        /// finds or creates "Plant" under the root, then "Line1" under "Plant", and returns
        /// "Line1".
        /// </summary>
        public static PlcBlockUserGroup CreateOrGetBlockGroupStructure(PlcBlockGroup plcBlockGroup, List<string> folders)
        {
            // A null or empty list yields null rather than plcBlockGroup itself, so callers must
            // handle null as meaning the root.
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            PlcBlockUserGroup folder = null;
            PlcBlockGroup parentFolder = plcBlockGroup;
            // The names are applied in list order, each one below the group reached so far. A name
            // that already exists is reused, so repeated calls with the same list return the same
            // group.
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Groups.Find(folderName);
                if (subFolder == null)
                {
                    folder = parentFolder.Groups.Create(folderName);
                }
                else
                {
                    folder = subFolder;
                }

                // Descending here makes the next name a child of the group just resolved.
                parentFolder = folder;
            }

            // With at least one name this is always the group matching the last name.
            return folder;
        }

        /// <summary>
        /// Same path walk as CreateOrGetBlockGroupStructure, applied to PLC type groups. Null or
        /// empty input returns null.
        /// </summary>
        public static PlcTypeUserGroup CreateOrGetTypeStructure(PlcTypeGroup plcTypeGroup, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            PlcTypeUserGroup folder = null;
            PlcTypeGroup parentFolder = plcTypeGroup;
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Groups.Find(folderName);
                if (subFolder == null)
                {
                    folder = parentFolder.Groups.Create(folderName);
                }
                else
                {
                    folder = subFolder;
                }

                parentFolder = folder;
            }

            return folder;
        }

        /// <summary>
        /// Same path walk for PLC tag table groups. It returns the deepest user group, or null for
        /// an empty list.
        /// </summary>
        public static PlcTagTableUserGroup CreateOrGetTagGroupStructure(PlcTagTableGroup plcTagTableGroup, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            PlcTagTableUserGroup folder = null;
            PlcTagTableGroup parentFolder = plcTagTableGroup;
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Groups.Find(folderName);
                if (subFolder == null)
                {
                    folder = parentFolder.Groups.Create(folderName);
                }
                else
                {
                    folder = subFolder;
                }

                parentFolder = folder;
            }

            return folder;
        }

        /// <summary>
        /// Same path walk for watch and force table groups.
        /// </summary>
        public static PlcWatchAndForceTableUserGroup CreateOrGetWatchTableGroupStructure(PlcWatchAndForceTableGroup plcWatchTableGroup, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            PlcWatchAndForceTableUserGroup folder = null;
            PlcWatchAndForceTableGroup parentFolder = plcWatchTableGroup;
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Groups.Find(folderName);
                if (subFolder == null)
                {
                    folder = parentFolder.Groups.Create(folderName);
                }
                else
                {
                    folder = subFolder;
                }

                parentFolder = folder;
            }

            return folder;
        }

        /// <summary>
        /// Same path walk for technology object groups.
        /// </summary>
        public static TechnologicalInstanceDBUserGroup CreateOrGetTechnologyObjectsGroupStructure(TechnologicalInstanceDBGroup plcTechnologicalGroup, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            TechnologicalInstanceDBUserGroup folder = null;
            TechnologicalInstanceDBGroup parentFolder = plcTechnologicalGroup;
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Groups.Find(folderName);
                if (subFolder == null)
                {
                    folder = parentFolder.Groups.Create(folderName);
                }
                else
                {
                    folder = subFolder;
                }

                parentFolder = folder;
            }

            return folder;
        }

        /// <summary>
        /// Same path walk for HMI Comfort screen folders, using Folders instead of Groups.
        /// </summary>
        public static ScreenUserFolder CreateOrGetScreenStructure(ScreenFolder screenFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            ScreenUserFolder folder = null;
            ScreenFolder parentFolder = screenFolder;
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Folders.Find(folderName);
                if (subFolder == null)
                {
                    folder = parentFolder.Folders.Create(folderName);
                }
                else
                {
                    folder = subFolder;
                }

                parentFolder = folder;
            }

            return folder;
        }

        /// <summary>
        /// Same path walk for popup screen folders.
        /// </summary>
        public static ScreenPopupUserFolder CreateOrGetPopupScreenStructure(ScreenPopupFolder screenFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            ScreenPopupUserFolder folder = null;
            ScreenPopupFolder parentFolder = screenFolder;
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Folders.Find(folderName);
                if (subFolder == null)
                {
                    folder = parentFolder.Folders.Create(folderName);
                }
                else
                {
                    folder = subFolder;
                }

                parentFolder = folder;
            }

            return folder;
        }

        /// <summary>
        /// Same path walk for template screen folders.
        /// </summary>
        public static ScreenTemplateUserFolder CreateOrGetTemplateScreenStructure(ScreenTemplateFolder screenFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            ScreenTemplateUserFolder folder = null;
            ScreenTemplateFolder parentFolder = screenFolder;
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Folders.Find(folderName);
                if (subFolder == null)
                {
                    folder = parentFolder.Folders.Create(folderName);
                }
                else
                {
                    folder = subFolder;
                }

                parentFolder = folder;
            }

            return folder;
        }

        /// <summary>
        /// Same path walk for VB script folders.
        /// </summary>
        public static VBScriptUserFolder CreateOrGetScriptStructure(VBScriptFolder scriptFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            VBScriptUserFolder folder = null;
            VBScriptFolder parentFolder = scriptFolder;
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Folders.Find(folderName);
                if (subFolder == null)
                {
                    folder = parentFolder.Folders.Create(folderName);
                }
                else
                {
                    folder = subFolder;
                }

                parentFolder = folder;
            }

            return folder;
        }

        /// <summary>
        /// Same path walk for HMI Comfort tag folders.
        /// </summary>
        public static TagUserFolder CreateOrGetComfortHmiTagGroupStructure(TagFolder tagFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            TagUserFolder folder = null;
            TagFolder parentFolder = tagFolder;
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Folders.Find(folderName);
                if (subFolder == null)
                {
                    folder = parentFolder.Folders.Create(folderName);
                }
                else
                {
                    folder = subFolder;
                }

                parentFolder = folder;
            }

            return folder;
        }

        /// <summary>
        /// HMI Unified variant of the path walk. It starts from a group composition instead of a
        /// group, so it can begin at the software's TagTableGroups or at any group's Groups.
        /// </summary>
        public static HmiTagTableGroup CreateOrGetHmiUnifiedTagGroupStructure(HmiTagTableGroupComposition tagFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            HmiTagTableGroup folder = null;
            HmiTagTableGroupComposition parentFolder = tagFolder;
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Find(folderName);
                if (subFolder == null)
                {
                    folder = parentFolder.Create(folderName);
                }
                else
                {
                    folder = subFolder;
                }

                // A Unified group is not itself a composition, so the walk continues in the child
                // collection of the group just resolved.
                parentFolder = folder.Groups;
            }

            return folder;
        }

        /// <summary>
        /// Same find-or-create walk for library type folders, returning the deepest user folder.
        /// </summary>
        public static LibraryTypeUserFolder CreateOrGetLibraryTypeFolderStructure(LibraryTypeFolder libraryTypeFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            LibraryTypeUserFolder folder = null;
            LibraryTypeFolder parentFolder = libraryTypeFolder;
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Folders.Find(folderName);
                if (subFolder == null)
                {
                    folder = parentFolder.Folders.Create(folderName);
                }
                else
                {
                    folder = subFolder;
                }

                parentFolder = folder;
            }

            return folder;
        }

        /// <summary>
        /// Lookup only: follows the same name path but never creates a folder.
        /// </summary>
        public static LibraryTypeUserFolder GetLibraryTypeFolderStructure(LibraryTypeFolder libraryTypeFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            LibraryTypeUserFolder folder = null;
            LibraryTypeFolder parentFolder = libraryTypeFolder;
            foreach (string folderName in folders)
            {
                var subFolder = parentFolder.Folders.Find(folderName);
                if (subFolder == null)
                {
                    // Stops at the first missing name. For example, ["Drives", "Old"] returns null
                    // if "Drives" exists but has no "Old" folder, and nothing is created on the
                    // way.
                    return null;
                }
                else
                {
                    folder = subFolder;
                }

                parentFolder = folder;
            }

            return folder;
        }
    }
}
