namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    using Siemens.Engineering;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Used for parsing a string to a blockinfo class to get to the dependencies in the code.
    /// </summary>
    public static class STFileParser
    {
        /// <summary>
        /// Parses the given file..
        /// </summary>
        /// <param name="file">File in the path.</param>
        /// <param name="group">The group of the file.</param>
        /// <returns>The file data that has been parsed.</returns>
        public static FileBlockInfo Parse(string file, IEngineeringCompositionOrObject group)
        {
            // Reads the text source (SCL, DB or AWL) and splits it into an interface scan and a
            // code scan.
            string[] lines = File.ReadAllLines(file);
            int index = 0;
            BlockInfo blockInfo = new BlockInfo();
            blockInfo.Path = file;
            blockInfo.Extension = Path.GetExtension(file);
            blockInfo.Group = group;

            string name = Path.GetFileNameWithoutExtension(file);

            GetTypeOfFile(file, blockInfo);
            // The first line starting with VAR starts the interface; everything after it is
            // handled by InterfaceDependencies, which then goes on with the code.
            for ( ; index < lines.Length; index++)
            {
                if (lines[index].Trim().StartsWith("VAR"))
                {
                    index++;
                    blockInfo.Dependencies = InterfaceDependencies(lines, index);
                    break;
                }
            }

            // When no VAR line exists, the whole file is scanned as code and the file is treated
            // as an instance DB, overriding the type found from its header.
            if (index == lines.Length)
            {
                // The block's own name is excluded so a quoted self-reference is not counted as a
                // dependency.
                blockInfo.Dependencies = CodeDependencies(lines, 0, name);
                blockInfo.Type = EnumType.InstanceDb;
            }
            return new FileBlockInfo(name, blockInfo);
        }
        /// <summary>
        /// Parses the given file without gettings the dependencies..
        /// </summary>
        /// <param name="file">File in the path.</param>
        /// <param name="group">The group of the file.</param>
        /// <returns>The file data that has been parsed.</returns>
        public static FileBlockInfo SimpleParse(string file, IEngineeringCompositionOrObject group)
        {
            BlockInfo blockInfo = new BlockInfo();
            blockInfo.Path = file;
            blockInfo.Extension = Path.GetExtension(file);
            blockInfo.Group = group;

            string name = Path.GetFileNameWithoutExtension(file);

            GetTypeOfFile(file, blockInfo);
            
            return new FileBlockInfo(name, blockInfo);
        }
        /// <summary>
        ///  Parses the given file without gettings the dependencies.
        /// </summary>
        /// <param name="file">The udt file to be parsed.</param>
        /// <param name="group">The group to import the udt file to.</param>
        /// <returns>The file data that has been parsed.</returns>
        public static FileBlockInfo ParseUdt(string file, IEngineeringCompositionOrObject group)
        {
            BlockInfo blockInfo = new BlockInfo();
            blockInfo.Path = file;
            blockInfo.Extension = Path.GetExtension(file);
            blockInfo.Group = group;
            blockInfo.Type = EnumType.Udt;

            return new FileBlockInfo(Path.GetFileNameWithoutExtension(file), blockInfo);
        }
        /// <summary>
        /// Get the type of a file, based on the first word of the lines before the "VERSION" line.
        /// </summary>
        /// <param name="file">The name of the file including the path to it.</param>
        /// <param name="blockInfo">The blockinfo.</param>
        private static void GetTypeOfFile(string file, BlockInfo blockInfo)
        {
            string[] lines = File.ReadAllLines(file);

            foreach (string line in lines)
            {
                // A line such as FUNCTION_BLOCK "Motor" gives FUNCTION_BLOCK.
                string keyword = line.Trim().Split(' ')[0];
                if (keyword == "VERSION")
                {
                    break;
                }
                    
                switch (keyword)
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
                }
            }
        }
        /// <summary>
        /// Gets the dependendcies in the interface.
        /// </summary>
        /// <param name="lines">The lines from the text file.</param>
        /// <param name="index">The current index in the text file.</param>
        /// <returns>A list of dependencies.</returns>
        private static List<string> InterfaceDependencies(string[] lines, int index)
        {
            List<string> dependencies = new List<string>();
            // Interface lines run until a line starting with BEGIN or "//"; that line ends the
            // interface and the code scan starts after it.
            for (; index < lines.Length; index++)
            {
                string line = lines[index].Trim();
                if (!line.StartsWith("BEGIN") && !line.StartsWith("//"))
                {
                    Regex rg = new Regex("\\.*:\\s\\\"(.+)\\\"");
                    Match match = rg.Match(line);
                    dependencies = Evaluator.evaluateMatch(match, dependencies);
                }
                else
                {
                    index++;
                    // Passing an empty name means a quoted self-reference in the code is kept as a
                    // dependency here.
                    List<string> codeDependencies = CodeDependencies(lines, index, "");
                    dependencies.AddRange(codeDependencies);
                    break;
                }
            }
            return dependencies;
        }

        /// <summary>
        /// Gets the dependendcies in the code from the given index on.
        /// </summary>
        /// <param name="lines">The lines from the text file.</param>
        /// <param name="index">The current index in the text file.</param>
        /// <param name="name">The name of the block itself, which is not added as a dependency.</param>
        /// <returns>A list of dependencies.</returns>
        private static List<string> CodeDependencies(string[] lines, int index, string name)
        {
            List<string> dependencies = new List<string>();
            for(; index < lines.Length; index++)
            {
                string line = lines[index].Trim();
                if (!line.StartsWith("//"))
                {
                    // Each quoted token on a non-comment line counts, so x := "Db".a + "Fc"();
                    // gives Db and Fc.
                    Regex rg = new Regex("\\\"(.[^\\\"]*)\\\"");
                    MatchCollection matches = rg.Matches(line);
                    if (matches.Count != 0)
                    {
                        foreach(Match match in matches)
                        {
                            if (match.Groups[1].Value != name)
                            {
                                dependencies = Evaluator.evaluateMatch(match, dependencies);
                            }
                        }
                    }
                }
            }

            return dependencies;
        }
    }
}
