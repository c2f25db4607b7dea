/*
 * Data holders for the import pipeline. Parsers return a FileBlockInfo that pairs a file name with
 * its BlockInfo, and DependencyResolver turns BlockInfo entries into ImportFileData nodes that
 * form the import tree.
 */
using System.Collections.Generic;
using Siemens.Engineering;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public class FileBlockInfo
    {
        public string FileName { get; set; }
        public string Directory { get; set; }
        public BlockInfo BlockInfo { get; set; } = new BlockInfo();

        public FileBlockInfo(string fileName, BlockInfo blockInfo)
        {
            FileName = fileName;
            BlockInfo = blockInfo;
        }
    }

    public class ImportFileData
    {
        /// <summary>
        /// Child nodes that CreateImportFile imports before this node.
        /// </summary>
        public List<ImportFileData> Dependencies = new List<ImportFileData>();
        public string FilePath { get; set; }
        public string Name { get; set; }
        public string Extension { get; set; }
        public EnumType Type { get; set; }
        /// <summary>
        /// Set only by CreateImportFile, once every child node is imported.
        /// </summary>
        public bool IsImported { get; set; }
        public IEngineeringCompositionOrObject Group { get; set; }

        public ImportFileData(string name, string filePath, EnumType type, string extension, IEngineeringCompositionOrObject group)
        {
            FilePath = filePath;
            Name = name;
            Extension = extension;
            Type = type;
            Group = group;
        }
    }
    public class BlockInfo
    {
        /// <summary>
        /// Referenced names as plain strings, matched against file names without extension;
        /// CreateImportFile removes entries from it while resolving.
        /// </summary>
        public List<string> Dependencies = new List<string>();
        public string Path { get; set; }
        public EnumType Type { get; set; }
        public IEngineeringCompositionOrObject Group { get; set; }
        public string Extension { get; set; }
    }
}
