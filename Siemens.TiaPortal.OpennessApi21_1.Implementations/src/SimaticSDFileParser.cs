/*
 * Classifies .s7dcl source files by their leading keyword and records them with an empty
 * dependency list, so DependencyResolver imports them among the dependency-free files.
 */
using System.IO;
using Siemens.Engineering;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public static class SimaticSDFileParser
    {
        public static FileBlockInfo Parse(string file, IEngineeringCompositionOrObject group)
        {
            var blockInfo = new BlockInfo();
            blockInfo.Path = file;
            blockInfo.Extension = ".s7dcl";
            blockInfo.Group = group;

            var filename = Path.GetFileNameWithoutExtension(file);
            GetTypeOfFile(file, blockInfo);

            var fileBlockInfo = new FileBlockInfo(filename, blockInfo);
            return fileBlockInfo;
        }

        /// <summary>
        /// Scans lines in order, taking each line's first space-separated token. A later keyword
        /// line overrides an earlier one, and the first line starting with VERSION stops the scan.
        /// With no keyword, Type keeps its default value.
        /// </summary>
        private static void GetTypeOfFile(string file, BlockInfo blockInfo)
        {
            var lines = File.ReadAllLines(file);
            foreach (var trimmedLine in lines)
            {
                // Example: FUNCTION "Scale" : Real yields FUNCTION and so Fc; END_FUNCTION matches
                // no case and is passed over.
                var info = trimmedLine.Trim().Split(' ')[0];
                switch (info)
                {
                    case "FUNCTION_BLOCK":
                        blockInfo.Type = EnumType.Fb;
                        continue;
                    case "FUNCTION":
                        blockInfo.Type = EnumType.Fc;
                        continue;
                    case "DATA_BLOCK":
                        blockInfo.Type = EnumType.GlobalDb;
                        continue;
                    case "ORGANIZATION_BLOCK":
                        blockInfo.Type= EnumType.Ob;
                        continue;
                    case "VERSION":
                        // This break leaves only the switch; the break after it then ends the
                        // foreach.
                        break;
                    case "TYPE":
                        blockInfo.Type = EnumType.Udt;
                        continue;
                    default:
                        continue;
                }
                break;
            }
        }
    }
}
