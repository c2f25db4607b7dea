/*
 * Five rule-set import choices numbered 0 to 4 in declared order; the default is
 * AllPreconfiguredRules.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    public enum TestSuiteRuleSetImportOptions
    {
        AllPreconfiguredRules,
        ConfiguredCustomRules,
        PreconfiguredRuleSets,
        RuleSetAndConfiguredRules,
        WholeThingAsProvided
    }
}
