/*
 * Imports a directory tree of PLC source files into a PLC's block groups, ordering the import so
 * that referenced blocks come before the blocks that use them. ParseAndImport first walks the
 * whole tree, mirroring each subfolder as a block group and parsing every file into a BlockInfo
 * map keyed by name, and only then starts importing, so every dependency is known up front. Files
 * without dependencies are imported first. The files with the most dependencies follow, then
 * whatever is left, each through an ImportFileData tree whose children are imported before their
 * parent. Two name lists are shared across the recursion: _alreadyImportFile marks files taken
 * into a tree, and _importedFiles marks files counted as imported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using System.Linq;
using Siemens.Engineering.SW.Blocks;
using Siemens.TiaPortal.OpennessContracts.Enums;


namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// The three collections are never cleared, so a second ParseAndImport on the same instance
    /// still sees the names from the first.
    /// </summary>
    public class DependencyResolver
    {
        private Engineering.HW.DeviceItem _plc;
        private ILog _log = LogManager.GetLogger(typeof(DependencyResolver));
        /// <summary>
        /// Names counted as imported; the skip checks read it, and ParseAndImport returns its entry
        /// count.
        /// </summary>
        private List<String> _importedFiles = new List<string>();
        /// <summary>
        /// Names already taken into an ImportFileData tree. A dependency found here during
        /// recursion is dropped instead of followed, which also ends a chain that leads back to a
        /// file already in progress.
        /// </summary>
        private List<String> _alreadyImportFile = new List<string>();
        /// <summary>
        /// Keyed by file name without extension, and dependency names are looked up here, so a
        /// reference resolves only when a file's name equals the referenced name.
        /// </summary>
        private Dictionary<String, BlockInfo> _filesToImport = new Dictionary<string, BlockInfo>();

        public DependencyResolver(Engineering.HW.DeviceItem plc)
        {
            this._plc = plc;
        }

        /// <summary>
        /// Parsing finishes for the whole tree before any import starts.
        /// </summary>
        public int ParseAndImport(IEngineeringCompositionOrObject group, string directory,GeneralImportOptions importOptions)
        {
            CreateSubGroupsAndParse(group, directory);
            CreateFirstImportFile(_filesToImport, importOptions);
            return _importedFiles.Count;
        }

        private void ParseDir(IEngineeringCompositionOrObject group,string directory)
        {
            // Only the top level of the directory; subfolders reach ParseDir through
            // CreateSubGroups.
            var files = Directory.GetFiles(directory);
            foreach(var file in files)
            {
                // A failure on one file is logged at Info and skips only that file. This includes
                // the exception from _filesToImport.Add when two files share a name without
                // extension.
                try
                {
                    string extension = Path.GetExtension(file);
                    FileBlockInfo fileBlockInfo = null;
                    switch (extension)
                    {
                        case ".scl":
                        case ".db":
                        case ".awl":
                            fileBlockInfo = STFileParser.Parse(file, group);
                            break;
                        case ".xml":
                            fileBlockInfo = SimaticMLFileParser.Parse(file, group);
                            break;
                        case ".s7dcl":
                            fileBlockInfo = SimaticSDFileParser.Parse(file, group);
                            break;
                        // .s7res files are skipped without a log entry.
                        case ".s7res":
                            break;
                        default:
                            _log.Debug("File format is not supported. Filepath: " + file);
                            break;
                    }

                    if (fileBlockInfo != null)
                    {
                        _filesToImport.Add(fileBlockInfo.FileName, fileBlockInfo.BlockInfo);
                    }
                }
                catch (Exception error)
                {
                    _log.Info(error.Message??"");    
                }
            }
        }

        private void CreateSubGroupsAndParse(IEngineeringCompositionOrObject group, string directory)
        {
            ParseDir(group, directory);
            CreateSubGroups(group,directory);
        }

        private void CreateSubGroups(IEngineeringCompositionOrObject parentGroup, string directory)
        {
            // Only block groups get their subfolders mirrored; for any other group type the
            // subdirectories are not walked.
            if ((parentGroup is PlcBlockGroup blockUserGroup))
            {
                var dirs = Directory.GetDirectories(directory);
                foreach (var dir in dirs)
                {
                    // A failure in one subfolder is logged and the remaining subfolders still run.
                    try
                    {
                        string folderName = Path.GetFileName(dir);
                        // An existing group with the folder's name is reused rather than created
                        // again.
                        var userGroup = blockUserGroup.Groups.Find(folderName);
                        if (userGroup == null)
                        {
                            //Create Group
                            var group = blockUserGroup.Groups.Create(folderName);
                            _log.Debug("Created block group folder: " + folderName);
                            CreateSubGroupsAndParse(group, dir);
                        }
                        else
                        {
                            CreateSubGroupsAndParse(userGroup, dir);
                        }
                    }
                    catch (Exception error)
                    {
                        _log.Info(error.Message??"");    
                    }
                }
            }
        }

        /// <summary>
        /// Example: A depends on B and C, C depends on B, and B has no dependencies. B is imported
        /// in the first loop, and the maximum count is 2, so A is resolved next. CreateImportFile
        /// imports C, whose only dependency B is done, and then imports A.
        /// </summary>
        private void CreateFirstImportFile(Dictionary<string,BlockInfo> FilesImport,GeneralImportOptions importOptions)
        {
            // Dependency-free files need no ordering and go first, so later checks find them in
            // _importedFiles.
            IEnumerable<KeyValuePair<string,BlockInfo>> filesEmpty = FilesImport.Where(e => e.Value.Dependencies.Any() == false);
            
            
            var countEmpty = filesEmpty.Count();
            
            foreach (var file in filesEmpty)
            {
                ImportFileToTia.ImportNoDependencies(_plc,file, importOptions);
                _importedFiles.Add(file.Key);   
            }

            var files = FilesImport.Count();
            
            // Max throws on an empty sequence, hence the count check. When every file is
            // dependency-free, the maximum is 0 and all files are selected, but each is then
            // skipped as already imported.
            if (files != 0)
            {
                var countMaxDependencies = FilesImport.Values
                    .Where(e => e.Type == e.Type)
                    .Max(e => e.Dependencies.Count());

                IEnumerable<KeyValuePair<string, BlockInfo>> filesMaximumDependencies = FilesImport.Where(e => e.Value.Dependencies.Count() >= countMaxDependencies);
                CreateImportFileOneOrMoreDependencies(filesMaximumDependencies, FilesImport, importOptions);
            }
            
            // Removing imported names leaves only files not yet reached. Each is then resolved on
            // its own, and those already taken into another file's tree are skipped through
            // _alreadyImportFile.
            foreach(var file in _importedFiles)
            {
                FilesImport.Remove(file);
            }

            foreach (var file in FilesImport)
            {
                IEnumerable<KeyValuePair<string, BlockInfo>> importFile = FilesImport.Where(e => e.Key == file.Key);
                CreateImportFileOneOrMoreDependencies(importFile, FilesImport, importOptions);
            }
        }


        /// <summary>
        /// A file with exactly one dependency that is already imported goes straight to
        /// ImportNoDependencies. Any other unhandled file gets an ImportFileData tree built by
        /// CreateImportFile.
        /// </summary>
        private void CreateImportFileOneOrMoreDependencies(IEnumerable<KeyValuePair<string,BlockInfo>> files,Dictionary<string,BlockInfo> FilesImport,GeneralImportOptions importOptions)
        {
            foreach(var file in files)
            {
                if (_alreadyImportFile.Contains(file.Key) == false)
                {
                    if (_importedFiles.Contains(file.Key) == false)
                    {
                        if (file.Value.Dependencies.Count() > 1 || _importedFiles.Contains(file.Value.Dependencies[0]) == false)
                        {
                            var importFile = new ImportFileData(file.Key, file.Value.Path, file.Value.Type, file.Value.Extension, file.Value.Group);
                            // Marked before recursing, so a dependency chain that leads back to
                            // this file drops the reference instead of recursing again.
                            _alreadyImportFile.Add(importFile.Name);
                            //Evaluate if the Dependencies exist
                            CreateImportFile(importFile, file.Value, FilesImport, importOptions);
                            // Recorded even when CreateImportFile did not reach its own import
                            // call because a child stayed unimported.
                            _importedFiles.Add(importFile.Name);
                            continue;
                        }
                        _importedFiles.Add(file.Key);
                        ImportFileToTia.ImportNoDependencies(_plc, file, importOptions);
                    }
                }
            }
        } 
        
        private void CreateImportFile(ImportFileData importFile, BlockInfo entry,Dictionary<string,BlockInfo> FilesImport, GeneralImportOptions importOptions)
        {
            // An index loop is used because entries found in _alreadyImportFile are removed from
            // entry.Dependencies during the loop; i-- keeps the following entry from being
            // skipped.
            for(var i = 0; i< entry.Dependencies.Count(); i++)
            {
                var dependency = entry.Dependencies[i];
                if(_importedFiles.Contains(dependency) == false)
                {
                    BlockInfo info;
                    // Names with no parsed file in this run are not found and are ignored.
                    FilesImport.TryGetValue(dependency, out info);
                    if (info != null)
                    {
                        if (_alreadyImportFile.Contains(dependency))
                        {
                            entry.Dependencies.RemoveAt(i);
                            i--;
                        }
                        else
                        {
                            // A dependency with its own dependencies becomes a child node and is
                            // resolved depth-first before this file.
                            if (info.Dependencies.Count() > 0) //dependency
                            {
                                //neue ImportFile
                                var dependencieFile = new ImportFileData(dependency, info.Path,info.Type, info.Extension, info.Group);
                                _alreadyImportFile.Add(dependencieFile.Name);
                                importFile.Dependencies.Add(dependencieFile);
                                CreateImportFile(dependencieFile, info,FilesImport, importOptions);
                            }
                            else
                            {
                                //no Dependencies and the File can be imported
                                var fileToImport = new System.Collections.Generic.KeyValuePair<string,BlockInfo> (dependency,info);
                                ImportFileToTia.ImportNoDependencies(_plc, fileToImport, importOptions);
                                _importedFiles.Add(dependency);
                                continue;
                            }
                        }
                    }
                }
            }
            // A child whose own children were not all imported keeps IsImported false, and then
            // this file is not imported here either.
            var isNotImported = importFile.Dependencies.Where(e => e.IsImported == false).FirstOrDefault();
            if (isNotImported == null)
            {
                importFile.IsImported = true;
                ImportFileToTia.Import(_plc,importFile, importOptions);
                _importedFiles.Add(importFile.Name);
            }
        }
    }
}
