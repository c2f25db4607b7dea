// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Connection settings of an online, download or fingerprint service: modes -> PC interfaces ->
// addresses and target interfaces, from the stand-in's small fixed set of interfaces.
using System;
using System.Linq;
using System.Net;

namespace Siemens.Engineering.Connection
{
    public sealed class ConnectionConfiguration : EngineeringObject
    {
        /// <summary>The modes, PC interfaces (with their number) and target interfaces the stand-in offers.</summary>
        private static readonly string[] ModeNames = { "PN/IE" };
        private static readonly string[] PcInterfaceNames = { "PLCSIM", "Ethernet" };
        private static readonly string[] TargetInterfaceNames = { "1 X1", "1 X2" };

        internal ConnectionConfiguration()
        {
            Attributes["EnableLegacyCommunication"] = false;
            Attributes["Mode"] = "";
            Attributes["PcInterface"] = "";
            Attributes["TargetInterface"] = "";
            Attributes["Address"] = "";
        }

        /// <summary>The connection settings of an online, download or fingerprint service of the owner.</summary>
        internal static ConnectionConfiguration Of(EngineeringObject owner)
        {
            return owner.Child<ConnectionConfiguration>("ConnectionConfiguration");
        }

        public ConfigurationModeComposition Modes
        {
            get
            {
                var modes = Composition<ConfigurationModeComposition>("Modes");
                if (modes.Count == 0)
                {
                    foreach (var modeName in ModeNames)
                    {
                        var mode = modes.CreateItem<ConfigurationMode>(modeName);
                        foreach (var pcInterfaceName in PcInterfaceNames)
                        {
                            var pcInterface = mode.PcInterfaces.CreateItem<ConfigurationPcInterface>(pcInterfaceName);
                            pcInterface.Set("Number", 1);
                            foreach (var targetInterfaceName in TargetInterfaceNames)
                            {
                                pcInterface.TargetInterfaces.CreateItem<ConfigurationTargetInterface>(targetInterfaceName);
                            }
                        }
                    }
                }
                return modes;
            }
        }

        public bool EnableLegacyCommunication
        {
            get => Get<bool>("EnableLegacyCommunication");
            set => Set("EnableLegacyCommunication", value);
        }

        /// <summary>True once a target interface was applied or an address was used to go online.</summary>
        public bool IsConfigured => !string.IsNullOrEmpty(TargetInterface) || !string.IsNullOrEmpty(Address);

        /// <summary>
        /// This stub takes only a target interface here and applies addresses through the internal
        /// ApplyAddress, whereas the library's ApplyConfiguration takes either a
        /// ConfigurationTargetInterface or a ConfigurationAddress through their shared
        /// IConfiguration interface.
        /// </summary>
        public void ApplyConfiguration(ConfigurationTargetInterface targetInterface)
        {
            var pcInterface = Owned(targetInterface).Parent as ConfigurationPcInterface;
            Apply(pcInterface, targetInterface.NameValue, "");
        }

        /// <summary>Makes the address (of one of these PC interfaces) the configured connection.</summary>
        internal void ApplyAddress(ConfigurationAddress address)
        {
            var pcInterface = Owned(address).Parent as ConfigurationPcInterface;
            Apply(pcInterface, "", address.NameValue);
        }

        internal string Mode => Get<string>("Mode");
        internal string PcInterface => Get<string>("PcInterface");
        internal string TargetInterface => Get<string>("TargetInterface");
        internal string Address => Get<string>("Address");

        /// <summary>The configured connection as text, e.g. "PN/IE / PLCSIM 1 / 1 X1".</summary>
        internal string Describe()
        {
            var target = string.IsNullOrEmpty(TargetInterface) ? Address : TargetInterface;
            return $"{Mode} / {PcInterface} / {target}";
        }

        private void Apply(ConfigurationPcInterface pcInterface, string targetInterface, string address)
        {
            Set("Mode", (pcInterface.Parent as ConfigurationMode)?.NameValue ?? "");
            Set("PcInterface", pcInterface.NameValue + " " + pcInterface.Number);
            Set("TargetInterface", targetInterface);
            Set("Address", address);
        }

        private T Owned<T>(T item) where T : EngineeringObject
        {
            if (item == null)
            {
                throw new EngineeringException("No connection target was given.");
            }
            if (item.Ancestor<ConnectionConfiguration>() != this)
            {
                throw new EngineeringException($"'{item.NameValue}' does not belong to this connection configuration.");
            }
            return item;
        }
    }

    public sealed class ConfigurationMode : EngineeringObject
    {
        internal ConfigurationMode()
        {
        }

        public ConfigurationPcInterfaceComposition PcInterfaces => Composition<ConfigurationPcInterfaceComposition>("PcInterfaces");
    }

    public sealed class ConfigurationModeComposition : Composition<ConfigurationMode>
    {
        internal ConfigurationModeComposition()
        {
        }
    }

    public sealed class ConfigurationPcInterface : EngineeringObject
    {
        internal ConfigurationPcInterface()
        {
        }

        internal int Number => Get<int>("Number");

        public ConfigurationAddressComposition Addresses => Composition<ConfigurationAddressComposition>("Addresses");

        public ConfigurationTargetInterfaceComposition TargetInterfaces => Composition<ConfigurationTargetInterfaceComposition>("TargetInterfaces");
    }

    public sealed class ConfigurationPcInterfaceComposition : Composition<ConfigurationPcInterface>
    {
        internal ConfigurationPcInterfaceComposition()
        {
        }

        public ConfigurationPcInterface Find(string name, int number)
        {
            return this.FirstOrDefault(item => string.Equals(item.NameValue, name, StringComparison.Ordinal) && item.Number == number);
        }
    }

    /// <summary>An IP address of the target, reached through a PC interface.</summary>
    public sealed class ConfigurationAddress : EngineeringObject
    {
        internal ConfigurationAddress()
        {
        }
    }

    public sealed class ConfigurationAddressComposition : Composition<ConfigurationAddress>
    {
        internal ConfigurationAddressComposition()
        {
        }

        /// <summary>Adds the IP address (an address already there is returned); text that is no IPv4 address is refused.</summary>
        public ConfigurationAddress Create(string address)
        {
            if (string.IsNullOrEmpty(address) || address.Count(c => c == '.') != 3 || !IPAddress.TryParse(address, out _))
            {
                throw new EngineeringException($"'{address}' is not a valid IP address.");
            }
            return Find(address) ?? CreateItem<ConfigurationAddress>(address);
        }
    }

    public sealed class ConfigurationTargetInterface : EngineeringObject
    {
        internal ConfigurationTargetInterface()
        {
        }
    }

    public sealed class ConfigurationTargetInterfaceComposition : Composition<ConfigurationTargetInterface>
    {
        internal ConfigurationTargetInterfaceComposition()
        {
        }
    }
}
