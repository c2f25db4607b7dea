/*
 * Holds plain data classes that describe files to import, and a parser that reads an .s7dcl text
 * file to decide which kind of block it declares. Parse fills a BlockInfo with the path, fixed
 * extension and target group, and GetTypeOfFile scans the file's lines for a declaration keyword.
 * FileBlockInfo pairs the result with the file name without its extension.
 */
using System.Collections.Generic;
using System.IO;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public class BlockInfo
    {
        public string Path { get; set; }

        public EnumType Type { get; set; }

        public Siemens.Engineering.IEngineeringCompositionOrObject Group { get; set; }

        public string Extension { get; set; }

        /// <summary>
        /// Starts as an empty list; nothing in these classes fills it.
        /// </summary>
        public List<string> Dependencies = new List<string>();
    }

    public class FileBlockInfo
    {
        public string FileName { get; set; }

        public string Directory { get; set; }

        /// <summary>
        /// The initializer runs first but the constructor replaces it with the passed BlockInfo, so
        /// a null argument leaves BlockInfo null.
        /// </summary>
        public BlockInfo BlockInfo { get; set; } = new BlockInfo();

        public FileBlockInfo(string fileName, BlockInfo blockInfo)
        {
            FileName = fileName;
            BlockInfo = blockInfo;
        }
    }


    public class ImportFileData
    {
        public string FilePath { get; set; }

        public string Name { get; set; }
        public string Extension { get; set; }

        public EnumType Type { get; set; }

        public Siemens.Engineering.IEngineeringCompositionOrObject Group { get; set; }

        /// <summary>
        /// Starts false for every new entry; Dependencies starts empty.
        /// </summary>
        public bool IsImported { get; set; } = false;
        public List<ImportFileData> Dependencies = new List<ImportFileData>();

        public ImportFileData(string name, string filePath, EnumType type, string extension, Siemens.Engineering.IEngineeringCompositionOrObject group)
        {
            FilePath = filePath;
            Name = name;
            Extension  = extension;
            Type = type;
            Group = group;
        }
    }

    public static class SimaticSDFileParser
    {
        public static FileBlockInfo Parse(string file, Siemens.Engineering.IEngineeringCompositionOrObject group)
        {
            BlockInfo blockInfo = new BlockInfo();
            blockInfo.Path = file;
            blockInfo.Extension = ".s7dcl";
            blockInfo.Group = group;
            // For "C:\src\Motor.s7dcl" this gives "Motor".
            string fileName = Path.GetFileNameWithoutExtension(file);

            GetTypeOfFile(file, blockInfo);

            return new FileBlockInfo(fileName, blockInfo);
        }

        private static void GetTypeOfFile(string file, BlockInfo blockInfo)
        {
            foreach (var line in File.ReadAllLines(file))
            {
                // Only the first space-separated word of the trimmed line counts, so
                // "FUNCTION_BLOCK \"Motor\"" yields FUNCTION_BLOCK and sets Fb.
                var firstWord = line.Trim().Split(' ')[0];

                // The scan stops at the first VERSION line, so keywords after it are never read.
                if (firstWord == "VERSION")
                    return;

                // Each matching line overwrites Type, so the last keyword before VERSION wins;
                // with no match Type keeps the enum's default value.
                switch (firstWord)
                {
                    case "FUNCTION_BLOCK":
                        blockInfo.Type = EnumType.Fb;
                        break;

                    case "FUNCTION":
                        blockInfo.Type = EnumType.Fc;
                        break;

                    case "DATA_BLOCK":
                        blockInfo.Type = EnumType.GlobalDb;
                        break;

                    case "ORGANIZATION_BLOCK":
                        blockInfo.Type = EnumType.Ob;
                        break;

                    case "TYPE":
                        blockInfo.Type = EnumType.Udt;
                        break;
                }
            }
        }
    }
}
