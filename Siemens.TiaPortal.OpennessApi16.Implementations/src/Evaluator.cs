/*
 * Adds the text of a regex match's first capture group to a dependency list when the match
 * succeeded and that text is not already present, then returns the same list.
 */
namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public static class Evaluator
    {
        public static List<string> evaluateMatch(Match match, List<string> dependencies)
        {
            if (match.Success)
            {
                string valueMatch = match.Groups[1].Value;
                if (!dependencies.Contains(valueMatch))
                {
                    dependencies.Add(valueMatch);
                }
            }
            return dependencies;
        }
    }
}
