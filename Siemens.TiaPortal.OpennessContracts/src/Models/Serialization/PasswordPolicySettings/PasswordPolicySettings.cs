/*
 * Plain settings classes without data-contract attributes that hold password rules for three
 * device groups, with PasswordPolicyDefinition holding one section per group. Booleans default to
 * false and short counts default to 0 until set, and the short type caps each count at 32767.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization.PasswordPolicySettings
{
    public class PasswordSettingsLegacyPlcs
    {
        public bool PasswordPolicyEnabled { get; set; }
        public bool IncludesLowerCaseAndUpperCaseCharacters { get; set; }
        public short MinimumLength { get; set; }
        public short MinimumNumericCharacterLength { get; set; }
        public short MinimumSpecialCharacterLength { get; set; }
    }

    public class PasswordSettingsRuntimeAndEngineering
    {
        public bool EnablePasswordAging { get; set; }
        public bool IncludesLowerCaseAndUpperCaseCharacters { get; set; }
        public short MinimumLength { get; set; }
        public short MinimumNumericCharacterLength { get; set; }
        public short MinimumSpecialCharacterLength { get; set; }
        public short MinimumUserPasswordsBlockedForReuse { get; set; }
        public short PasswordValidity { get; set; }
        public short PasswordValidityPrewarningTime { get; set; }
    }

    public class PasswordSettingsS71200And1500Plcs
    {
        public bool PasswordPolicyEnabled { get; set; }
    }

    public class PasswordPolicyDefinition
    {
        public PasswordSettingsLegacyPlcs SettingsLegacyPlcs { get; set; }
        public PasswordSettingsRuntimeAndEngineering SettingsRuntimeAndEngineering { get; set; }
        public PasswordSettingsS71200And1500Plcs SettingsS71200And1500Plcs { get; set; }

        /// <summary>
        /// Creates all three sections so callers can set values without null checks; a setter can
        /// still replace any section with null afterwards.
        /// </summary>
        public PasswordPolicyDefinition()
        {
            SettingsRuntimeAndEngineering = new PasswordSettingsRuntimeAndEngineering();
            SettingsS71200And1500Plcs = new PasswordSettingsS71200And1500Plcs();
            SettingsLegacyPlcs = new PasswordSettingsLegacyPlcs();
        }
    }
}
