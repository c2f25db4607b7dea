// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Style guide: the group, its rule sets and the rule set load options.
using System.Collections.Generic;
using System.IO;

namespace Siemens.Engineering.TestSuite.StyleGuide
{
    public enum RSLoadOptions
    {
        AllPreconfiguredRules,
        ConfiguredCustomRules,
        PreconfiguredRuleSets,
        RuleSetAndConfiguredRules,
        WholeThingAsProvided
    }

    public class StyleGuideGroup : EngineeringObject
    {
        internal StyleGuideGroup()
        {
        }

        public RuleSetComposition RuleSets => Composition<RuleSetComposition>("RuleSets");
    }

    public class RuleSet : EngineeringObject
    {
        internal RuleSet()
        {
        }

        public string Name => NameValue;

        public bool SaveToFile(FileInfo path)
        {
            return TestSuiteFile.Save(this, path);
        }

        public void Delete()
        {
            RemoveFromParent();
        }
    }

    public class RuleSetComposition : Composition<RuleSet>
    {
        internal RuleSetComposition()
        {
        }

        public IList<RuleSet> LoadFromFile(FileInfo path, ImportOptions importOptions, RSLoadOptions loadOptions)
        {
            return TestSuiteFile.Load(this, path, importOptions);
        }
    }
}
