/*
 * Walks a directory tree on disk and imports its files into matching groups or folders of a TIA
 * Portal project through the Openness API. Each public Create…AndImportFiles method imports the
 * files of one directory into the group it is given, then hands off to a private helper that finds
 * or creates a child group named after each subdirectory and calls the public method again for it,
 * so the group tree mirrors the folder tree. PLC blocks, PLC types, tag tables and watch tables
 * catch and log errors per directory level, while the HMI variants let exceptions escape to their
 * caller. The CreateOrGet… methods build or reuse a nested group path from a list of names, and
 * GetLibraryTypeFolderStructure only looks one up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.WatchAndForceTables;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.Tag;
using Siemens.Engineering.Library.Types;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// Holds no state, so every method works only on the groups, paths and logger passed in, and
    /// calls for different trees do not affect each other.
    /// </summary>
    public static class ImportHelper
    {
        #region Import

        /// <summary>
        /// Create PlcBlock Group from file directory and import files to tiaportal
        /// </summary>
        public static void CreateBlockGroupsAndImportFiles(PlcBlockGroup plcBlockGroup, PlcExternalSourceGroup plcExternalSourceGroup, string directory, ILog log)
        {
            // The try covers only this directory level: an exception in a subfolder is caught by
            // that subfolder's own recursive call, so the loop over its sibling folders continues,
            // but an exception while importing files here skips the rest of this folder's files
            // and all of its subfolders.
            try
            {
                // Files come before subfolders: for a directory A holding A/x.xml and A/B/y.xml,
                // x.xml goes into the given group first, then group B is found or created, then
                // y.xml goes into B.
                ImportToPlc(plcBlockGroup, plcExternalSourceGroup, directory);
                CreateGroupInTiaPortal(plcBlockGroup, plcExternalSourceGroup, directory, log);
            }
            catch (Exception e)
            {
                // Only the message is logged, not the stack trace or the failing file path; the ??
                // "" keeps the argument non-null.
                log.Error(e.Message ?? "");
            }
        }

        /// <summary>
        /// Create group in tiaportal and import
        /// </summary>
        private static void CreateGroupInTiaPortal(PlcBlockGroup plcBlockGroup, PlcExternalSourceGroup plcExternalSourceGroup, string directory, ILog log)
        {
            // Each subdirectory maps to a child group whose name is the last path segment, e.g.
            // "C:\src\Motors" gives "Motors".
            foreach (var path in Directory.GetDirectories(directory))
            {
                // Find returns null when no child group has that name, so a second run over the
                // same tree reuses the groups it created before instead of calling Create again.
                if (plcBlockGroup.Groups.Find(Path.GetFileName(path)) == null)
                {
                    // The same external source group is passed to every level, so the temporary
                    // sources of nested folders are all created in that one flat group.
                    CreateBlockGroupsAndImportFiles(plcBlockGroup.Groups.Create(Path.GetFileName(path)), plcExternalSourceGroup, path, log);
                }
                else
                {
                    CreateBlockGroupsAndImportFiles(plcBlockGroup.Groups.Find(Path.GetFileName(path)), plcExternalSourceGroup, path, log);
                }
            }
        }

        /// <summary>
        /// Check the file type and determine how to import according to the extension name
        /// </summary>
        private static void ImportToPlc(PlcBlockGroup plcBlockGroup, PlcExternalSourceGroup plcExternalSourceGroup, string directory)
        {
            // Every file in the directory is visited, but only the extensions listed in the switch
            // do anything; any other file falls through without effect.
            foreach (var file in Directory.GetFiles(directory))
            {
                var fileExtension = Path.GetExtension(file);
                // Path.GetExtension keeps the dot and the case, so "Motor.SCL" yields ".SCL",
                // which matches no case and is skipped.
                switch (fileExtension)
                {
                    // .s7dcl files are explicitly left out of this import.
                    case ".s7dcl":
                        break;

                    case ".scl":
                    case ".db":
                    case ".awl":
                        // The source is named after the file including its extension, e.g.
                        // "Motor.scl", and blocks are then generated from its text into the
                        // program.
                        var source = plcExternalSourceGroup.ExternalSources.CreateFromFile(Path.GetFileName(file), file);
                        if (plcBlockGroup is PlcBlockSystemGroup)
                        {
                            source.GenerateBlocksFromSource(GenerateBlockOption.KeepOnDeviceBlocks);
                        }
                        else
                        {
                            source.GenerateBlocksFromSource(GenerateBlockOption.KeepOnDeviceBlocks);
                        }
                        // Deleting the source after generation leaves no leftover entry in the
                        // external source group; if generation throws, Delete is not reached, the
                        // source stays and the exception ends up in
                        // CreateBlockGroupsAndImportFiles.
                        source.Delete();

                        break;

                    case ".xml":
                        // XML exports are imported straight into this group's Blocks with
                        // ImportOptions.Override, and the SWImportOptions flags are combined with
                        // bitwise OR so all three apply to the one import.
                        plcBlockGroup.Blocks.Import(new FileInfo(file), ImportOptions.Override,
                                SWImportOptions.IgnoreStructuralChanges | SWImportOptions.IgnoreMissingReferencedObjects | SWImportOptions.IgnoreUnitAttributes);
                        break;
                }
            }
        }

        /// <summary>
        /// Create PlcTagTable Group from file directory and import files to tiaportal
        /// </summary>
        public static void CreateTagGroupAndImportFiles(PlcTagTableGroup plcTagTableGroup, string directory, ILog log)
        {
            // As with blocks, a failure is caught per directory level, so one bad file stops the
            // remaining files and subfolders of this level only.
            try
            {
                // No extension check is made: every file in the folder is passed to the tag table
                // import, so a non-tag-table file raises an exception that ends this level.
                foreach (var file in Directory.GetFiles(directory))
                {
                    plcTagTableGroup.TagTables.Import(new FileInfo(file), ImportOptions.Override);
                }
                // Tag tables of this folder are imported before its subfolders are turned into
                // child groups.
                CreatesPlcTagTableGroupsInTiaPortal(plcTagTableGroup, directory, log);
            }
            catch (Exception e)
            {
                log.Error(e.Message ?? "");
            }
        }

        /// <summary>
        /// Create group in tiaportal and import
        /// </summary>
        private static void CreatesPlcTagTableGroupsInTiaPortal(PlcTagTableGroup plcTagTableGroup, string directory, ILog log)
        {
            foreach (var path in Directory.GetDirectories(directory))
            {
                // Existing child groups are reused by name, so rerunning merges into the present
                // structure.
                if (plcTagTableGroup.Groups.Find(Path.GetFileName(path)) == null)
                {
                    CreateTagGroupAndImportFiles(plcTagTableGroup.Groups.Create(Path.GetFileName(path)), path, log);
                }
                else
                {
                    CreateTagGroupAndImportFiles(plcTagTableGroup.Groups.Find(Path.GetFileName(path)), path, log);
                }
            }
        }

        /// <summary>
        /// Create HmiTagTable Group from file directory and import files to tiaportal
        /// </summary>
        public static void CreateHmiComfortTagTableGroupAndImportFiles(TagFolder hmiTagTableGroup, string directory)
        {
            // The HMI methods have no try/catch, so the first exception in any file or nested
            // folder leaves the whole recursive walk and reaches the external caller.
            foreach (var file in Directory.GetFiles(directory))
            {
                hmiTagTableGroup.TagTables.Import(new FileInfo(file), ImportOptions.Override);
            }
            // Subfolders become HMI tag user folders and are filled by calling back into
            // CreateHmiComfortTagTableGroupAndImportFiles.
            CreatesHmiComfortTagTableGroupsInTiaPortal(hmiTagTableGroup, directory);
        }

        /// <summary>
        /// Create group in tiaportal and import
        /// </summary>
        private static void CreatesHmiComfortTagTableGroupsInTiaPortal(TagFolder hmiTagTableGroup, string directory)
        {
            foreach (var path in Directory.GetDirectories(directory))
            {
                // Folders.Find returns null for a missing name, which is when a new user folder is
                // created.
                if (hmiTagTableGroup.Folders.Find(Path.GetFileName(path)) == null)
                {
                    CreateHmiComfortTagTableGroupAndImportFiles(hmiTagTableGroup.Folders.Create(Path.GetFileName(path)), path);
                }
                else
                {
                    CreateHmiComfortTagTableGroupAndImportFiles(hmiTagTableGroup.Folders.Find(Path.GetFileName(path)), path);
                }
            }
        }

        /// <summary>
        /// Create Script Group from file directory and import files to tiaportal
        /// </summary>
        public static void CreateHmiComfortVbScriptsGroupAndImportFiles(VBScriptFolder scriptsFolder, string directory)
        {
            // Every file is handed to the VB script import regardless of its extension.
            foreach (var file in Directory.GetFiles(directory))
            {
                scriptsFolder.VBScripts.Import(new FileInfo(file), ImportOptions.Override);
            }
            CreatesHmiComfortVbScriptsGroupsInTiaPortal(scriptsFolder, directory);
        }

        /// <summary>
        /// Create group in tiaportal and import
        /// </summary>
        private static void CreatesHmiComfortVbScriptsGroupsInTiaPortal(VBScriptFolder scriptsFolder, string directory)
        {
            foreach (var path in Directory.GetDirectories(directory))
            {
                // The result of Find is kept in a local, so the lookup runs once per subdirectory
                // here rather than twice as in the other helpers.
                var folder = scriptsFolder.Folders.Find(Path.GetFileName(path));
                if (folder == null)
                {
                    CreateHmiComfortVbScriptsGroupAndImportFiles(scriptsFolder.Folders.Create(Path.GetFileName(path)), path);
                }
                else
                {
                    CreateHmiComfortVbScriptsGroupAndImportFiles(folder, path);
                }
            }
        }

        /// <summary>
        /// Create Screen Group from file directory and import files to tiaportal
        /// </summary>
        public static void CreateHmiComfortScreenGroupAndImportFiles(ScreenFolder hmiScreenGroup, string directory)
        {
            // Screens of this folder are imported with Override before any subfolder is visited.
            foreach (var file in Directory.GetFiles(directory))
            {
                hmiScreenGroup.Screens.Import(new FileInfo(file), ImportOptions.Override);
            }
            CreatesHmiComfortScreenGroupsInTiaPortal(hmiScreenGroup, directory);
        }

        /// <summary>
        /// Create group in tiaportal and import
        /// </summary>
        private static void CreatesHmiComfortScreenGroupsInTiaPortal(ScreenFolder hmiScreenGroup, string directory)
        {
            foreach (var path in Directory.GetDirectories(directory))
            {
                // Missing screen folders are created, existing ones reused, then filled
                // recursively.
                if (hmiScreenGroup.Folders.Find(Path.GetFileName(path)) == null)
                {
                    CreateHmiComfortScreenGroupAndImportFiles(hmiScreenGroup.Folders.Create(Path.GetFileName(path)), path);
                }
                else
                {
                    CreateHmiComfortScreenGroupAndImportFiles(hmiScreenGroup.Folders.Find(Path.GetFileName(path)), path);
                }
            }
        }

        /// <summary>
        /// Create group in tiaportal and import
        /// </summary>
        private static void CreatesHmiComfortPopupScreenGroupsInTiaPortal(ScreenPopupFolder hmiScreenGroup, string directory)
        {
            // Same find-or-create walk as for screens, but over popup screen folders.
            foreach (var path in Directory.GetDirectories(directory))
            {
                if (hmiScreenGroup.Folders.Find(Path.GetFileName(path)) == null)
                {
                    CreateHmiComfortPopupScreenGroupAndImportFiles(hmiScreenGroup.Folders.Create(Path.GetFileName(path)), path);
                }
                else
                {
                    CreateHmiComfortPopupScreenGroupAndImportFiles(hmiScreenGroup.Folders.Find(Path.GetFileName(path)), path);
                }
            }
        }

        /// <summary>
        /// Create PopupScreen Group from file directory and import files to tiaportal
        /// </summary>
        public static void CreateHmiComfortPopupScreenGroupAndImportFiles(ScreenPopupFolder hmiScreenGroup, string directory)
        {
            // Every file is imported as a popup screen.
            foreach (var file in Directory.GetFiles(directory))
            {
                hmiScreenGroup.ScreenPopups.Import(new FileInfo(file), ImportOptions.Override);
            }

            // The recursion starts only after all files of this folder have been imported.
            CreatesHmiComfortPopupScreenGroupsInTiaPortal(hmiScreenGroup, directory);
        }

        /// <summary>
        /// Create group in tiaportal and import
        /// </summary>
        private static void CreatesHmiComfortTemplateScreenGroupsInTiaPortal(ScreenTemplateFolder hmiScreenGroup, string directory)
        {
            // Same find-or-create walk over screen template folders.
            foreach (var path in Directory.GetDirectories(directory))
            {
                if (hmiScreenGroup.Folders.Find(Path.GetFileName(path)) == null)
                {
                    CreateHmiComfortTemplateScreenGroupAndImportFiles(hmiScreenGroup.Folders.Create(Path.GetFileName(path)), path);
                }
                else
                {
                    CreateHmiComfortTemplateScreenGroupAndImportFiles(hmiScreenGroup.Folders.Find(Path.GetFileName(path)), path);
                }
            }
        }

        /// <summary>
        /// Create TemplateScreen Group from file directory and import files to tiaportal
        /// </summary>
        public static void CreateHmiComfortTemplateScreenGroupAndImportFiles(ScreenTemplateFolder hmiScreenGroup, string directory)
        {
            // Every file is imported as a screen template.
            foreach (var file in Directory.GetFiles(directory))
            {
                hmiScreenGroup.ScreenTemplates.Import(new FileInfo(file), ImportOptions.Override);
            }

            CreatesHmiComfortTemplateScreenGroupsInTiaPortal(hmiScreenGroup, directory);
        }

        /// <summary>
        /// Create PlcTypes Group from file directory and import files to tiaportal
        /// </summary>
        public static void CreateTypeGroupsAndImportFiles(PlcTypeGroup plcTypeGroup, PlcExternalSourceGroup plcExternalSourceGroup, string directory, ILog log)
        {
            // Errors are caught and logged per directory level, as for blocks.
            try
            {
                ImportFiles(plcTypeGroup, plcExternalSourceGroup, directory);
                CreatesGroupInTiaPortal(plcTypeGroup, plcExternalSourceGroup, directory, log);
            }
            catch (Exception e)
            {
                log.Error(e.Message ?? "");
            }
        }

        /// <summary>
        /// Create group in tiaportal and import
        /// </summary>
        private static void CreatesGroupInTiaPortal(PlcTypeGroup plcTypeGroup, PlcExternalSourceGroup plcExternalSourceGroup, string directory, ILog log)
        {
            // Each subdirectory becomes a child type group of the same name, created if absent.
            foreach (var path in Directory.GetDirectories(directory))
            {
                if (plcTypeGroup.Groups.Find(Path.GetFileName(path)) == null)
                {
                    CreateTypeGroupsAndImportFiles(plcTypeGroup.Groups.Create(Path.GetFileName(path)), plcExternalSourceGroup, path, log);
                }
                else
                {
                    CreateTypeGroupsAndImportFiles(plcTypeGroup.Groups.Find(Path.GetFileName(path)), plcExternalSourceGroup, path, log);
                }
            }
        }

        /// <summary>
        /// Check the file type and determine how to import according to the extension name
        /// </summary>
        private static void ImportFiles(PlcTypeGroup plcTypeGroup, PlcExternalSourceGroup plcExternalSourceGroup, string directory)
        {
            // The .xml and .udt checks are independent ifs, and string.EndsWith compares
            // case-sensitively, so "Motor.UDT" or "Type.XML" match neither and are ignored.
            foreach (var file in Directory.GetFiles(directory))
            {
                if (file.EndsWith(".xml"))
                {
                    // The type import uses Override with two of the three flags used for blocks;
                    // IgnoreStructuralChanges is not passed here.
                    plcTypeGroup.Types.Import(new FileInfo(file), ImportOptions.Override, SWImportOptions.IgnoreMissingReferencedObjects |
                           SWImportOptions.IgnoreUnitAttributes);
                }
                if (file.EndsWith(".udt"))
                {
                    //Generating Block is generating block of the same name
                    //So, the udt is imported as source with the same name as the type and blocks are generated from it
                    //Later deleting it so other blocks wont import it as external source and create errors
                    plcExternalSourceGroup.ExternalSources.CreateFromFile(Path.GetFileName(file), file);
                    // The source is looked up by the same name it was just created under, e.g.
                    // "Motor.udt".
                    PlcExternalSource source = plcExternalSourceGroup.ExternalSources.Find(Path.GetFileName(file));
                    if (plcTypeGroup is PlcTypeSystemGroup)
                    {
                        source.GenerateBlocksFromSource(GenerateBlockOption.KeepOnDeviceBlocks);
                    }
                    else
                    {
                        source.GenerateBlocksFromSource(GenerateBlockOption.KeepOnDeviceBlocks);
                    }
                    plcExternalSourceGroup.ExternalSources.Find(Path.GetFileName(file)).Delete();
                }
            }
        }

        /// <summary>
        /// Imports every file of the directory as a watch table into the given group, then recurses
        /// into subfolders; errors are caught and logged per level.
        /// </summary>
        public static void CreateWatchTableGroupsAndImportFiles(PlcWatchAndForceTableGroup plcWatchAndForceTableGroup,
            string directory, ILog log)
        {
            try
            {
                foreach (var file in Directory.GetFiles(directory))
                {
                    // Every file is passed to the watch table import regardless of extension.
                    plcWatchAndForceTableGroup.WatchTables.Import(new FileInfo(file), ImportOptions.Override);
                }
                CreatesPlcWatchAndForceTableGroupsInTiaPortal(plcWatchAndForceTableGroup, directory, log);
            }
            catch (Exception e)
            {
                log.Error(e.Message ?? "");
            }
        }

        /// <summary>
        /// Create group watchtable in tiaportal and import
        /// </summary>
        private static void CreatesPlcWatchAndForceTableGroupsInTiaPortal(PlcWatchAndForceTableGroup plcWatchAndForceTableGroup, string directory, ILog log)
        {
            foreach (var path in Directory.GetDirectories(directory))
            {
                // Subfolders are found or created as watch table groups and filled by calling back
                // into CreateWatchTableGroupsAndImportFiles.
                if (plcWatchAndForceTableGroup.Groups.Find(Path.GetFileName(path)) == null)
                {
                    CreateWatchTableGroupsAndImportFiles(plcWatchAndForceTableGroup.Groups.Create(Path.GetFileName(path)), path, log);
                }
                else
                {
                    CreateWatchTableGroupsAndImportFiles(plcWatchAndForceTableGroup.Groups.Find(Path.GetFileName(path)), path, log);
                }
            }
        }

        #endregion Import

        #region Create Groups

        /// <summary>
        /// Create new PlcBlock group and subgroup, if it already exists, return it
        /// </summary>
        public static PlcBlockUserGroup CreateOrGetBlockGroupStructure(PlcBlockGroup plcBlockGroup, List<string> folders)
        {
            // A null or empty list gives null, never the starting group, so callers must handle
            // null before using the result.
            if (folders == null || folders.Count == 0)
                return null;

            // currentGroup holds only user groups because only those can be found or created below
            // the root, while parentGroup uses the base type so the walk can start at the root.
            PlcBlockUserGroup currentGroup = null;
            PlcBlockGroup parentGroup = plcBlockGroup;

            // For ["Motors", "Pumps"], "Motors" is found or created under the root, then "Pumps"
            // under "Motors", and the "Pumps" group is returned.
            foreach (var folderName in folders)
            {
                PlcBlockUserGroup existingGroup = parentGroup.Groups.Find(folderName);

                if (existingGroup == null)
                {
                    currentGroup = parentGroup.Groups.Create(folderName);
                }
                else
                {
                    currentGroup = existingGroup;
                }

                // Each step descends one level, so the list is read as a path from the root down,
                // not as siblings.
                parentGroup = currentGroup;
            }
            // Only the deepest group is returned; the intermediate groups exist in the project but
            // are not handed back.
            return currentGroup;
        }

        /// <summary>
        /// Create new PlcType group and subgroup, if it already exists, return it
        /// </summary>
        public static PlcTypeUserGroup CreateOrGetTypeStructure(PlcTypeGroup plcTypeGroup, List<string> folders)
        {
            // Null or empty input gives null, as for blocks.
            if (folders == null || folders.Count == 0)
                return null;

            PlcTypeUserGroup currentGroup = null;
            PlcTypeGroup parentGroup = plcTypeGroup;

            foreach (var folderName in folders)
            {
                PlcTypeUserGroup existingGroup = parentGroup.Groups.Find(folderName);

                if (existingGroup == null)
                {
                    // A missing level is created, so after the loop the whole path exists.
                    currentGroup = parentGroup.Groups.Create(folderName);
                }
                else
                {
                    currentGroup = existingGroup;
                }

                parentGroup = currentGroup;
            }
            return currentGroup;
        }

        /// <summary>
        /// Create new TagTable group and subgroup, if it already exists, return it
        /// </summary>
        public static PlcTagTableUserGroup CreateOrGetTagGroupStructure(PlcTagTableGroup plcTagTableGroup, List<string> folders)
        {
            // Null or empty input gives null; otherwise each name is one level deeper.
            if (folders == null || folders.Count == 0)
                return null;

            PlcTagTableUserGroup currentGroup = null;
            PlcTagTableGroup parentGroup = plcTagTableGroup;

            foreach (var folderName in folders)
            {
                PlcTagTableUserGroup existingGroup = parentGroup.Groups.Find(folderName);

                if (existingGroup == null)
                {
                    currentGroup = parentGroup.Groups.Create(folderName);
                }
                else
                {
                    currentGroup = existingGroup;
                }

                parentGroup = currentGroup;
            }
            return currentGroup;
        }

        /// <summary>
        /// Create new WatchTable group and subgroup, if it already exists, return it
        /// </summary>
        public static PlcWatchAndForceTableUserGroup CreateOrGetWatchTableGroupStructure(PlcWatchAndForceTableGroup plcWatchTableGroup, List<string> folders)
        {
            // Null or empty input gives null; otherwise the watch table group path is walked and
            // completed.
            if (folders == null || folders.Count == 0)
                return null;

            PlcWatchAndForceTableUserGroup currentGroup = null;
            PlcWatchAndForceTableGroup parentGroup = plcWatchTableGroup;

            foreach (var folderName in folders)
            {
                PlcWatchAndForceTableUserGroup existingGroup = parentGroup.Groups.Find(folderName);

                if (existingGroup == null)
                {
                    currentGroup = parentGroup.Groups.Create(folderName);
                }
                else
                {
                    currentGroup = existingGroup;
                }

                parentGroup = currentGroup;
            }
            return currentGroup;
        }

        /// <summary>
        /// Create new Screen group and subgroup, if it already exists, return it
        /// </summary>
        public static ScreenUserFolder CreateOrGetScreenStructure(ScreenFolder screenFolder, List<string> folders)
        {
            // Null or empty input gives null; screen folders are nested in list order.
            if (folders == null || folders.Count == 0)
                return null;

            ScreenUserFolder currentFolder = null;
            ScreenFolder parentFolder = screenFolder;

            foreach (var folderName in folders)
            {
                ScreenUserFolder existingFolder = parentFolder.Folders.Find(folderName);

                if (existingFolder == null)
                {
                    currentFolder = parentFolder.Folders.Create(folderName);
                }
                else
                {
                    currentFolder = existingFolder;
                }

                parentFolder = currentFolder;
            }
            return currentFolder;
        }

        /// <summary>
        /// Create new PopupScreen group and subgroup, if it already exists, return it
        /// </summary>
        public static ScreenPopupUserFolder CreateOrGetPopupScreenStructure(ScreenPopupFolder screenFolder, List<string> folders)
        {
            // Null or empty input gives null; popup screen folders are nested in list order.
            if (folders == null || folders.Count == 0)
                return null;

            ScreenPopupUserFolder currentFolder = null;
            ScreenPopupFolder parentFolder = screenFolder;

            foreach (var folderName in folders)
            {
                ScreenPopupUserFolder existingFolder = parentFolder.Folders.Find(folderName);

                if (existingFolder == null)
                {
                    currentFolder = parentFolder.Folders.Create(folderName);
                }
                else
                {
                    currentFolder = existingFolder;
                }

                parentFolder = currentFolder;
            }
            return currentFolder;
        }

        /// <summary>
        /// Create new TemplateScreen group and subgroup, if it already exists, return it
        /// </summary>
        public static ScreenTemplateUserFolder CreateOrGetTemplateScreenStructure(ScreenTemplateFolder screenFolder, List<string> folders)
        {
            // Null or empty input gives null; template screen folders are nested in list order.
            if (folders == null || folders.Count == 0)
                return null;

            ScreenTemplateUserFolder currentFolder = null;
            ScreenTemplateFolder parentFolder = screenFolder;

            foreach (var folderName in folders)
            {
                ScreenTemplateUserFolder existingFolder = parentFolder.Folders.Find(folderName);

                if (existingFolder == null)
                {
                    currentFolder = parentFolder.Folders.Create(folderName);
                }
                else
                {
                    currentFolder = existingFolder;
                }

                parentFolder = currentFolder;
            }
            return currentFolder;
        }

        /// <summary>
        /// Create new Script group and subgroup, if it already exists, return it
        /// </summary>
        public static VBScriptUserFolder CreateOrGetScriptStructure(VBScriptFolder scriptFolder, List<string> folders)
        {
            // Null or empty input gives null; VB script folders are nested in list order.
            if (folders == null || folders.Count == 0)
                return null;

            VBScriptUserFolder currentFolder = null;
            VBScriptFolder parentFolder = scriptFolder;

            foreach (var folderName in folders)
            {
                VBScriptUserFolder existingFolder = parentFolder.Folders.Find(folderName);

                if (existingFolder == null)
                {
                    currentFolder = parentFolder.Folders.Create(folderName);
                }
                else
                {
                    currentFolder = existingFolder;
                }

                parentFolder = currentFolder;
            }
            return currentFolder;
        }

        /// <summary>
        /// Create new HMI tag group and subgroup, if it already exists, return it
        /// </summary>
        public static TagUserFolder CreateOrGetComfortHmiTagGroupStructure(TagFolder tagFolder, List<string> folders)
        {
            // Null or empty input gives null; HMI tag folders are nested in list order.
            if (folders == null || folders.Count == 0)
                return null;

            TagUserFolder currentFolder = null;
            TagFolder parentFolder = tagFolder;

            foreach (var folderName in folders)
            {
                TagUserFolder existingFolder = parentFolder.Folders.Find(folderName);

                if (existingFolder == null)
                {
                    currentFolder = parentFolder.Folders.Create(folderName);
                }
                else
                {
                    currentFolder = existingFolder;
                }

                parentFolder = currentFolder;
            }
            return currentFolder;
        }

        #endregion Create Groups

        #region taget LibraryTypeFolder

        /// <summary>
        /// Create new LibraryTypeFolder group and subgroup, if it already exists, return it
        /// </summary>
        public static LibraryTypeUserFolder CreateOrGetLibraryTypeFolderStructure(LibraryTypeFolder libraryTypeFolder, List<string> folders)
        {
            // Null or empty input gives null; otherwise library type folders are found or created
            // level by level.
            if (folders == null || folders.Count == 0)
                return null;

            LibraryTypeUserFolder currentFolder = null;
            LibraryTypeFolder parentFolder = libraryTypeFolder;

            foreach (var folderName in folders)
            {
                LibraryTypeUserFolder existingFolder = parentFolder.Folders.Find(folderName);

                if (existingFolder == null)
                {
                    currentFolder = parentFolder.Folders.Create(folderName);
                }
                else
                {
                    currentFolder = existingFolder;
                }

                parentFolder = currentFolder;
            }
            return currentFolder;
        }

        /// <summary>
        /// Get existing LibraryTypeFolder group and subgroup, return null if any of them does not exist
        /// </summary>
        public static LibraryTypeUserFolder GetLibraryTypeFolderStructure(LibraryTypeFolder libraryTypeFolder, List<string> folders)
        {
            // Unlike the CreateOrGet methods, this lookup never creates anything in the library.
            if (folders == null || folders.Count == 0)
                return null;

            LibraryTypeUserFolder currentFolder = null;
            LibraryTypeFolder parentFolder = libraryTypeFolder;

            foreach (var folderName in folders)
            {
                LibraryTypeUserFolder  existingFolder = parentFolder.Folders.Find(folderName);

                // The first missing level ends the lookup: for ["A", "B"] with "A" present but no
                // "B" under it, null is returned even though "A" exists.
                if (existingFolder == null)
                {
                    return null;
                }
                else
                {
                    currentFolder = existingFolder;
                }

                parentFolder = currentFolder;
            }
            return currentFolder;
        }

        #endregion taget LibraryTypeFolder
    }
}
