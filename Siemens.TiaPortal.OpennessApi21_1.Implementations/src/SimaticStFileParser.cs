/*
 * Extracts dependency names from structured text sources (.scl, .db, .awl) by applying a regex to
 * each line. STFileParser.Parse sets the type from the leading keyword. It then reads quoted type
 * names from the declaration lines after the first VAR line, and every quoted name in the code
 * that follows. A file with no VAR line is treated as an instance DB and scanned whole. Every scan
 * passes its matches through Evaluator.evaluateMatch, which adds a match's first group to the list
 * once.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Siemens.Engineering;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public class UdtParser
    {
        public FileBlockInfo Parse(string file )
        {
            var lines = File.ReadAllLines(file);
            var blockInfo = new BlockInfo();
            blockInfo.Path = file;
            blockInfo.Type = EnumType.Udt;
            blockInfo.Extension = ".udt";

            var filename = Path.GetFileNameWithoutExtension(file);
            for (var i = 0; i < lines.Length; i++)
            {
                var trimmedLine = lines[i].Trim();

                // Example: Data : "MotorData"; matches with group MotorData, while a line without
                // a colon, whitespace and a quote adds nothing.
                Regex tagRegex = new Regex("\\.*:\\s\\\"(.+)\\\"");
                Match tagRegexMatch = tagRegex.Match(trimmedLine);
                blockInfo.Dependencies = Evaluator.evaluateMatch(tagRegexMatch, blockInfo.Dependencies);
            }

            var fileBlockInfo = new FileBlockInfo(filename, blockInfo);

            return fileBlockInfo;
        }

    }

    public static class STFileParser
    {

        public static FileBlockInfo Parse(string file, IEngineeringCompositionOrObject group )
        {
            var lines = File.ReadAllLines(file);
            var i = 0;
            var blockInfo = new BlockInfo();
            blockInfo.Path = file;
            // The extension is kept as found, so .scl, .db and .awl files all pass through here.
            blockInfo.Extension = Path.GetExtension(file);
            blockInfo.Group = group;

            var filename = Path.GetFileNameWithoutExtension(file);
            GetTypeOfFile(file, blockInfo);
            for (; i < lines.Length; i++)
            {
                var trimmedLine = lines[i].Trim();
                // StartsWith also catches VAR_INPUT, VAR_OUTPUT and similar section headers. The
                // block header line comes before it, so the block's own quoted name is not
                // scanned.
                if (trimmedLine.StartsWith("VAR"))
                {
                    i++;
                    blockInfo.Dependencies = InterfaceDependencies(lines, i);
                    break;
                }
            }

            // Without a VAR line, the type from GetTypeOfFile is overridden with InstanceDb and
            // the whole file is scanned, excluding the file's own name. Example: Pump_DB.db
            // mentioning "Pump_DB" and "Pump" yields only Pump.
            if (i == lines.Length)
            {
                blockInfo.Dependencies = CodeDependencies(lines,0, filename);
                blockInfo.Type = EnumType.InstanceDb;
            }

            var fileBlockInfo = new FileBlockInfo(filename, blockInfo);

            return fileBlockInfo;
        }

        /// <summary>
        /// Type only; Dependencies stays empty.
        /// </summary>
        public static FileBlockInfo SimpleParse(string file, IEngineeringCompositionOrObject group)
        {
            var blockInfo = new BlockInfo();
            blockInfo.Path = file;
            blockInfo.Extension = Path.GetExtension(file);
            blockInfo.Group = group;

            var filename = Path.GetFileNameWithoutExtension(file);
            GetTypeOfFile(file, blockInfo);

            var fileBlockInfo = new FileBlockInfo(filename, blockInfo);

            return fileBlockInfo;
        }

        /// <summary>
        /// Does not read the file; the entry is a UDT with no dependencies.
        /// </summary>
        public static FileBlockInfo ParseUdt(string file, IEngineeringCompositionOrObject group)
        {
            var blockInfo = new BlockInfo();
            blockInfo.Path = file;
            blockInfo.Extension = Path.GetExtension(file);
            blockInfo.Group = group;
            blockInfo.Type = EnumType.Udt;

            var filename = Path.GetFileNameWithoutExtension(file);

            var fileBlockInfo = new FileBlockInfo(filename, blockInfo);

            return fileBlockInfo;
        }

        /// <summary>
        /// Recognises four block keywords and no TYPE keyword. The first line starting with VERSION
        /// ends the scan, and later keyword lines override earlier ones.
        /// </summary>
        private static void GetTypeOfFile(string file, BlockInfo blockInfo )
        {
            var lines = File.ReadAllLines(file);
            foreach (var trimmedLine in lines)
            {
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
                        break;
                    default:
                        continue;
                }
                break;
            }
        }

        private static List<string> InterfaceDependencies(string[] lines, int index)
        {
            var dependencies = new List<string>();
            for (; index < lines.Length; index++)
            {
                var trimmedLine = lines[index].Trim();
                // A line starting with BEGIN or // ends the declaration scan; from the next line
                // to the end of the file, scanning continues as code.
                if (!(trimmedLine.StartsWith("BEGIN") || trimmedLine.StartsWith("//")))
                {
                    Regex regex = new Regex("\\.*:\\s\\\"(.+)\\\"");
                    Match match = regex.Match(trimmedLine);
                    dependencies = Evaluator.evaluateMatch(match, dependencies);
                }
                else
                {
                    index++;
                    // An empty name excludes nothing, since the regex always captures at least one
                    // character.
                    List<string> nextDependencies = CodeDependencies(lines,index,"");
                    dependencies.AddRange(nextDependencies);
                    break;
                }
            }

            return dependencies;
        }

        private static List<string> CodeDependencies(string[] lines, int index, string name)
        {
            var dependencies = new List<string>();
            for (; index < lines.Length; index ++)
            {
                var trimmedLine = lines[index].Trim();
                if (!(trimmedLine.StartsWith("//")))
                {
                    // Example: "Motor1"(Start := "StartBtn"); yields Motor1 and StartBtn, one
                    // match per quoted name.
                    Regex regex = new Regex("\\\"(.[^\\\"]*)\\\"");
                    var matches = regex.Matches(trimmedLine);
                    if (matches.Count != 0)
                    {
                        foreach (Match match in matches)
                        {
                            if(match.Groups[1].Value != name)
                                dependencies = Evaluator.evaluateMatch(match, dependencies);
                        }
                    }
                }
            }
            return dependencies;
        }
    }

    public static class Evaluator
    {
        /// <summary>
        /// Returns the list it was given; a failed match or a name already present leaves it
        /// unchanged.
        /// </summary>
        public static List<string> evaluateMatch(Match match, List<string> dependencies)
        {

            if(match.Success)
            {
                var dependency = match.Groups[1].Value;
                if(dependencies.Contains(dependency) == false )
                {
                    dependencies.Add(dependency);
                }
            }
            return dependencies;
        }
    }
}
