/*
 * Builds a FileBlockInfo for a UDT source by matching each trimmed line against a
 * member-declaration pattern and collecting each distinct quoted type name. No group is set on the
 * result.
 */
using System;
using System.Linq;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    using Siemens.Engineering;
    using System.IO;
    using System.Text.RegularExpressions;

    public class UdtParser
    {
        /// <summary>
        /// Parse and get the dependencies from a udt file.
        /// </summary>
        /// <param name="file">The blockfile that should be parsed.</param>
        /// <returns>File information.</returns>
        public FileBlockInfo Parse(string file)
        {
            string[] lines = File.ReadAllLines(file);
            BlockInfo blockInfo = new BlockInfo
            {
                Path = file,
                Type = EnumType.Udt,
                Extension = ".udt"
            };
            string name = Path.GetFileNameWithoutExtension(file);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // A line such as Speed : "MotorData"; matches on ": \"MotorData\"" and yields
                // MotorData. The greedy capture runs to the last quote on the line.
                Regex rg = new Regex("\\.*:\\s\\\"(.+)\\\"");
                Match match = rg.Match(line);
                blockInfo.Dependencies = Evaluator.evaluateMatch(match, blockInfo.Dependencies);

            }
            return new FileBlockInfo(name, blockInfo);
        }
    }
}
