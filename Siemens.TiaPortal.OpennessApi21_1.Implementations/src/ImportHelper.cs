using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.Tag;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.HmiTags;
using Siemens.Engineering.HW;
using Siemens.Engineering.Library.MasterCopies;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.WatchAndForceTables;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Every public import entry point follows the same recursive pattern. It first imports the
    /// files of one directory into the matching portal group, then maps each subdirectory to a user
    /// group of the same name and recurses into it. Each level returns the number of files it
    /// counted, and the caller adds that to its own total.
    /// </summary>
    public static class ImportHelper
    {
        // *** BLOCKS ***

        /// <summary>
        /// Create block grades and import the block files
        /// </summary>
        /// <param name="plcBlockGroup">application block group from Tia Portal</param>
        /// <param name="plcExternalSourceGroup">application external source group from Tia Portal</param>
        /// <param name="directory">project root directory of application gile backup</param>
        /// <param name="importOptions">override, ignore or delete extra code blocks?</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        public static int CreateBlockGroupsAndImportFiles(
            PlcBlockGroup plcBlockGroup,
            PlcExternalSourceGroup plcExternalSourceGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            // Errors thrown by the two steps below are caught once for this level. A throwing step
            // adds nothing, and the method returns whatever was summed before the exception.
            int importedFilesCount = 0;

            try
            {
                // handle files
                importedFilesCount += ImportToPlc(
                    plcBlockGroup: plcBlockGroup,
                    plcExternalSourceGroup: plcExternalSourceGroup,
                    directory: directory,
                    log: log,
                    importOptions: importOptions);

                // handle directories
                importedFilesCount += CreateGroupInTiaPortal(
                    plcBlockGroup: plcBlockGroup,
                    plcExternalSourceGroup: plcExternalSourceGroup,
                    directory: directory,
                    importOptions: importOptions,
                    log: log);
            }
            catch (Exception e)
            {
                // The error is logged and swallowed, so a failure in one subtree does not stop the
                // siblings being processed by the caller's loop.
                log.Error(e.Message ?? "");
            }

            return importedFilesCount;
        }

        /// <summary>
        /// Create block groups in Tia Portal structure (no imports)
        /// </summary>
        /// <param name="plcBlockGroup">application block group from Tia Portal</param>
        /// <param name="plcExternalSourceGroup">application external source group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete extra code blocks?</param>
        /// <param name="log">logger</param>
        private static int CreateGroupInTiaPortal(
            PlcBlockGroup plcBlockGroup,
            PlcExternalSourceGroup plcExternalSourceGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // go through all directories inside our target directory
            foreach (string subdirectory in Directory.GetDirectories(directory))
            {
                string folderName = Path.GetFileName(subdirectory);

                // check if there is already a group of the relevant name
                PlcBlockUserGroup newPlcBlockGroup = plcBlockGroup.Groups.Find(folderName);

                // if not, create it
                if (newPlcBlockGroup == null)
                {
                    // The newly created group is passed down directly. The recursion then imports
                    // this folder's files and creates its nested subgroups.
                    newPlcBlockGroup = plcBlockGroup.Groups.Create(folderName);
                    log.Debug($"Created block group folder: {folderName}");

                    // and create subgroups and import files
                    importedFilesCount += CreateBlockGroupsAndImportFiles(
                        plcBlockGroup: newPlcBlockGroup,
                        plcExternalSourceGroup: plcExternalSourceGroup,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);

                }
                else // if yes, just import files
                {
                    // The existing group is looked up again by name; the result matches the
                    // non-null Find above.
                    importedFilesCount += CreateBlockGroupsAndImportFiles(
                        plcBlockGroup: plcBlockGroup.Groups.Find(folderName),
                        plcExternalSourceGroup: plcExternalSourceGroup,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);
                }
            }

            return importedFilesCount;
        }

        /// <summary>
        /// Import block files to Tia Portal
        /// </summary>
        /// <param name="plcBlockGroup">application block group from Tia Portal</param>
        /// <param name="plcExternalSourceGroup">application external source group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete extra code blocks?</param>
        /// <param name="log">logger</param>
        private static int ImportToPlc(
            PlcBlockGroup plcBlockGroup,
            PlcExternalSourceGroup plcExternalSourceGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // Go through all files in the current directory
            foreach (string file in Directory.GetFiles(directory))
            {
                // skip unprocessable file and log exception
                try
                {
                    // The extension includes the leading dot and keeps its case, so a file such as
                    // "X.SCL" does not match any case below and is skipped.
                    string fileExtension = Path.GetExtension(file);

                    // context path here is [AdvancedSample -> PLC_1 -> Program blocks]
                    // for AWL we need to create an external source, then generate blocks
                    switch (fileExtension)
                    {
                        // SCL, DB and AWL sources cannot be imported directly. Each one is added
                        // as an external source, blocks are generated from it, and the source is
                        // removed again.
                        case ".scl":
                        case ".db":
                        case ".awl":
                            {
                                log.Debug($"Importing block file: {file}");

                                // add the external source
                                PlcExternalSource newExternalSource = plcExternalSourceGroup.ExternalSources.CreateFromFile(Path.GetFileName(file), file);

                                // The try/finally makes sure the temporary external source is
                                // deleted even when block generation throws. Otherwise the entry
                                // would stay under the external sources, and a later file with the
                                // same name could not be created from file again.
                                try
                                {
                                    // system block groups (Program resources) need special treatment
                                    if (plcBlockGroup is PlcBlockSystemGroup plcBlockSystemGroup)
                                    {
                                        // add generated blocks to the general Program resources for system blocks and functions
                                        newExternalSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
                                    }
                                    else
                                    {
                                        // add generated blocks to the given folder starting with the Program Blocks folder
                                        newExternalSource.GenerateBlocksFromSource((PlcBlockUserGroup)plcBlockGroup, GenerateBlockOption.KeepOnError);
                                    }

                                    // The counter increments only when generation did not throw. A
                                    // failed generation still reaches the finally block but is
                                    // counted by the catch below as a logged error instead.
                                    importedFilesCount++;
                                }
                                finally
                                {
                                    // after finishing with external source DELETE it
                                    // this way the external source label is freed (AdvancedSample -> External source files)
                                    // and the same file can be re-imported later
                                    newExternalSource.Delete();
                                }
                            }
                            break;
                        case ".xml":
                            {
                                log.Debug($"Importing block file: {file}");

                                // codeblocks need import from XML
                                plcBlockGroup.Blocks.Import(
                                    new FileInfo(file),
                                    BasicHelper.ParseImportOptions(importOptions),
                                    SWImportOptions.IgnoreStructuralChanges | SWImportOptions.IgnoreMissingReferencedObjects | SWImportOptions.IgnoreUnitAttributes);

                                importedFilesCount++;
                            }
                            break;
                        case ".s7dcl":
                            {
                                log.Debug($"Importing block file: {file}");

                                // ImportFromDocuments takes the containing directory plus a base
                                // name rather than the file itself. For "Motor.s7dcl" in
                                // "C:\backup\Blocks" it receives that directory and the name
                                // "Motor", and it locates the matching documents there by that
                                // name.
                                DocumentImportResultForBlocks wasSuccessful = plcBlockGroup.Blocks.ImportFromDocuments(
                                        new DirectoryInfo(directory),
                                        Path.GetFileNameWithoutExtension(file),
                                        BasicHelper.ParseImportDocumentOptions(importOptions));

                                // Logs the whole result object before its state is evaluated.
                                log.Debug($"Import result: {wasSuccessful}");

                                // SCL is accepted even with warnings, AWL does not show any problems
                                if (wasSuccessful.State == DocumentResultState.Succeeded || wasSuccessful.State == DocumentResultState.Warnings)
                                {
                                    importedFilesCount++;
                                }

                                // show all errors
                                if (wasSuccessful.State == DocumentResultState.Error)
                                {
                                    foreach (DocumentResultMessage message in wasSuccessful.Messages)
                                    {
                                        log.Error($"Import message: {message}");
                                    }
                                }
                            }
                            break;
                        // Files with any other extension are neither imported nor counted.
                        default:
                            // do not process other files
                            continue;
                    }
                }
                catch (Exception e)
                {
                    // A failure on one file is logged and the loop carries on with the next file,
                    // so a single bad file never aborts the directory.
                    log.Error(e.Message ?? "");
                    continue;
                }
            }

            return importedFilesCount;
        }

        // *** TAG TABLES ***

        /// <summary>
        /// Create tag group and import the tag table files
        /// </summary>
        /// <param name="plcTagTableGroup">application tag group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing tags?</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        public static int CreateTagGroupAndImportFiles(
            PlcTagTableGroup plcTagTableGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // handle files
            // Go through all files in the current directory
            foreach (string file in Directory.GetFiles(directory))
            {
                // skip unprocessable file and log exception
                try
                {
                    log.Debug($"Importing tag table file: {file}");

                    // ignore files with unrecognized file extensions
                    plcTagTableGroup.TagTables.Import(
                        new System.IO.FileInfo(file),
                        BasicHelper.ParseImportOptions(importOptions));

                    importedFilesCount++;
                }
                catch (Exception e)
                {
                    log.Error(e.Message ?? "");
                    continue;
                }
            }

            // handle directories
            importedFilesCount += CreatesPlcTagTableGroupsInTiaPortal(plcTagTableGroup, directory, importOptions, log);

            return importedFilesCount;
        }

        /// <summary>
        /// Create tag groups in Tia Portal structure (no imports)
        /// </summary>
        /// <param name="plcTagTableGroup">application tag group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing tags?</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        private static int CreatesPlcTagTableGroupsInTiaPortal(
            PlcTagTableGroup plcTagTableGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // go through all directories inside our target directory
            foreach (string subdirectory in Directory.GetDirectories(directory))
            {
                string folderName = Path.GetFileName(subdirectory);

                // check if there is already a group of the relevant name
                PlcTagTableUserGroup newTagTableGroup = plcTagTableGroup.Groups.Find(folderName);

                // if not, create it
                if (newTagTableGroup == null)
                {
                    newTagTableGroup = plcTagTableGroup.Groups.Create(folderName);
                    log.Debug($"Created tag table group folder: {folderName}");

                    // and create subgroups and import files
                    importedFilesCount += CreateTagGroupAndImportFiles(
                        plcTagTableGroup: newTagTableGroup,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);

                }
                else // if yes, just import files
                {
                    importedFilesCount += CreateTagGroupAndImportFiles(
                        plcTagTableGroup: plcTagTableGroup.Groups.Find(folderName),
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);
                }
            }

            return importedFilesCount;
        }

        // *** HMI TAG TABLES COMFORT PANELS ***

        /// <summary>
        /// Create Hmi tag group and import the tag table files
        /// </summary>
        /// <param name="hmiTagTableGroup">application Hmi tag group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing tags?</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        public static int CreateHmiComfortTagTableGroupAndImportFiles(
            TagFolder hmiTagTableGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // handle files
            // Go through all files in the current directory
            foreach (string file in Directory.GetFiles(directory))
            {
                // skip unprocessable file and log exception
                try
                {
                    log.Debug($"Importing HMI comfort tag table file: {file}");

                    // ignore files with unrecognized file extensions
                    hmiTagTableGroup.TagTables.Import(
                        new System.IO.FileInfo(file),
                        BasicHelper.ParseImportOptions(importOptions));

                    importedFilesCount++;
                }
                catch (Exception e)
                {
                    log.Error(e.Message ?? "");
                    continue;
                }
            }

            // handle directories
            importedFilesCount += CreatesHmiComfortTagTableGroupsInTiaPortal(hmiTagTableGroup, directory, importOptions, log);

            return importedFilesCount;
        }

        /// <summary>
        /// Create Hmi tag groups in Tia Portal structure (no imports)
        /// </summary>
        /// <param name="hmiTagTableGroup">application Hmi tag group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing tags</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        private static int CreatesHmiComfortTagTableGroupsInTiaPortal(
            TagFolder hmiTagTableGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // go through all directories inside our target directory
            foreach (string subdirectory in Directory.GetDirectories(directory))
            {
                string folderName = Path.GetFileName(subdirectory);

                // check if there is already a sub group of the relevant name
                TagUserFolder newHmiTagTableGroup = hmiTagTableGroup.Folders.Find(folderName);

                // if not, create it
                if (newHmiTagTableGroup == null)
                {
                    newHmiTagTableGroup = hmiTagTableGroup.Folders.Create(folderName);
                    log.Debug($"Created HMI comfort tag table folder: {folderName}");

                    // and create subgroups and import files
                    importedFilesCount += CreateHmiComfortTagTableGroupAndImportFiles(
                        hmiTagTableGroup: newHmiTagTableGroup,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);

                }
                else // if yes, just import files
                {
                    importedFilesCount += CreateHmiComfortTagTableGroupAndImportFiles(
                        hmiTagTableGroup: hmiTagTableGroup.Folders.Find(folderName),
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);
                }
            }

            return importedFilesCount;
        }

        // *** HMI VB Scripts COMFORT PANELS ***

        /// <summary>
        /// Create Hmi comfort VB scripts and import the tag table files
        /// </summary>
        /// <param name="scriptsFolder">application Hmi folder from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing scripts?</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        public static int CreateHmiComfortVbScriptsGroupAndImportFiles(
            VBScriptFolder scriptsFolder,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // handle files
            // Go through all files in the current directory
            foreach (string file in Directory.GetFiles(directory))
            {
                // skip unprocessable file and log exception
                try
                {
                    log.Debug($"Importing HMI comfort VB script file: {file}");

                    // ignore files with unrecognized file extensions
                    scriptsFolder.VBScripts.Import(
                        new System.IO.FileInfo(file),
                        BasicHelper.ParseImportOptions(importOptions));

                    importedFilesCount++;
                }
                catch (Exception e)
                {
                    log.Error(e.Message ?? "");
                    continue;
                }
            }

            // handle directories
            importedFilesCount += CreatesHmiComfortVbScriptsGroupsInTiaPortal(scriptsFolder, directory, importOptions, log);

            return importedFilesCount;
        }

        /// <summary>
        /// Create Hmi VB script groups in Tia Portal structure (no imports)
        /// </summary>
        /// <param name="scriptsFolder">application Hmi folder from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing scripts</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        private static int CreatesHmiComfortVbScriptsGroupsInTiaPortal(
            VBScriptFolder scriptsFolder,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // go through all directories inside our target directory
            foreach (string subdirectory in Directory.GetDirectories(directory))
            {
                string folderName = Path.GetFileName(subdirectory);

                // check if there is already a sub group of the relevant name
                VBScriptUserFolder newScriptsFolder = scriptsFolder.Folders.Find(folderName);

                // if not, create it
                if (newScriptsFolder == null)
                {
                    newScriptsFolder = scriptsFolder.Folders.Create(folderName);
                    log.Debug($"Created HMI comfort VB script folder: {folderName}");

                    // and create subgroups and import files
                    importedFilesCount += CreateHmiComfortVbScriptsGroupAndImportFiles(
                        scriptsFolder: newScriptsFolder,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);

                }
                else // if yes, just import files
                {
                    importedFilesCount += CreateHmiComfortVbScriptsGroupAndImportFiles(
                        scriptsFolder: newScriptsFolder,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);
                }
            }

            return importedFilesCount;
        }

        // *** HmiUnified Tag tables ***

        /// <summary>
        /// Create HMI unified tag table on root level and import the tag table files
        /// works with tag tables inside a folder
        /// </summary>
        /// <param name="rootHmiSoftware">application Hmi tag group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        public static int CreateHmiUnifiedTagTableGroupsOnAndImportFilesOnRoot(
            HmiSoftware rootHmiSoftware,
            string directory,
            log4net.ILog log)
        {
            // handle files
            int importedFilesCount = 0;
            // Only files ending in ".hmi.yml" are taken as tag tables. Other files in the folder
            // are ignored and not counted.
            foreach (string file in Directory.GetFiles(path: directory, searchPattern: $"*.hmi.yml"))
            {
                // purge filename
                string filename = Path.GetFileName(file);
                // Strips the two-part suffix, which Path.GetFileNameWithoutExtension would only
                // half remove. For example, "Valves.hmi.yml" has 15 characters; removing the 8
                // characters of ".hmi.yml" leaves "Valves", and that is used as the tag table
                // name.
                filename = filename.Substring(0, filename.Length - ($".hmi.yml").Length);

                // skip already existing tags from a file
                try
                {
                    log.Debug($"Importing HMI unified tag table: {filename}");
                    // The table name comes from the file name. An existing table of that name is
                    // reused rather than duplicated.
                    Siemens.Engineering.HmiUnified.HmiTags.HmiTagTable hmiTagTable = rootHmiSoftware.TagTables.Find(filename);

                    // if non existing then create it
                    if (hmiTagTable == null)
                    {
                        hmiTagTable = rootHmiSoftware.TagTables.Create(filename);
                    }

                    // we want to create all tags (existing tags will be ignored with a log message)
                    hmiTagTable.Tags.Import(new DirectoryInfo(directory));

                    importedFilesCount++;
                }
                catch (Exception e)
                {
                    log.Error(e.Message ?? "");
                    continue;
                }
            }

            // handle directories
            importedFilesCount += CreatesHmiUnifiedTagTableGroupsInTiaPortal(rootHmiSoftware.TagTableGroups, directory, log);

            return importedFilesCount;
        }

        public static int CreateHmiUnifiedTagTableGroupAndImportFiles(
            HmiTagTableGroup hmiTagTableGroup,
            string directory,
            log4net.ILog log)
        {
            // handle files
            int importedFilesCount = 0;
            foreach (string file in Directory.GetFiles(path: directory, searchPattern: $"*.hmi.yml"))
            {
                // purge filename
                string filename = Path.GetFileName(file);
                filename = filename.Substring(0, filename.Length - ($".hmi.yml").Length);

                // skip already existing tags from a file
                try
                {
                    log.Debug($"Importing HMI unified tag table: {filename}");
                    // Same lookup as at root level, but inside the given group's tag table
                    // collection.
                    Siemens.Engineering.HmiUnified.HmiTags.HmiTagTable hmiTagTable = hmiTagTableGroup.TagTables.Find(filename);

                    // if non existing then create it
                    if (hmiTagTable == null)
                    {
                        hmiTagTable = hmiTagTableGroup.TagTables.Create(filename);
                    }

                    // we want to create all tags (existing tags will be ignored with a log message)
                    hmiTagTable.Tags.Import(new DirectoryInfo(directory));

                    importedFilesCount++;
                }
                catch (Exception e)
                {
                    log.Error(e.Message ?? "");
                    continue;
                }
            }

            // handle directories
            importedFilesCount += CreatesHmiUnifiedTagTableGroupsInTiaPortal(hmiTagTableGroup.Groups, directory, log);

            return importedFilesCount;
        }

        /// <summary>
        /// Create HMI unified tag table groups in Tia Portal structure (no imports)
        /// </summary>
        /// <param name="hmiTagTableGroup">application Hmi tag group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        private static int CreatesHmiUnifiedTagTableGroupsInTiaPortal(
            HmiTagTableGroupComposition hmiTagTableGroup,
            string directory,
            log4net.ILog log)
        {
            // The count covers only files imported in nested groups; this method imports nothing
            // at its own level.
            int importedFilesCount = 0;

            // go through all directories inside our target directory
            foreach (string subdirectory in Directory.GetDirectories(directory))
            {
                // each table is also a folder so we have to exclude it
                string folderName = Path.GetFileName(subdirectory);
                // Subdirectories ending in ".hmi" sit beside the table files and belong to tag
                // tables, not to groups. Without this check each of them would be created as a
                // spurious tag table group and searched recursively.
                if (folderName.EndsWith(".hmi"))
                {
                    // The skipped folders are not counted and not searched further.
                    continue;
                }

                // check if there is already a sub group of the relevant name
                HmiTagTableGroup newHmiTagTableGroup = hmiTagTableGroup.Find(folderName);

                // if not, create it
                if (newHmiTagTableGroup == null)
                {
                    newHmiTagTableGroup = hmiTagTableGroup.Create(folderName);
                    log.Debug($"Created HMI unified tag table folder: {folderName}");

                    // and create subgroups and import files
                    importedFilesCount += CreateHmiUnifiedTagTableGroupAndImportFiles(
                        hmiTagTableGroup: newHmiTagTableGroup,
                        directory: subdirectory,
                        log: log);

                }
                else // if yes, just import files
                {
                    importedFilesCount += CreateHmiUnifiedTagTableGroupAndImportFiles(
                        hmiTagTableGroup: hmiTagTableGroup.Find(folderName),
                        directory: subdirectory,
                        log: log);
                }
            }

            return importedFilesCount;
        }

        // *** HMI Screens COMFORT PANELS ***
        /// <summary>
        /// Create Hmi comfort screens and import the tag table files
        /// </summary>
        /// <param name="hmiScreenGroup">application Hmi screen folder from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing objects?</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        public static int CreateHmiComfortScreenGroupAndImportFiles(
            ScreenFolder hmiScreenGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // handle files
            // Go through all files in the current directory
            foreach (string file in Directory.GetFiles(directory))
            {
                // skip unprocessable file and log exception
                try
                {
                    log.Debug($"Importing HMI comfort screen file: {file}");

                    // ignore files with unrecognized file extensions
                    hmiScreenGroup.Screens.Import(
                        new System.IO.FileInfo(file),
                        BasicHelper.ParseImportOptions(importOptions));

                    importedFilesCount++;
                }
                catch (Exception e)
                {
                    log.Error(e.Message ?? "");
                    continue;
                }
            }

            // handle directories
            importedFilesCount += CreatesHmiComfortScreenGroupsInTiaPortal(hmiScreenGroup, directory, importOptions, log);

            return importedFilesCount;
        }

        /// <summary>
        /// Create Hmi screen groups in Tia Portal structure (no imports)
        /// </summary>
        /// <param name="hmiScreenGroup">application Hmi tag group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing objects</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        private static int CreatesHmiComfortScreenGroupsInTiaPortal(
            ScreenFolder hmiScreenGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // go through all directories inside our target directory
            foreach (string subdirectory in Directory.GetDirectories(directory))
            {
                string folderName = Path.GetFileName(subdirectory);

                // check if there is already a sub group of the relevant name
                ScreenUserFolder newHmiScreenGroup = hmiScreenGroup.Folders.Find(folderName);

                // if not, create it
                if (newHmiScreenGroup == null)
                {
                    newHmiScreenGroup = hmiScreenGroup.Folders.Create(folderName);
                    log.Debug($"Created HMI comfort screen folder: {folderName}");

                    // and create subgroups and import files
                    importedFilesCount += CreateHmiComfortScreenGroupAndImportFiles(
                        hmiScreenGroup: newHmiScreenGroup,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);

                }
                else // if yes, just import files
                {
                    importedFilesCount += CreateHmiComfortScreenGroupAndImportFiles(
                        hmiScreenGroup: hmiScreenGroup.Folders.Find(folderName),
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);
                }
            }

            return importedFilesCount;
        }

        // *** HMI Popup Screens COMFORT PANELS ***

        /// <summary>
        /// Create Hmi popup comfort screens and import the tag table files
        /// </summary>
        /// <param name="hmiScreenGroup">application Hmi screen folder from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing objects?</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        public static int CreateHmiComfortPopupScreenGroupAndImportFiles(
            ScreenPopupFolder hmiScreenGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // handle files
            // Go through all files in the current directory
            foreach (string file in Directory.GetFiles(directory))
            {
                // skip unprocessable file and log exception
                try
                {
                    log.Debug($"Importing HMI comfort popup screen file: {file}");

                    // ignore files with unrecognized file extensions
                    hmiScreenGroup.ScreenPopups.Import(
                        new System.IO.FileInfo(file),
                        BasicHelper.ParseImportOptions(importOptions));

                    importedFilesCount++;
                }
                catch (Exception e)
                {
                    log.Error(e.Message ?? "");
                    continue;
                }
            }

            // handle directories
            importedFilesCount += CreatesHmiComfortPopupScreenGroupsInTiaPortal(hmiScreenGroup, directory, importOptions, log);

            return importedFilesCount;
        }

        /// <summary>
        /// Create Hmi popup screen groups in Tia Portal structure (no imports)
        /// </summary>
        /// <param name="hmiScreenGroup">application Hmi tag popup group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing objects</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        private static int CreatesHmiComfortPopupScreenGroupsInTiaPortal(
            ScreenPopupFolder hmiScreenGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // go through all directories inside our target directory
            foreach (string subdirectory in Directory.GetDirectories(directory))
            {
                string folderName = Path.GetFileName(subdirectory);

                // check if there is already a sub group of the relevant name
                ScreenPopupUserFolder newHmiPopupScreenGroup = hmiScreenGroup.Folders.Find(folderName);

                // if not, create it
                if (newHmiPopupScreenGroup == null)
                {
                    newHmiPopupScreenGroup = hmiScreenGroup.Folders.Create(folderName);
                    log.Debug($"Created HMI comfort popup screen folder: {folderName}");

                    // and create subgroups and import files
                    importedFilesCount += CreateHmiComfortPopupScreenGroupAndImportFiles(
                        hmiScreenGroup: newHmiPopupScreenGroup,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);

                }
                else // if yes, just import files
                {
                    importedFilesCount += CreateHmiComfortPopupScreenGroupAndImportFiles(
                        hmiScreenGroup: hmiScreenGroup.Folders.Find(folderName),
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);
                }
            }

            return importedFilesCount;
        }

        // *** HMI Template Screens COMFORT PANELS ***
        /// <summary>
        /// Create Hmi template screen groups in Tia Portal structure (no imports)
        /// </summary>
        /// <param name="hmiScreenGroup">application Hmi tag template group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing objects</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        private static int CreatesHmiComfortTemplateScreenGroupsInTiaPortal(
            ScreenTemplateFolder hmiScreenGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // go through all directories inside our target directory
            foreach (string subdirectory in Directory.GetDirectories(directory))
            {
                string folderName = Path.GetFileName(subdirectory);

                // check if there is already a sub group of the relevant name
                ScreenTemplateUserFolder newHmiTemplateScreenGroup = hmiScreenGroup.Folders.Find(folderName);

                // if not, create it
                if (newHmiTemplateScreenGroup == null)
                {
                    newHmiTemplateScreenGroup = hmiScreenGroup.Folders.Create(folderName);
                    log.Debug($"Created HMI comfort template screen folder: {folderName}");

                    // and create subgroups and import files
                    importedFilesCount += CreateHmiComfortTemplateScreenGroupAndImportFiles(
                        hmiScreenGroup: newHmiTemplateScreenGroup,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);

                }
                else // if yes, just import files
                {
                    importedFilesCount += CreateHmiComfortTemplateScreenGroupAndImportFiles(
                        hmiScreenGroup: hmiScreenGroup.Folders.Find(folderName),
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);
                }
            }

            return importedFilesCount;
        }

        /// <summary>
        /// Create Hmi comfort template screens and import the tag table files
        /// </summary>
        /// <param name="hmiScreenGroup">application Hmi screen template folder from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing objects?</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        public static int CreateHmiComfortTemplateScreenGroupAndImportFiles(
            ScreenTemplateFolder hmiScreenGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // handle files
            // Go through all files in the current directory
            foreach (string file in Directory.GetFiles(directory))
            {
                // skip unprocessable file and log exception
                try
                {
                    log.Debug($"Importing HMI comfort template screen file: {file}");

                    // ignore files with unrecognized file extensions
                    hmiScreenGroup.ScreenTemplates.Import(
                        new System.IO.FileInfo(file),
                        BasicHelper.ParseImportOptions(importOptions));

                    importedFilesCount++;
                }
                catch (Exception e)
                {
                    log.Error(e.Message ?? "");
                    continue;
                }
            }

            // handle directories
            importedFilesCount += CreatesHmiComfortTemplateScreenGroupsInTiaPortal(hmiScreenGroup, directory, importOptions, log);

            return importedFilesCount;
        }


        // *** TYPES ***

        /// <summary>
        /// Create data type groups and import the type files
        /// </summary>
        /// <param name="plcTypeGroup">application data type group from Tia Portal</param>
        /// <param name="plcExternalSourceGroup">application external source group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing types?</param>
        /// <param name="log">logger</param>
        public static int CreateTypeGroupsAndImportFiles(
            PlcTypeGroup plcTypeGroup,
            PlcExternalSourceGroup plcExternalSourceGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // As for blocks, one catch covers both steps of this level, and a throwing step
            // contributes nothing to the returned count.
            try
            {
                // handle files
                importedFilesCount += ImportFiles(
                    plcTypeGroup: plcTypeGroup,
                    plcExternalSourceGroup: plcExternalSourceGroup,
                    directory: directory,
                    importOptions: importOptions,
                    log: log);

                // handle directories
                importedFilesCount += CreatesGroupInTiaPortal(
                    plcTypeGroup: plcTypeGroup,
                    plcExternalSourceGroup: plcExternalSourceGroup,
                    directory: directory,
                    importOptions: importOptions,
                    log: log);
            }
            catch (Exception e)
            {
                log.Error(e.Message ?? "");
            }

            return importedFilesCount;
        }

        /// <summary>
        /// Create data type groups in Tia Portal structure (no imports)
        /// </summary>
        /// <param name="plcTypeGroup">application type group from Tia Portal</param>
        /// <param name="plcExternalSourceGroup">application external source group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing items?</param>
        /// <param name="log">logger</param>
        private static int CreatesGroupInTiaPortal(
            PlcTypeGroup plcTypeGroup,
            PlcExternalSourceGroup plcExternalSourceGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // go through all directories inside our target directory
            foreach (string subdirectory in Directory.GetDirectories(directory))
            {
                string folderName = Path.GetFileName(subdirectory);

                // check if there is already a group of the relevant name
                PlcTypeUserGroup newPlcTypeGroup = plcTypeGroup.Groups.Find(folderName);

                // if not, create it
                if (newPlcTypeGroup == null)
                {
                    newPlcTypeGroup = plcTypeGroup.Groups.Create(folderName);
                    log.Debug($"Created data type group folder: {folderName}");

                    // and create subgroups and import files
                    importedFilesCount += CreateTypeGroupsAndImportFiles(
                        plcTypeGroup: newPlcTypeGroup,
                        plcExternalSourceGroup: plcExternalSourceGroup,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);

                }
                else // if yes, just import files
                {
                    importedFilesCount += CreateTypeGroupsAndImportFiles(
                        plcTypeGroup: plcTypeGroup.Groups.Find(folderName),
                        plcExternalSourceGroup: plcExternalSourceGroup,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);
                }
            }

            return importedFilesCount;
        }

        /// <summary>
        /// Import data types
        /// </summary>
        /// <param name="plcTypeGroup">application data type group from Tia Portal</param>
        /// <param name="plcExternalSourceGroup">application external source group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing types?</param>
        /// <param name="log">logger</param>
        private static int ImportFiles(
            PlcTypeGroup plcTypeGroup,
            PlcExternalSourceGroup plcExternalSourceGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // Go through all files in the current directory
            foreach (string file in Directory.GetFiles(directory))
            {
                // skip unprocessable file and log exception
                try
                {
                    // path for udt is [AdvancedSample > PLC_1 > External source files]
                    // path for xml is [AdvancedSample > PLC_1 > Technology data > Controller programming]

                    if (file.EndsWith(".xml"))
                    {
                        log.Debug($"Importing data type file: {file}");

                        // Unlike blocks, types are imported without IgnoreStructuralChanges.
                        plcTypeGroup.Types.Import(new FileInfo(file), BasicHelper.ParseImportOptions(importOptions), SWImportOptions.IgnoreMissingReferencedObjects | SWImportOptions.IgnoreUnitAttributes);

                        importedFilesCount++;
                    }

                    // UDT needs to be imported as external source and then converted to type
                    if (file.EndsWith(".udt"))
                    {
                        log.Debug($"Importing data type file: {file}");

                        // A UDT file is added as an external source under its file name. That name
                        // must be free in the external source group, or the create call throws and
                        // the file is logged as failed.
                        PlcExternalSource newExternalSource = plcExternalSourceGroup.ExternalSources.CreateFromFile(Path.GetFileName(file), file);
                        // The system group uses the overload without a target. A user group receives
                        // the generated types directly.
                        if (plcTypeGroup is PlcTypeSystemGroup)
                        {
                            // UDT files are really types, but Siemens decided to special case, that system types
                            // groups have to be created with a special function that has a different name in the API
                            newExternalSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
                        }
                        else
                        {
                            newExternalSource.GenerateBlocksFromSource(plcTypeGroup as PlcTypeUserGroup, GenerateBlockOption.KeepOnError);
                        }
                        // The external source is found again by file name and deleted, so the same
                        // name can be used by a later import.
                        plcExternalSourceGroup.ExternalSources.Find(Path.GetFileName(file)).Delete();

                        importedFilesCount++;
                    }

                    if (file.EndsWith(".s7dcl"))
                    {
                        log.Debug($"Importing data type file: {file}");

                        // Imports by document base name from the whole folder, as for blocks.
                        plcTypeGroup.Types.ImportFromDocuments(new DirectoryInfo(directory), Path.GetFileNameWithoutExtension(file), BasicHelper.ParseImportDocumentOptions(importOptions));

                        importedFilesCount++;
                    }
                }
                catch (Exception e)
                {
                    log.Error(e.Message ?? "");
                    continue;
                }
            }

            return importedFilesCount;
        }


        // *** WATCH TABLES ***

        /// <summary>
        /// Create watch table groups and import the watch table files
        /// </summary>
        /// <param name="plcWatchAndForceTableGroup">application watch table group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing objects?</param>
        /// <param name="log">logger</param>
        public static int CreateWatchTableGroupsAndImportFiles(
            PlcWatchAndForceTableGroup plcWatchAndForceTableGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // handle files
            // Go through all files in the current directory
            foreach (string file in Directory.GetFiles(directory))
            {
                // assume all files in the folder are valid watch tables
                log.Debug($"Importing watch table file: {file}");

                // This loop has no per-file try/catch. An exception from one file leaves the
                // method and reaches the caller, and later files and subdirectories of this level
                // are skipped.
                plcWatchAndForceTableGroup.WatchTables.Import(
                    new System.IO.FileInfo(file),
                    BasicHelper.ParseImportOptions(importOptions));

                // The count rises only after the import call returned without throwing.
                importedFilesCount++;
            }

            // handle directories
            importedFilesCount += CreatesPlcWatchAndForceTableGroupsInTiaPortal(plcWatchAndForceTableGroup, directory, importOptions, log);

            return importedFilesCount;
        }

        /// <summary>
        /// Create watch table groups in Tia Portal structure (no imports)
        /// </summary>
        /// <param name="plcWatchAndForceTableGroup">application watch table group from Tia Portal</param>
        /// <param name="directory">project root directory of application file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing watch tables?</param>
        /// <param name="log">logger</param>
        private static int CreatesPlcWatchAndForceTableGroupsInTiaPortal(
            PlcWatchAndForceTableGroup plcWatchAndForceTableGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // go through all directories inside our target directory
            foreach (string subdirectory in Directory.GetDirectories(directory))
            {
                string folderName = Path.GetFileName(subdirectory);

                // check if there is already a group of the relevant name
                PlcWatchAndForceTableUserGroup newPlcWatchTableGroup = plcWatchAndForceTableGroup.Groups.Find(folderName);

                // if not, create it
                if (newPlcWatchTableGroup == null)
                {
                    newPlcWatchTableGroup = plcWatchAndForceTableGroup.Groups.Create(folderName);
                    log.Debug($"Created watch table group folder: {folderName}");

                    // and create subgroups and import files
                    importedFilesCount += CreateWatchTableGroupsAndImportFiles(
                        plcWatchAndForceTableGroup: newPlcWatchTableGroup,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);

                }
                else // if yes, just import files
                {
                    importedFilesCount += CreateWatchTableGroupsAndImportFiles(
                        plcWatchAndForceTableGroup: plcWatchAndForceTableGroup.Groups.Find(folderName),
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);
                }
            }

            return importedFilesCount;
        }

        // *** TECHNOLOGY OBJECTS ***

        /// <summary>
        /// Create technology object groups and import technology object files
        /// </summary>
        /// <param name="technologicalInstanceDBGroup">technology object group from Tia Portal</param>
        /// <param name="directory">project root directory of technology object file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing technology objects</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        public static int CreateTechnologyObjectsGroupAndImportFiles(
            TechnologicalInstanceDBGroup technologicalInstanceDBGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // handle files
            // Go through all files in the current directory
            foreach (string file in Directory.GetFiles(directory))
            {
                // skip unprocessable file and log exception
                try
                {
                    log.Debug($"Importing technology object file: {file}");

                    // ignore files with unrecognized file extensions
                    technologicalInstanceDBGroup.TechnologicalObjects.Import(
                        new System.IO.FileInfo(file),
                        BasicHelper.ParseImportOptions(importOptions));

                    importedFilesCount++;
                }
                catch (Exception e)
                {
                    log.Error(e.Message ?? "");
                    continue;
                }
            }

            // handle directories (recursively as many time as needed)
            importedFilesCount += CreatesTechnologyObjectsGroupsInTiaPortal(technologicalInstanceDBGroup, directory, importOptions, log);

            return importedFilesCount;
        }

        /// <summary>
        /// Create technology object groups in Tia Portal structure (no imports)
        /// </summary>
        /// <param name="technologicalInstanceDBGroup">technology object group from Tia Portal</param>
        /// <param name="directory">project root directory of technology object file backup</param>
        /// <param name="importOptions">override, ignore or delete already existing technology objects</param>
        /// <param name="log">logger</param>
        /// <returns>number of imported files</returns>
        private static int CreatesTechnologyObjectsGroupsInTiaPortal(
            TechnologicalInstanceDBGroup technologicalInstanceDBGroup,
            string directory,
            GeneralImportOptions importOptions,
            log4net.ILog log)
        {
            int importedFilesCount = 0;

            // go through all directories inside our target directory
            foreach (string subdirectory in Directory.GetDirectories(directory))
            {
                string folderName = Path.GetFileName(subdirectory);

                // check if there is already a group of the relevant name
                TechnologicalInstanceDBUserGroup newtechnologicalInstanceDBGroup = technologicalInstanceDBGroup.Groups.Find(folderName);

                // if not, create it
                if (newtechnologicalInstanceDBGroup == null)
                {
                    newtechnologicalInstanceDBGroup = technologicalInstanceDBGroup.Groups.Create(folderName);
                    log.Debug($"Created technology objects group folder: {folderName}");

                    // and create subgroups and import files
                    importedFilesCount += CreateTechnologyObjectsGroupAndImportFiles(
                        technologicalInstanceDBGroup: newtechnologicalInstanceDBGroup,
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);

                }
                else // if yes, just import files
                {
                    importedFilesCount += CreateTechnologyObjectsGroupAndImportFiles(
                        technologicalInstanceDBGroup: technologicalInstanceDBGroup.Groups.Find(folderName),
                        directory: subdirectory,
                        importOptions: importOptions,
                        log: log);
                }
            }

            return importedFilesCount;
        }

        /// <summary>
        /// Finds or creates the tree structure for the DeviceGroups
        /// </summary>
        /// <param name="deviceGroup">Entry point to the conventional device groups</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting device group level.Not containing self node!</param>
        /// <returns></returns>
        public static DeviceUserGroup CreateOrGetDeviceGroupStructure(DeviceUserGroupComposition deviceGroup, List<string> folders)
        {
            // A null or empty path returns null rather than the root composition. Callers must
            // treat null as "no user group" and fall back to the root themselves.
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            // Stays null until the first iteration. Because the list is known to be non-empty
            // here, the returned value is always the deepest group of the path.
            DeviceUserGroup deviceUserGroup = null;
            DeviceUserGroupComposition deviceUserGroupComposition = deviceGroup;

            foreach (var folder in folders)
            {
                var group = deviceUserGroupComposition.Find(folder);
                if (group == null)
                {
                    deviceUserGroup = deviceUserGroupComposition.Create(folder);
                }
                else
                {
                    deviceUserGroup = group;
                }

                // prepare for next loop cycle
                deviceUserGroupComposition = deviceUserGroup.Groups;
            }

            return deviceUserGroup;
        }

        /// <summary>
        /// Finds or creates the tree structure for the block groups
        /// </summary>
        /// <param name="plcBlockGroup">Entry point to the programming blocks</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting block level. Not containing self node!</param>
        /// <returns></returns>
        public static PlcBlockUserGroup CreateOrGetBlockGroupStructure(PlcBlockGroup plcBlockGroup, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            PlcBlockUserGroup plcBlockUserGroup = null;
            PlcBlockGroup plcBlockGroupComposition = plcBlockGroup;

            foreach (var folder in folders)
            {
                // PlcBlockUserGroup derives from PlcBlockGroup, so the group found or created
                // becomes the parent for the next name.
                var group = plcBlockGroupComposition.Groups.Find(folder);
                if (group == null)
                {
                    plcBlockUserGroup = plcBlockGroupComposition.Groups.Create(folder);
                }
                else
                {
                    plcBlockUserGroup = @group;
                }

                // prepare for next loop cycle
                plcBlockGroupComposition = plcBlockUserGroup;
            }

            return plcBlockUserGroup;
        }

        /// <summary>
        /// Finds or creates the tree structure for the type groups
        /// </summary>
        /// <param name="plcTypeGroup">Entry point to the programming types</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting block level. Not containing self node!</param>
        /// <returns></returns>
        public static PlcTypeUserGroup CreateOrGetTypeStructure(PlcTypeGroup plcTypeGroup, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            PlcTypeUserGroup plcTypeUserGroup = null;
            PlcTypeGroup plcTypeGroupComposition = plcTypeGroup;

            foreach (var folder in folders)
            {
                // The type groups are walked the same way. A name that already exists is reused,
                // so calling this twice with the same path creates nothing new.
                var group = plcTypeGroupComposition.Groups.Find(folder);
                if (group == null)
                {
                    plcTypeUserGroup = plcTypeGroupComposition.Groups.Create(folder);
                }
                else
                {
                    plcTypeUserGroup = @group;
                }

                // prepare for next loop cycle
                plcTypeGroupComposition = plcTypeUserGroup;
            }

            return plcTypeUserGroup;
        }

        /// <summary>
        /// Finds or creates the tree structure for the tag groups
        /// </summary>
        /// <param name="plcTagTableGroup">Entry point to the programming tags tables</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting tag level. Not containing self node!</param>
        /// <returns></returns>
        public static PlcTagTableUserGroup CreateOrGetTagGroupStructure(PlcTagTableGroup plcTagTableGroup, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            PlcTagTableUserGroup plcTagTableUserGroup = null;
            PlcTagTableGroup plcTagTableGroupComposition = plcTagTableGroup;

            foreach (var folder in folders)
            {
                // Each segment is found or created below the previous one, and the deepest group
                // is returned.
                var group = plcTagTableGroupComposition.Groups.Find(folder);
                if (group == null)
                {
                    plcTagTableUserGroup = plcTagTableGroupComposition.Groups.Create(folder);
                }
                else
                {
                    plcTagTableUserGroup = @group;
                }

                // prepare for next loop cycle
                plcTagTableGroupComposition = plcTagTableUserGroup;
            }

            return plcTagTableUserGroup;
        }

        /// <summary>
        /// Finds or creates the tree structure for the tag tables, including creating the group folders in the path, but not the table
        /// </summary>
        /// <param name="plcTagTableGroup">Entry point to the programming tags tables</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting tag level. Not containing self node!</param>
        /// <returns></returns>
        public static Siemens.Engineering.SW.Tags.PlcTagTable CreateOrGetTagTable(PlcTagTableGroup plcTagTableGroup, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            PlcTagTableGroup plcTagTableGroupComposition = plcTagTableGroup;

            // The loop stops one short of the end because the last element names the tag table,
            // not a group. For ["Area", "Line", "Motors"] it finds or creates the groups Area and
            // Line, and then the table Motors inside Line.
            for (int i = 0; i < folders.Count - 1; i++)
            {
                string groupName = folders[i];
                PlcTagTableUserGroup group = plcTagTableGroupComposition.Groups.Find(groupName);
                if (@group == null)
                {
                    group = plcTagTableGroupComposition.Groups.Create(groupName);
                }

                // prepare for next loop cycle
                plcTagTableGroupComposition = @group;
            }

            // The last list entry is the table name. It is looked up in the deepest group reached
            // and created there if absent, so the returned table is never null for a non-empty
            // list.
            string tableName = folders[folders.Count - 1];
            Siemens.Engineering.SW.Tags.PlcTagTable tagTable = plcTagTableGroupComposition.TagTables.Find(tableName);
            if (tagTable == null)
            {
                tagTable = plcTagTableGroupComposition.TagTables.Create(tableName);
            }
            return tagTable;
        }

        /// <summary>
        /// Finds or creates the tree structure for the watch tables
        /// </summary>
        /// <param name="plcWatchTableGroup">Entry point to the programming watch tables</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting watch table level.Not containing self node!</param>
        /// <returns></returns>
        public static PlcWatchAndForceTableUserGroup CreateOrGetWatchTableGroupStructure(PlcWatchAndForceTableGroup plcWatchTableGroup, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            PlcWatchAndForceTableUserGroup deviceUserGroup = null;
            PlcWatchAndForceTableGroup deviceUserGroupComposition = plcWatchTableGroup;

            foreach (var folder in folders)
            {
                // Watch table groups are walked the same way. The local names reuse the device
                // group wording, but these are watch and force table groups.
                var group = deviceUserGroupComposition.Groups.Find(folder);
                if (group == null)
                {
                    deviceUserGroup = deviceUserGroupComposition.Groups.Create(folder);
                }
                else
                {
                    deviceUserGroup = @group;
                }

                // prepare for next loop cycle
                deviceUserGroupComposition = deviceUserGroup;
            }

            return deviceUserGroup;
        }

        /// <summary>
        /// Finds or creates the tree structure for the technology groups
        /// </summary>
        /// <param name="plcTechnologicalGroup">Entry point to the programming technology objects</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting technology object level.Not containing self node!</param>
        /// <returns></returns>
        public static TechnologicalInstanceDBUserGroup CreateOrGetTechnologyObjectsGroupStructure(TechnologicalInstanceDBGroup plcTechnologicalGroup, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            TechnologicalInstanceDBUserGroup technologicalObjectUserGroup = null;
            TechnologicalInstanceDBGroup plcTechnologicalGroupComposition = plcTechnologicalGroup;

            foreach (var folder in folders)
            {
                // Each technology object group segment is found or created in turn, and the last
                // one is returned.
                var group = plcTechnologicalGroupComposition.Groups.Find(folder);
                if (group == null)
                {
                    technologicalObjectUserGroup = plcTechnologicalGroupComposition.Groups.Create(folder);
                }
                else
                {
                    technologicalObjectUserGroup = group;
                }

                // prepare for next loop cycle
                plcTechnologicalGroupComposition = technologicalObjectUserGroup;
            }

            return technologicalObjectUserGroup;
        }

        /// <summary>
        /// Finds or creates the tree structure for the screen groups
        /// </summary>
        /// <param name="screenFolder">Entry point to the programming screen tables</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting tag level. Not containing self node!</param>
        /// <returns></returns>
        public static ScreenUserFolder CreateOrGetScreenStructure(ScreenFolder screenFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            ScreenUserFolder screenTableUserGroup = null;
            ScreenFolder screenFolderComposition = screenFolder;

            foreach (var folder in folders)
            {
                // Screen folders nest through Folders. Existing folders are reused, missing ones
                // are created.
                var group = screenFolderComposition.Folders.Find(folder);
                if (group == null)
                {
                    screenTableUserGroup = screenFolderComposition.Folders.Create(folder);
                }
                else
                {
                    screenTableUserGroup = group;
                }

                // prepare for next loop cycle
                screenFolderComposition = screenTableUserGroup;
            }

            return screenTableUserGroup;
        }

        /// <summary>
        /// Finds or creates the tree structure for the popup screen groups
        /// </summary>
        /// <param name="screenFolder">Entry point to the programming screen tables</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting tag level. Not containing self node!</param>
        /// <returns></returns>
        public static ScreenPopupUserFolder CreateOrGetPopupScreenStructure(ScreenPopupFolder screenFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            ScreenPopupUserFolder screenTableUserGroup = null;
            ScreenPopupFolder screenFolderComposition = screenFolder;

            foreach (var folder in folders)
            {
                // Popup screen folders use the same find-or-create walk.
                var group = screenFolderComposition.Folders.Find(folder);
                if (group == null)
                {
                    screenTableUserGroup = screenFolderComposition.Folders.Create(folder);
                }
                else
                {
                    screenTableUserGroup = group;
                }

                // prepare for next loop cycle
                screenFolderComposition = screenTableUserGroup;
            }

            return screenTableUserGroup;
        }

        /// <summary>
        /// Finds or creates the tree structure for the template screen groups
        /// </summary>
        /// <param name="screenFolder">Entry point to the programming screen tables</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting tag level. Not containing self node!</param>
        /// <returns></returns>
        public static ScreenTemplateUserFolder CreateOrGetTemplateScreenStructure(ScreenTemplateFolder screenFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            ScreenTemplateUserFolder screenTableUserGroup = null;
            ScreenTemplateFolder screenFolderComposition = screenFolder;

            foreach (var folder in folders)
            {
                // Template screen folders use the same find-or-create walk.
                var group = screenFolderComposition.Folders.Find(folder);
                if (group == null)
                {
                    screenTableUserGroup = screenFolderComposition.Folders.Create(folder);
                }
                else
                {
                    screenTableUserGroup = group;
                }

                // prepare for next loop cycle
                screenFolderComposition = screenTableUserGroup;
            }

            return screenTableUserGroup;
        }

        /// <summary>
        /// Finds or creates the tree structure for the VB scripts
        /// </summary>
        /// <param name="scriptFolder">Entry point to the programming scripts</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting tag level. Not containing self node!</param>
        /// <returns></returns>
        public static VBScriptUserFolder CreateOrGetScriptStructure(VBScriptFolder scriptFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            VBScriptUserFolder scriptUserFolder = null;
            VBScriptFolder scriptFolderComposition = scriptFolder;

            foreach (var folder in folders)
            {
                // VB script folders use the same find-or-create walk.
                var group = scriptFolderComposition.Folders.Find(folder);
                if (group == null)
                {
                    scriptUserFolder = scriptFolderComposition.Folders.Create(folder);
                }
                else
                {
                    scriptUserFolder = group;
                }

                // prepare for next loop cycle
                scriptFolderComposition = scriptUserFolder;
            }

            return scriptUserFolder;
        }

        /// <summary>
        /// Finds or creates the tree structure for the tag groups
        /// </summary>
        /// <param name="tagFolder">Entry point to the programming HMI tag tables</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting tag level. Not containing self node!</param>
        /// <returns></returns>
        public static TagUserFolder CreateOrGetComfortHmiTagGroupStructure(TagFolder tagFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            TagUserFolder tagUserFolder = null;
            TagFolder tagFolderComposition = tagFolder;

            foreach (var folder in folders)
            {
                // HMI comfort tag folders use the same find-or-create walk. The result is the
                // deepest folder, not a tag table.
                var group = tagFolderComposition.Folders.Find(folder);
                if (group == null)
                {
                    tagUserFolder = tagFolderComposition.Folders.Create(folder);
                }
                else
                {
                    tagUserFolder = group;
                }

                // prepare for next loop cycle
                tagFolderComposition = tagUserFolder;
            }

            return tagUserFolder;
        }

        /// <summary>
        /// Finds or creates the tree structure for the tag tables, including creating the group folders in the path, but not the table
        /// </summary>
        /// <param name="tagFolder">Entry point to the programming HMI tag tables</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting tag level. Not containing self node!</param>
        /// <returns></returns>
        public static TagTable CreateOrGetHmiTagTable(TagFolder tagFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            TagFolder tagFolderComposition = tagFolder;

            // As in the PLC variant, every element except the last is treated as a group path and
            // is found or created along the way.
            for (int i = 0; i < folders.Count - 1; i++)
            {
                var groupName = folders[i];
                var group = tagFolderComposition.Folders.Find(groupName);
                if (group == null)
                {
                    group = tagFolderComposition.Folders.Create(groupName);
                }

                // prepare for next loop cycle
                tagFolderComposition = group;
            }

            // The last element is only looked up here, never created. The result is null when no
            // tag table of that name exists in the deepest folder.
            var tableName = folders[folders.Count - 1];
            return tagFolderComposition.TagTables.Find(tableName);
        }

        /// <summary>
        /// Finds or creates the tree structure for the HmiUnified tag groups
        /// </summary>
        /// <param name="tagFolder">Entry point to the programming HMI tag tables</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting tag level. Not containing self node!</param>
        /// <returns></returns>
        public static HmiTagTableGroup CreateOrGetHmiUnifiedTagGroupStructure(HmiTagTableGroupComposition tagFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            HmiTagTableGroup tagUserFolder = null;
            HmiTagTableGroupComposition tagFolderComposition = tagFolder;

            foreach (var folder in folders)
            {
                var group = tagFolderComposition.Find(folder);
                if (group == null)
                {
                    tagUserFolder = tagFolderComposition.Create(folder);
                }
                else
                {
                    tagUserFolder = group;
                }

                // prepare for next loop cycle
                tagFolderComposition = tagUserFolder.Groups;
            }

            return tagUserFolder;
        }

        /// <summary>
        /// Find or creates the tree structure for the Library folders
        /// </summary>
        /// <param name="libraryTypeFolder">Entry point to the library types folder</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting tag level. Not containing self node!</param>
        /// <returns></returns>
        public static LibraryTypeUserFolder CreateOrGetLibraryTypeFolderStructure(LibraryTypeFolder libraryTypeFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            LibraryTypeUserFolder libraryTypeUserFolder = null;
            LibraryTypeFolder libraryTypeFolderComposition = libraryTypeFolder;

            foreach (var folder in folders)
            {
                // Library type folders are found or created segment by segment, and the deepest
                // one is returned.
                var group = libraryTypeFolderComposition.Folders.Find(folder);
                if (group == null)
                {
                    libraryTypeUserFolder = libraryTypeFolderComposition.Folders.Create(folder);
                }
                else
                {
                    libraryTypeUserFolder = group;
                }

                // prepare for next loop cycle
                libraryTypeFolderComposition = libraryTypeUserFolder;
            }

            return libraryTypeUserFolder;
        }

        //search file in folder structure, return null if didn't find the type
        public static LibraryTypeUserFolder GetLibraryTypeFolderStructure(LibraryTypeFolder libraryTypeFolder, List<string> folders)
        {
            // Unlike the CreateOrGet variants, this walk creates nothing. It returns null as soon
            // as any path segment is missing, and it returns the deepest folder only when the
            // whole path already exists.
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            LibraryTypeUserFolder libraryTypeUserFolder = null;
            LibraryTypeFolder libraryTypeFolderComposition = libraryTypeFolder;

            foreach (var folder in folders)
            {
                var group = libraryTypeFolderComposition.Folders.Find(folder);
                if (group == null)
                {
                    // A missing segment ends the walk at once, so no partial path is returned.
                    return null;
                }
                else
                {
                    libraryTypeUserFolder = group;
                }

                // prepare for next loop cycle
                libraryTypeFolderComposition = libraryTypeUserFolder;
            }

            return libraryTypeUserFolder;
        }

        /// <summary>
        /// Find or creates the tree structure for the Master Copy Library folders
        /// </summary>
        /// <param name="libraryMasterCopyFolder">Entry point to the library master copy folder</param>
        /// <param name="folders">List with group names in the structure from the project that complies with the starting tag level. Not containing self node!</param>
        /// <returns></returns>
        public static MasterCopyUserFolder CreateOrGetLibraryMasterCopyFolderStructure(MasterCopyFolder libraryMasterCopyFolder, List<string> folders)
        {
            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            MasterCopyUserFolder libraryMasterCopyUserFolder = null;
            MasterCopyFolder libraryMasterCopyFolderComposition = libraryMasterCopyFolder;

            foreach (var folder in folders)
            {
                // Master copy folders are found or created segment by segment, and the deepest one
                // is returned.
                var group = libraryMasterCopyFolderComposition.Folders.Find(folder);
                if (group == null)
                {
                    libraryMasterCopyUserFolder = libraryMasterCopyFolderComposition.Folders.Create(folder);
                }
                else
                {
                    libraryMasterCopyUserFolder = group;
                }

                // prepare for next loop cycle
                libraryMasterCopyFolderComposition = libraryMasterCopyUserFolder;
            }

            return libraryMasterCopyUserFolder;
        }
    }
}
