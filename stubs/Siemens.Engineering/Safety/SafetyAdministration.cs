// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Safety services of a device item (SafetyAdministration, SafetyPrintout) and the safety program they
// reach: settings with the block number assignment, runtime groups, the offline program password.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Siemens.Engineering.Online.Configurations;
using Siemens.Engineering.SW.Blocks;

namespace Siemens.Engineering.Safety
{
    public enum BlockNumbersManagementMode
    {
        Automatic,
        Manual
    }

    public enum SafetyPrintoutFilePrinter
    {
        DocuInfoDesigner
    }

    public enum SafetyPrintoutOption
    {
        All
    }

    /// <summary>
    /// The safety administration of a device item. Its own attributes hold the login of this session;
    /// the safety program itself is a child of the device item (written with the project).
    /// </summary>
    public sealed class SafetyAdministration : EngineeringObject
    {
        internal SafetyAdministration()
        {
            Attributes["OfflineSerialNumber"] = "";
            Attributes["IsLoggedOnToSafetyOfflineProgram"] = false;
        }

        internal SafetyAdministration(EngineeringObject owner) : this()
        {
            Parent = owner;
        }

        private SafetyProgram Program => SafetyProgram.Of((EngineeringObject)Parent);

        public SafetySettings Settings => Program.Settings;

        public RuntimeGroupComposition RuntimeGroups => Program.RuntimeGroups;

        public bool IsSafetyOfflineProgramPasswordSet => !string.IsNullOrEmpty(Program.Password);

        public bool IsLoggedOnToSafetyOfflineProgram => Get<bool>("IsLoggedOnToSafetyOfflineProgram");

        /// <summary>Logs on with the password of the safety offline program; a wrong password is refused.</summary>
        public void LoginToSafetyOfflineProgram(SecureString password)
        {
            if (!IsSafetyOfflineProgramPasswordSet)
            {
                throw new EngineeringException("No password is set for the safety offline program.");
            }
            if (SecureText.ToText(password) != Program.Password)
            {
                throw new EngineeringException("The password for the safety offline program is wrong.");
            }
            Attributes["IsLoggedOnToSafetyOfflineProgram"] = true;
        }

        public override object GetAttribute(string name)
        {
            return name == "OfflineSerialNumber" ? Program.SerialNumber() : base.GetAttribute(name);
        }

        public override void SetAttribute(string name, object value)
        {
            throw new EngineeringException($"The attribute '{name}' of the safety administration is read-only.");
        }
    }

    /// <summary>The safety program of a device item: password, settings and runtime groups.</summary>
    internal sealed class SafetyProgram : EngineeringObject
    {
        internal SafetyProgram()
        {
            Attributes["Password"] = "";
        }

        internal static SafetyProgram Of(EngineeringObject owner)
        {
            return owner.Child<SafetyProgram>("SafetyProgram");
        }

        internal string Password => Get<string>("Password");

        internal SafetySettings Settings => Child<SafetySettings>("Settings");

        internal RuntimeGroupComposition RuntimeGroups => Composition<RuntimeGroupComposition>("RuntimeGroups");

        /// <summary>Refuses a change while the program has a password and this session is not logged on.</summary>
        internal static void CheckAccess(EngineeringObject item)
        {
            var program = item.Ancestor<SafetyProgram>();
            if (program == null || string.IsNullOrEmpty(program.Password))
            {
                return;
            }
            var administration = (program.Parent as EngineeringObject)?.GetService<SafetyAdministration>();
            if (administration == null || !administration.IsLoggedOnToSafetyOfflineProgram)
            {
                throw new EngineeringException("Log on to the safety offline program before changing it.");
            }
        }

        /// <summary>A signature of the settings and runtime groups, as 8 hex digits.</summary>
        internal string SerialNumber()
        {
            // The block number assignment is created on first use; it belongs to the signature from the start.
            Settings.AssignmentOfBlockNumbers.ToString();
            var text = ModelFile.Write(Settings).ToString() + string.Concat(RuntimeGroups.Select(group => ModelFile.Write(group).ToString()));
            uint hash = 2166136261;
            foreach (var c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash.ToString("X8");
        }
    }

    public sealed class SafetySystemVersion
    {
        internal SafetySystemVersion(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString()
        {
            return Value;
        }
    }

    public sealed class SafetySettings : EngineeringObject
    {
        /// <summary>
        /// In this stub every device item offers these same three versions and starts on the last
        /// one, whereas in TIA Portal the applicable versions depend on the F-CPU and the installed
        /// safety package.
        /// </summary>
        private static readonly string[] Versions = { "V2.4", "V2.5", "V2.6" };

        internal SafetySettings()
        {
            Attributes["ActivationOfFChangeHistory"] = false;
            Attributes["CreateDriverInstanceDataBlocksWithoutPrefix"] = false;
            Attributes["SafetyModeCanBeDisabled"] = false;
            Attributes["SafetySystemVersion"] = Versions.Last();
            Attributes["EnableConsistentUploadFromFCpu"] = false;
            Attributes["EnableFCommunicationIdTag"] = false;
        }

        public bool ActivationOfFChangeHistory
        {
            get => Get<bool>("ActivationOfFChangeHistory");
            set => SetAttribute("ActivationOfFChangeHistory", value);
        }

        public bool CreateDriverInstanceDataBlocksWithoutPrefix
        {
            get => Get<bool>("CreateDriverInstanceDataBlocksWithoutPrefix");
            set => SetAttribute("CreateDriverInstanceDataBlocksWithoutPrefix", value);
        }

        public bool SafetyModeCanBeDisabled
        {
            get => Get<bool>("SafetyModeCanBeDisabled");
            set => SetAttribute("SafetyModeCanBeDisabled", value);
        }

        public SafetySystemVersion SafetySystemVersion => new SafetySystemVersion(Get<string>("SafetySystemVersion"));

        public AssignmentOfBlockNumbers AssignmentOfBlockNumbers => Child<AssignmentOfBlockNumbers>("AssignmentOfBlockNumbers");

        public IList<SafetySystemVersion> GetApplicableSafetySystemVersions()
        {
            return Versions.Select(version => new SafetySystemVersion(version)).ToList();
        }

        public override object GetAttribute(string name)
        {
            return name == "SafetySystemVersion" ? SafetySystemVersion : base.GetAttribute(name);
        }

        /// <summary>The safety system version is given as a SafetySystemVersion (or its text) of the applicable ones.</summary>
        public override void SetAttribute(string name, object value)
        {
            SafetyProgram.CheckAccess(this);
            if (name == "SafetySystemVersion")
            {
                var text = (value as SafetySystemVersion)?.Value ?? value as string;
                if (!Versions.Contains(text))
                {
                    throw new EngineeringException($"'{value}' is no applicable safety system version.");
                }
                value = text;
            }
            base.SetAttribute(name, value);
        }
    }

    /// <summary>The number ranges of the F-blocks; they can be changed in Manual mode only.</summary>
    public sealed class AssignmentOfBlockNumbers : EngineeringObject
    {
        internal AssignmentOfBlockNumbers()
        {
            Attributes["ManagementMode"] = BlockNumbersManagementMode.Automatic;
            Attributes["FromDB"] = (ushort)30000;
            Attributes["ToDB"] = (ushort)59999;
            Attributes["FromFB"] = (ushort)30000;
            Attributes["ToFB"] = (ushort)65535;
            Attributes["FromFC"] = (ushort)30000;
            Attributes["ToFC"] = (ushort)65535;
        }

        public BlockNumbersManagementMode ManagementMode
        {
            get => Get<BlockNumbersManagementMode>("ManagementMode");
            set
            {
                SafetyProgram.CheckAccess(this);
                Set("ManagementMode", value);
            }
        }

        public ushort FromDB { get => Get<ushort>("FromDB"); set => SetRange("DB", value, ToDB, 59999); }
        public ushort ToDB { get => Get<ushort>("ToDB"); set => SetRange("DB", FromDB, value, 59999); }
        public ushort FromFB { get => Get<ushort>("FromFB"); set => SetRange("FB", value, ToFB, 65535); }
        public ushort ToFB { get => Get<ushort>("ToFB"); set => SetRange("FB", FromFB, value, 65535); }
        public ushort FromFC { get => Get<ushort>("FromFC"); set => SetRange("FC", value, ToFC, 65535); }
        public ushort ToFC { get => Get<ushort>("ToFC"); set => SetRange("FC", FromFC, value, 65535); }

        private void SetRange(string kind, ushort from, ushort to, int highest)
        {
            SafetyProgram.CheckAccess(this);
            if (ManagementMode != BlockNumbersManagementMode.Manual)
            {
                throw new EngineeringException("The F-block numbers can only be changed when they are managed manually.");
            }
            if (from < 1 || to > highest || from > to)
            {
                throw new EngineeringException($"The {kind} number range {from} to {to} is not valid (1 to {highest}, from not above to).");
            }
            Set("From" + kind, from);
            Set("To" + kind, to);
        }
    }

    public sealed class RuntimeGroup : EngineeringObject
    {
        internal RuntimeGroup()
        {
            Attributes["MaximumCycleTime"] = 400;
            Attributes["WarnCycleTime"] = 200;
            Attributes["FOBCycleTime"] = 100000;
            Attributes["FOBNumber"] = 0;
            Attributes["FOBPhaseShift"] = 0;
            Attributes["FOBPriority"] = 12;
            Attributes["FOBEventClass"] = "Cyclic interrupt";
            Attributes["FOBName"] = "";
            Attributes["InfoDbName"] = "";
            Attributes["MainSafetyBlockName"] = "";
            Attributes["MainSafetyBlockIDbName"] = "";
            Attributes["PostProcessingName"] = "";
            Attributes["PreProcessingName"] = "";
        }

        public string Name => NameValue;

        public int MaximumCycleTime
        {
            get => Get<int>("MaximumCycleTime");
            set => SetAttribute("MaximumCycleTime", value);
        }

        public int WarnCycleTime
        {
            get => Get<int>("WarnCycleTime");
            set => SetAttribute("WarnCycleTime", value);
        }

        public string FOBEventClass => Get<string>("FOBEventClass");

        public string FOBName => Get<string>("FOBName");

        public string InfoDbName
        {
            get => Get<string>("InfoDbName");
            set => SetAttribute("InfoDbName", value);
        }

        public string MainSafetyBlockName => Get<string>("MainSafetyBlockName");

        public string MainSafetyBlockIDbName => Get<string>("MainSafetyBlockIDbName");

        public string PostProcessingName
        {
            get => Get<string>("PostProcessingName");
            set => SetAttribute("PostProcessingName", value);
        }

        public string PreProcessingName
        {
            get => Get<string>("PreProcessingName");
            set => SetAttribute("PreProcessingName", value);
        }

        public override void SetAttribute(string name, object value)
        {
            SafetyProgram.CheckAccess(this);
            if (name == "Name" || name == "MainSafetyBlockName" || name == "MainSafetyBlockIDbName" || name == "FOBName" || name == "FOBEventClass")
            {
                throw new EngineeringException($"The attribute '{name}' of a runtime group is read-only.");
            }
            base.SetAttribute(name, value);
        }

        public void Delete()
        {
            SafetyProgram.CheckAccess(this);
            RemoveFromParent();
        }
    }

    public sealed class RuntimeGroupComposition : Composition<RuntimeGroup>
    {
        internal RuntimeGroupComposition()
        {
        }

        /// <summary>Creates a runtime group called by its own F-OB, with the main safety block and its instance DB.</summary>
        public RuntimeGroup Create(string name, PlcBlock mainSafetyBlock, PlcBlock mainSafetyBlockInstanceDb)
        {
            SafetyProgram.CheckAccess(Owner);
            if (mainSafetyBlock == null || mainSafetyBlockInstanceDb == null)
            {
                throw new EngineeringException("A runtime group needs a main safety block and its instance data block.");
            }
            var number = Enumerable.Range(1, Count + 1).First(candidate => this.All(group => group.Get<int>("FOBNumber") != 122 + candidate));
            var group = CreateItem<RuntimeGroup>(name);
            group.Attributes["MainSafetyBlockName"] = mainSafetyBlock.NameValue;
            group.Attributes["MainSafetyBlockIDbName"] = mainSafetyBlockInstanceDb.NameValue;
            group.Attributes["FOBNumber"] = 122 + number;
            group.Attributes["FOBName"] = "FOB_RTG" + number;
            return group;
        }
    }

    public sealed class SafetyPrintout
    {
        private readonly EngineeringObject _owner;

        internal SafetyPrintout(EngineeringObject owner)
        {
            _owner = owner;
        }

        /// <summary>Writes the safety program summary (settings and runtime groups) as plain text to the file.</summary>
        public bool Print(SafetyPrintoutFilePrinter printer, FileInfo path, string documentInformation, SafetyPrintoutOption option)
        {
            if (path == null)
            {
                throw new EngineeringException("No file was given for the safety printout.");
            }
            // In this stub the printer, document information and option only show up in the header
            // line of a plain-text file, and the method always returns true. TIA Portal instead
            // lays out the printout with the given document information.
            var program = SafetyProgram.Of(_owner);
            var settings = program.Settings;
            var numbers = settings.AssignmentOfBlockNumbers;
            var text = new StringBuilder();
            text.AppendLine($"Safety printout of '{_owner.NameValue}' ({option}, {printer}, {documentInformation})");
            text.AppendLine($"Offline serial number: {program.SerialNumber()}");
            text.AppendLine($"Password set: {!string.IsNullOrEmpty(program.Password)}");
            foreach (var attribute in settings.Attributes)
            {
                text.AppendLine($"{attribute.Key}: {attribute.Value}");
            }
            text.AppendLine($"AssignmentOfBlockNumbers: {numbers.ManagementMode}, DB {numbers.FromDB}-{numbers.ToDB}, FB {numbers.FromFB}-{numbers.ToFB}, FC {numbers.FromFC}-{numbers.ToFC}");
            foreach (var group in program.RuntimeGroups)
            {
                text.AppendLine($"RuntimeGroup '{group.Name}': " + string.Join(", ", group.Attributes.Where(a => a.Key != "Name").Select(a => $"{a.Key}={a.Value}")));
            }
            Directory.CreateDirectory(path.DirectoryName);
            File.WriteAllText(path.FullName, text.ToString());
            return true;
        }
    }
}
