// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Online access services of a device item or device (OnlineProvider, RHOnlineProvider), the online
// state, and OnlineDevice: the plain stand-in device at the other end that holds what was downloaded.
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.Connection;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;

namespace Siemens.Engineering.Online
{
    public enum OnlineState
    {
        Offline,
        Online
    }

    public sealed class OnlineProvider
    {
        private readonly EngineeringObject _owner;

        internal OnlineProvider(EngineeringObject owner)
        {
            _owner = owner;
        }

        public ConnectionConfiguration Configuration => ConnectionConfiguration.Of(_owner);

        public OnlineState State => OnlineDevice.Of(_owner).State;

        /// <summary>Goes online over the configured connection; without one the state stays Offline.</summary>
        public OnlineState GoOnline()
        {
            var device = OnlineDevice.Of(_owner);
            if (Configuration.IsConfigured)
            {
                device.Connect(Configuration.Describe());
            }
            return device.State;
        }

        /// <summary>Goes online to the address, which becomes the configured connection.</summary>
        public OnlineState GoOnline(ConfigurationAddress address)
        {
            Configuration.ApplyAddress(address);
            return GoOnline();
        }

        public void GoOffline()
        {
            OnlineDevice.Of(_owner).Disconnect();
        }
    }

    /// <summary>Online access of a redundant (R/H) system: the state of its primary CPU.</summary>
    public sealed class RHOnlineProvider
    {
        private readonly EngineeringObject _owner;

        internal RHOnlineProvider(EngineeringObject owner)
        {
            _owner = owner;
        }

        public OnlineState PrimaryState => OnlineDevice.Of(OnlineDevice.Primary(_owner)).State;

        public void GoOffline()
        {
            OnlineDevice.Of(OnlineDevice.Primary(_owner)).Disconnect();
        }
    }

    /// <summary>
    /// The stand-in device reached online for a device item: the connection state, the operating
    /// state, and a snapshot of the hardware attributes and the software last downloaded. It is a
    /// child of the device item, so it is written with the project.
    /// </summary>
    internal sealed class OnlineDevice : EngineeringObject
    {
        internal const string Run = "Run";
        internal const string Stop = "Stop";

        internal OnlineDevice()
        {
            Attributes["State"] = OnlineState.Offline;
            Attributes["Connection"] = "";
            Attributes["OperatingState"] = Stop;
            Attributes["Hardware"] = "";
            Attributes["Software"] = "";
        }

        internal static OnlineDevice Of(EngineeringObject owner)
        {
            return owner.Child<OnlineDevice>("OnlineDevice");
        }

        /// <summary>The primary CPU of an R/H device: its first item that holds PLC software (or the owner itself).</summary>
        internal static EngineeringObject Primary(EngineeringObject owner)
        {
            return owner.Descendants().OfType<DeviceItem>().FirstOrDefault(item => item.Software is PlcSoftware) ?? owner;
        }

        internal OnlineState State => Get<OnlineState>("State");

        /// <summary>"Run" or "Stop".</summary>
        internal string OperatingState
        {
            get => Get<string>("OperatingState");
            set => Set("OperatingState", value);
        }

        internal void Connect(string connection)
        {
            Set("Connection", connection);
            Set("State", OnlineState.Online);
        }

        internal void Disconnect()
        {
            Set("State", OnlineState.Offline);
        }

        /// <summary>The hardware attributes last downloaded (an "Object" element without children), or null.</summary>
        internal XElement Hardware
        {
            get => Parse(Get<string>("Hardware"));
            set => Set("Hardware", value?.ToString() ?? "");
        }

        /// <summary>The software last downloaded (a model element of the software), or null.</summary>
        internal XElement Software
        {
            get => Parse(Get<string>("Software"));
            set => Set("Software", value?.ToString() ?? "");
        }

        /// <summary>
        /// A detached copy of the software last downloaded to the device item, or null: what the
        /// compare of offline and online content compares against.
        /// </summary>
        internal static EngineeringObject DownloadedSoftware(EngineeringObject deviceItem)
        {
            var software = Of(deviceItem).Software;
            return software == null ? null : ModelFile.Read(software, null);
        }

        private static XElement Parse(string text)
        {
            return string.IsNullOrEmpty(text) ? null : XElement.Parse(text);
        }
    }
}
