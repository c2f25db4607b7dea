/*
 * Collects SCL, DB and AWL sources and SimaticML XML exports from a folder tree and imports them
 * into a PLC so that referenced files go in before the files that use them. ParseAndImport first
 * walks the folders, mirrors subfolders as user block groups, and fills _filesToImport with each
 * file's type and the names it refers to. CreateFirstImportFile then imports the entries that have
 * no dependencies. It passes the rest to CreateImportFileOneOrMoreDependencies, which uses the
 * recursive CreateImportFile to bring dependencies in first. The three collections are shared by
 * all these calls and are never cleared, so a second ParseAndImport on the same instance still
 * sees the names from the first.
 */
namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using log4net;
    using Siemens.Engineering;
    using Siemens.Engineering.HW;
    using Siemens.Engineering.SW.Blocks;

    /// <summary>
    /// Class used for importing the files from a specified folder to TIA.
    /// </summary>
    public class DependencyResolver
    {
        /// <summary>
        /// Target device passed to every ImportFileToTia call.
        /// </summary>
        private DeviceItem _plc;
        private ILog _log = LogManager.GetLogger(typeof(DependencyResolver));
        /// <summary>
        /// Names treated as done. Anything listed here is skipped later. A name is added after an
        /// import attempt whether or not it succeeded, because ImportFileToTia reports failures
        /// only on the console.
        /// </summary>
        private List<string> _importedFiles = new List<string>();
        /// <summary>
        /// Names for which an ImportFileData node has been built. Meeting one of them again while
        /// walking dependencies is handled as a cycle in CreateImportFile.
        /// </summary>
        private List<string> _alreadyImportFile = new List<string>();
        /// <summary>
        /// Keyed by file name without extension. Two files with the same base name collide: Add
        /// throws, ParseDir catches it, and the later file is logged as skipped.
        /// </summary>
        private Dictionary<string, BlockInfo> _filesToImport = new Dictionary<string, BlockInfo>();

        public DependencyResolver(DeviceItem plc)
        {
            _plc = plc;
        }

        /// <summary>
        /// Parses the files in the folder and imports them.
        /// </summary>
        public void ParseAndImport(IEngineeringCompositionOrObject group, string directory)
        {
            // The whole tree must be parsed before importing starts, because dependency lookup
            // searches every parsed file by name.
            CreateSubGroupsAndParse(group, directory);
            CreateFirstImportFile(_filesToImport);

        }

        private void ParseDir(IEngineeringCompositionOrObject group, string directory)
        {

            // Only files directly in this folder are read here; subfolders are reached through
            // CreateSubGroups.
            string[] files = Directory.GetFiles(directory);
            foreach (string file in files)
            {
                try
                {
                    string extension = Path.GetExtension(file);
                    FileBlockInfo parseResult = null;
                    switch (extension)
                    {
                        case ".scl":
                        case ".db":
                        case ".awl":
                            parseResult = STFileParser.Parse(file, group);
                            break;
                        case ".xml":
                            parseResult = SimaticMLFileParser.Parse(file, group);
                            break;
                        default:
                            Console.WriteLine("Fileformat is not supported\n Filepath: " + file);
                            break;
                    }

                    // Stays null for unsupported extensions and when the XML parser returns null,
                    // so such files are left out silently.
                    if (parseResult != null)
                    {
                        _filesToImport.Add(parseResult.FileName, parseResult.BlockInfo);
                    }
                }
                catch (Exception e)
                {
                    // A parse error, such as an unreadable file or an XML file with no recognized
                    // SW element, skips only that file.
                    _log.Error("File skipped: " + file + " " + (e.Message ?? ""));
                }
            }
        }

        private void CreateSubGroupsAndParse(IEngineeringCompositionOrObject group, string directory) 
        {
            try
            {
                // A folder's own files are parsed before its subfolders, so when two files share a
                // base name, the one in the parent folder is kept.
                ParseDir(group, directory);
                CreateSubGroups(group, directory);
            }
            catch(Exception e)
            {
                // An error here, for example a missing directory, is logged at Info level and
                // abandons only this folder.
                _log.Info(e.Message ?? "");
            }
                

        }

        /// <summary>
        /// Creates subgroups in TIA and parses the files.
        /// </summary>
        /// <param name="parentGroup">The parent group to the created groups.</param>
        /// <param name="directory">The directory to get the subgroups from.</param>
        private void CreateSubGroups(IEngineeringCompositionOrObject parentGroup, string directory)
        {

            // Subfolders are mirrored only under block groups. For any other group kind the
            // subfolders, and the files in them, are ignored.
            PlcBlockGroup group = parentGroup as PlcBlockGroup;
            if (group != null)
            {
                string[] subDirs = Directory.GetDirectories(directory);
                foreach (string dir in subDirs)
                {
                    try
                    {
                        // An existing group with the folder's name is reused instead of being
                        // created again.
                        if (group.Groups.Find(Path.GetFileName(dir)) == null)
                        {
                            PlcBlockUserGroup subGroup = group.Groups.Create(Path.GetFileName(dir));
                            CreateSubGroupsAndParse(subGroup, dir);
                        }
                        else
                        {
                            CreateSubGroupsAndParse(group.Groups.Find(Path.GetFileName(dir)), dir);
                        }
                    }
                    catch (Exception e)
                    {
                        _log.Error("Folder skipped: " + dir + " " + (e.Message ?? ""));
                    }
                }
            }
        }

        private void CreateFirstImportFile(Dictionary<string, BlockInfo> FilesImport)
        {
            // Entries with an empty dependency list are imported first, in any order, since
            // nothing they need can be missing.
            var files = FilesImport.Where(e => e.Value.Dependencies.Any() == false);
            var filesCount = files.Count();

            foreach (var file in files)
            {
                ImportFileToTia.ImportNoDependencies(_plc, file);
                _importedFiles.Add(file.Key);
            }
            if (FilesImport.Count() != 0)
            {
                // Finds the largest dependency count, and mostDependencies keeps every entry that
                // has it. Example: counts 0, 2, 3, 3 give 3, so two entries start. If every count
                // is 0, all entries are selected, but each was already imported above and is
                // skipped.
                int dependencyCount = FilesImport.Values.Where(e => e.Type == e.Type).Max(e => e.Dependencies.Count());
                var mostDependencies = FilesImport.Where(e => e.Value.Dependencies.Count() >= dependencyCount);
                CreateImportFileOneOrMoreDependencies(mostDependencies, FilesImport);
            }
            // Drops names already handled, so the next loop only walks entries still pending at
            // this point.
            foreach (string file in _importedFiles)
            {
                FilesImport.Remove(file);
            }
            // Each remaining entry is passed alone, in dictionary order. Entries imported in the
            // meantime as dependencies of earlier ones are skipped by the checks in
            // CreateImportFileOneOrMoreDependencies.
            foreach (var file in FilesImport)
            {
                var name = FilesImport.Where(e => e.Key == file.Key);
                CreateImportFileOneOrMoreDependencies(name, FilesImport);
            }


        }

        /// <summary>
        /// Handles each given entry that has no node yet and is not yet imported. Entries reaching
        /// the single-dependency test are expected to have at least one dependency, since
        /// Dependencies[0] is read there; entries with none were imported earlier and are filtered
        /// out by the check just above it.
        /// </summary>
        private void CreateImportFileOneOrMoreDependencies(IEnumerable<KeyValuePair<string, BlockInfo>> files, Dictionary<string, BlockInfo> FilesImport)
        {
            foreach (var fileValue in files)
            {
                if (!_alreadyImportFile.Contains(fileValue.Key))
                {
                    if (!_importedFiles.Contains(fileValue.Key))
                    {
                        // Example: dependencies ["A"] with A already imported take the else branch
                        // and import directly. ["A","B"] always goes through CreateImportFile,
                        // even if both are imported.
                        if (fileValue.Value.Dependencies.Count > 1 || !_importedFiles.Contains(fileValue.Value.Dependencies[0]))
                        {
                            ImportFileData file = new ImportFileData(fileValue.Key, fileValue.Value.Path, fileValue.Value.Type, fileValue.Value.Extension, fileValue.Value.Group);
                            _alreadyImportFile.Add(file.Name);
                            CreateImportFile(file, fileValue.Value, FilesImport);
                            // The name is recorded after CreateImportFile returns, whether or not
                            // that call imported the file, so later passes do not revisit it.
                            _importedFiles.Add(file.Name);
                        }
                        else
                        {
                            _importedFiles.Add(fileValue.Key);
                            ImportFileToTia.ImportNoDependencies(_plc, fileValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the dependencies depth-first, building ImportFileData children for those that have
        /// dependencies of their own. Names already imported are skipped. At the end this file is
        /// imported only if every child node has been marked imported.
        /// </summary>
        private void CreateImportFile(ImportFileData importFile, BlockInfo entry, Dictionary<string, BlockInfo> FilesImport)
        {
            for (int i = 0; i < entry.Dependencies.Count(); i++)
            {
                string dependency = entry.Dependencies[i];
                if (!_importedFiles.Contains(dependency))
                {
                    BlockInfo dependencyValue;
                    // A name that is not among the parsed files, such as a block already in the
                    // project, leaves dependencyValue null and is ignored.
                    FilesImport.TryGetValue(dependency, out dependencyValue);
                    // Cycle example: A needs B and B needs A. Building A marks A; B becomes a
                    // child and is marked; B's reference to A is then found marked and removed; B
                    // imports, and then A. The removal changes the BlockInfo stored in the
                    // dictionary, so it lasts for the rest of the run.
                    if (dependencyValue != null)
                    {
                        // Circular dependency
                        if (_alreadyImportFile.Contains(dependency))
                        {
                            // Removing at i shifts the list, so i is stepped back to check the
                            // next dependency that moves into slot i.
                            entry.Dependencies.RemoveAt(i);
                            i--;
                        }
                        else if (dependencyValue.Dependencies.Any())
                        {

                            // The dependency is marked before recursing, so a path leading back to
                            // it is treated as a cycle.
                            ImportFileData importFileDependency = new ImportFileData(dependency, dependencyValue.Path, dependencyValue.Type, dependencyValue.Extension, dependencyValue.Group);
                            _alreadyImportFile.Add(importFileDependency.Name);
                            importFile.Dependencies.Add(importFileDependency);

                            //Parse dependency
                            CreateImportFile(importFileDependency, dependencyValue, FilesImport);
                        }
                        else
                        {
                            //import dependency
                            KeyValuePair<string, BlockInfo> importDependency = new KeyValuePair<string, BlockInfo>(dependency, dependencyValue);
                            // A dependency with no dependencies of its own is imported at once and
                            // is not added as a child node.
                            ImportFileToTia.ImportNoDependencies(_plc, importDependency);
                            _importedFiles.Add(dependency);
                        }
                    }
                }
            }
            // if all dependencies are imported then import file
            ImportFileData notImportedFile = importFile.Dependencies.Where(e => e.IsImported == false).FirstOrDefault();
            // A child node gets IsImported only when its own call reaches this step, so a child
            // left unimported keeps this file from being imported here.
            if (notImportedFile == null)
            {
                importFile.IsImported = true;
                // Import loads only this file's own path; its dependencies were brought in earlier
                // in the recursion.
                ImportFileToTia.Import(_plc, importFile);
                _importedFiles.Add(importFile.Name);
            }

        }
    }
}
