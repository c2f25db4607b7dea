// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Password policy services of a project (engineering/runtime, S7-1200/1500 PLCs, legacy PLCs); the
// settings are attributes of one object kept as a child of the project.

namespace Siemens.Engineering.Security
{
    /// <summary>The password policy settings of a project.</summary>
    internal sealed class PasswordPolicyData : EngineeringObject
    {
        internal PasswordPolicyData()
        {
            Attributes["MinimumLength"] = (short)8;
            Attributes["MinimumNumericCharacterLength"] = (short)0;
            Attributes["MinimumSpecialCharacterLength"] = (short)0;
            Attributes["IncludesLowerCaseAndUpperCaseCharacters"] = false;
            Attributes["MinimumUserPasswordsBlockedForReuse"] = (short)0;
            Attributes["EnablePasswordAging"] = false;
            Attributes["PasswordValidity"] = (short)90;
            Attributes["PasswordValidityPrewarningTime"] = (short)14;
            Attributes["PlcPasswordPolicyEnabled"] = false;
            Attributes["LegacyPasswordPolicyEnabled"] = false;
            Attributes["LegacyMinimumLength"] = (short)8;
            Attributes["LegacyMinimumNumericCharacterLength"] = (short)0;
            Attributes["LegacyMinimumSpecialCharacterLength"] = (short)0;
            Attributes["LegacyIncludesLowerCaseAndUpperCaseCharacters"] = false;
        }

        internal static PasswordPolicyData Of(IEngineeringObject owner)
        {
            var item = (EngineeringObject)owner;
            return (item.Ancestor<ProjectBase>() ?? item).Child<PasswordPolicyData>("PasswordPolicy");
        }

        /// <summary>Sets a length setting; lengths must lie in 0..max.</summary>
        internal void SetLength(string name, short value, short max = 128)
        {
            if (value < 0 || value > max)
            {
                throw new EngineeringException($"The value {value} is not valid for '{name}' (0..{max}).");
            }
            Set(name, value);
        }
    }

    public class PasswordPolicyConfigurator : EngineeringObject
    {
        internal PasswordPolicyConfigurator(EngineeringObject owner)
        {
            Parent = owner;
        }

        private PasswordPolicyData Data => PasswordPolicyData.Of(Parent);

        public short MinimumLength
        {
            get => Data.Get<short>("MinimumLength");
            set => Data.SetLength("MinimumLength", value);
        }

        public short MinimumNumericCharacterLength
        {
            get => Data.Get<short>("MinimumNumericCharacterLength");
            set => Data.SetLength("MinimumNumericCharacterLength", value);
        }

        public short MinimumSpecialCharacterLength
        {
            get => Data.Get<short>("MinimumSpecialCharacterLength");
            set => Data.SetLength("MinimumSpecialCharacterLength", value);
        }

        public bool IncludesLowerCaseAndUpperCaseCharacters
        {
            get => Data.Get<bool>("IncludesLowerCaseAndUpperCaseCharacters");
            set => Data.Set("IncludesLowerCaseAndUpperCaseCharacters", value);
        }

        public short MinimumUserPasswordsBlockedForReuse
        {
            get => Data.Get<short>("MinimumUserPasswordsBlockedForReuse");
            set => Data.SetLength("MinimumUserPasswordsBlockedForReuse", value);
        }

        public bool EnablePasswordAging
        {
            get => Data.Get<bool>("EnablePasswordAging");
            set => Data.Set("EnablePasswordAging", value);
        }

        public short PasswordValidity
        {
            get => Data.Get<short>("PasswordValidity");
            set => Data.SetLength("PasswordValidity", value, short.MaxValue);
        }

        public short PasswordValidityPrewarningTime
        {
            get => Data.Get<short>("PasswordValidityPrewarningTime");
            set => Data.SetLength("PasswordValidityPrewarningTime", value, short.MaxValue);
        }
    }

    public class PlcPasswordPolicyService : EngineeringObject
    {
        internal PlcPasswordPolicyService(EngineeringObject owner)
        {
            Parent = owner;
        }

        public bool PasswordPolicyEnabled
        {
            get => PasswordPolicyData.Of(Parent).Get<bool>("PlcPasswordPolicyEnabled");
            set => PasswordPolicyData.Of(Parent).Set("PlcPasswordPolicyEnabled", value);
        }
    }

    public class LegacyPlcPasswordPolicyService : EngineeringObject
    {
        internal LegacyPlcPasswordPolicyService(EngineeringObject owner)
        {
            Parent = owner;
        }

        private PasswordPolicyData Data => PasswordPolicyData.Of(Parent);

        public bool PasswordPolicyEnabled
        {
            get => Data.Get<bool>("LegacyPasswordPolicyEnabled");
            set => Data.Set("LegacyPasswordPolicyEnabled", value);
        }

        public short MinimumLength
        {
            get => Data.Get<short>("LegacyMinimumLength");
            set => Data.SetLength("LegacyMinimumLength", value);
        }

        public short MinimumNumericCharacterLength
        {
            get => Data.Get<short>("LegacyMinimumNumericCharacterLength");
            set => Data.SetLength("LegacyMinimumNumericCharacterLength", value);
        }

        public short MinimumSpecialCharacterLength
        {
            get => Data.Get<short>("LegacyMinimumSpecialCharacterLength");
            set => Data.SetLength("LegacyMinimumSpecialCharacterLength", value);
        }

        public bool IncludesLowerCaseAndUpperCaseCharacters
        {
            get => Data.Get<bool>("LegacyIncludesLowerCaseAndUpperCaseCharacters");
            set => Data.Set("LegacyIncludesLowerCaseAndUpperCaseCharacters", value);
        }
    }
}
