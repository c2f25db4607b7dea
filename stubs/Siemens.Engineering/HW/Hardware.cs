// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds devices, device items, device groups, their compositions and the software base type.
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.Download;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.HW.HardwareCatalog;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.Library.MasterCopies;
using Siemens.Engineering.Online;
using Siemens.Engineering.Safety;
using Siemens.Engineering.SW;
using Siemens.Engineering.Umac;

namespace Siemens.Engineering.HW
{
    /// <summary>Common base of PlcSoftware, HmiTarget and HmiSoftware (what a SoftwareContainer holds).</summary>
    public abstract class Software : EngineeringObject
    {
    }

    public enum View
    {
        Topology,
        Network,
        Device
    }

    public enum DeviceItemClassifications
    {
        None,
        CPU
    }

    public abstract class HardwareObject : EngineeringObject
    {
        internal HardwareObject()
        {
        }

        public string Name => NameValue;

        public DeviceItemComposition DeviceItems => Composition<DeviceItemComposition>("DeviceItems");

        /// <summary>Every device item below this object, depth first.</summary>
        internal IEnumerable<DeviceItem> AllDeviceItems => DeviceItems.SelectMany(item => new[] { item }.Concat(item.AllDeviceItems));
    }

    public class Device : HardwareObject, IMasterCopySource
    {
        internal Device()
        {
            Attributes["TypeIdentifier"] = string.Empty;
        }

        public void Delete()
        {
            RemoveFromParent();
        }

        public void ShowInEditor()
        {
            TiaPortal.ShowInEditor(this, View.Device.ToString());
        }

        public void ShowInEditor(View view)
        {
            TiaPortal.ShowInEditor(this, view.ToString());
        }

        /// <summary>The name of the host's class of device objects, which the callers compare with.</summary>
        public override string ToString()
        {
            return "Siemens.Engineering.HW.DeviceImpl";
        }

        /// <summary>
        /// Services of a device: compiler; UMAC device when it holds software; R/H online and download
        /// access when it holds two or more PLC CPUs (a redundant system).
        /// </summary>
        internal override object CreateService(Type serviceType)
        {
            if (serviceType == typeof(ICompilable))
            {
                return new Compilable(this);
            }
            if (serviceType == typeof(UmacDevice) && AllDeviceItems.Any(item => item.Software != null))
            {
                return new UmacDevice(this);
            }
            var isRedundant = AllDeviceItems.Count(item => item.Software is PlcSoftware) >= 2;
            if (serviceType == typeof(RHOnlineProvider) && isRedundant)
            {
                return new RHOnlineProvider(this);
            }
            if (serviceType == typeof(RHDownloadProvider) && isRedundant)
            {
                return new RHDownloadProvider(this);
            }
            return null;
        }
    }

    /// <summary>
    /// A module of a device. Attributes: Name, TypeIdentifier ("OrderNumber:6ES7 513-1AL02-0AB0/V2.9"),
    /// TypeIdentifierNormalized, OrderNumber, FirmwareVersion, Classification, Description, FailsafeCapable,
    /// and for CPUs the web server settings (WebserverActivate, WebserverHTMLDirectory,
    /// WebserverDefaultHTMLPage, WebserverApplicationName). Its software (if any) is the child "Software".
    /// </summary>
    public class DeviceItem : HardwareObject, IMasterCopySource
    {
        internal DeviceItem()
        {
            Attributes["TypeIdentifier"] = string.Empty;
            Attributes["TypeIdentifierNormalized"] = string.Empty;
            Attributes["OrderNumber"] = string.Empty;
            Attributes["FirmwareVersion"] = string.Empty;
            Attributes["Classification"] = DeviceItemClassifications.None;
            Attributes["Description"] = string.Empty;
            Attributes["FailsafeCapable"] = false;
        }

        public string TypeIdentifier => Get<string>("TypeIdentifier");

        public DeviceItemClassifications Classification => Get<DeviceItemClassifications>("Classification");

        /// <summary>The software this item holds, or null.</summary>
        internal Software Software => Children.TryGetValue("Software", out var software) ? software as Software : null;

        public void Delete()
        {
            RemoveFromParent();
        }

        /// <summary>Changes the item to another catalog entry of the same kind (its software stays).</summary>
        public void ChangeType(string typeIdentifier)
        {
            var entry = CatalogEntry.Lookup(typeIdentifier);
            if (entry == null)
            {
                throw new EngineeringException($"The type identifier '{typeIdentifier}' is not in the hardware catalog.");
            }
            if (HardwareRules.SoftwareKind(entry.TypeIdentifier) != HardwareRules.SoftwareKind(TypeIdentifier))
            {
                throw new EngineeringException($"The device item '{Name}' ({TypeIdentifier}) cannot be changed to '{typeIdentifier}'.");
            }
            HardwareRules.SetType(this, entry.TypeIdentifier);
            Modified();
        }

        /// <summary>
        /// Services of a device item: compiler and module description updater for every item; software
        /// container, online and download access for items holding software; for CPUs the web server pages,
        /// and safety administration and printout when the CPU is failsafe capable.
        /// </summary>
        internal override object CreateService(Type serviceType)
        {
            var isCpu = Classification == DeviceItemClassifications.CPU;
            if (serviceType == typeof(ICompilable))
            {
                return new Compilable(this);
            }
            if (serviceType == typeof(ModuleDescriptionUpdater))
            {
                return new ModuleDescriptionUpdater(this);
            }
            if (serviceType == typeof(SoftwareContainer))
            {
                return Software == null ? null : new SoftwareContainer(this);
            }
            if (serviceType == typeof(OnlineProvider))
            {
                return Software == null ? null : new OnlineProvider(this);
            }
            if (serviceType == typeof(DownloadProvider))
            {
                return Software == null ? null : new DownloadProvider(this);
            }
            if (serviceType == typeof(WebserverUserDefinedPages))
            {
                return isCpu ? new WebserverUserDefinedPages(this) : null;
            }
            if (serviceType == typeof(SafetyAdministration))
            {
                return isCpu && Get<bool>("FailsafeCapable") ? new SafetyAdministration(this) : null;
            }
            if (serviceType == typeof(SafetyPrintout))
            {
                return isCpu && Get<bool>("FailsafeCapable") ? new SafetyPrintout(this) : null;
            }
            return null;
        }
    }

    public class DeviceComposition : Composition<Device>
    {
        internal DeviceComposition()
        {
        }

        /// <summary>Creates a copy of the device held by the master copy (a new name when the name is taken).</summary>
        public Device CreateFrom(MasterCopy masterCopy)
        {
            var source = masterCopy?.Descendants().OfType<Device>().FirstOrDefault();
            if (source == null)
            {
                throw new EngineeringException("The master copy holds no device.");
            }
            var device = ModelFile.Copy(source, Owner);
            var name = device.NameValue;
            for (var i = 1; Find(device.NameValue) != null; i++)
            {
                device.NameValue = name + "_" + i;
            }
            return Add(device);
        }

        /// <summary>Creates an empty device; its items are added to DeviceItems.</summary>
        internal Device CreateDevice(string name, string typeIdentifier)
        {
            var device = CreateItem<Device>(name);
            device.Attributes["TypeIdentifier"] = typeIdentifier ?? string.Empty;
            return device;
        }
    }

    public class DeviceItemComposition : Composition<DeviceItem>
    {
        internal DeviceItemComposition()
        {
        }

        /// <summary>Creates an item of the type identifier, with its software when the rules give one.</summary>
        internal DeviceItem CreateDeviceItem(string name, string typeIdentifier)
        {
            var item = CreateItem<DeviceItem>(name);
            HardwareRules.SetType(item, typeIdentifier);
            HardwareRules.CreateSoftware(item);
            return item;
        }
    }

    public class DeviceUserGroup : EngineeringObject
    {
        internal DeviceUserGroup()
        {
        }

        public string Name => NameValue;

        public DeviceComposition Devices => Composition<DeviceComposition>("Devices");

        public DeviceUserGroupComposition Groups => Composition<DeviceUserGroupComposition>("Groups");

        internal IEnumerable<Device> AllDevices => Devices.Concat(Groups.SelectMany(group => group.AllDevices));
    }

    public class DeviceSystemGroup : EngineeringObject
    {
        internal DeviceSystemGroup()
        {
        }

        public DeviceComposition Devices => Composition<DeviceComposition>("Devices");
    }

    public class DeviceUserGroupComposition : Composition<DeviceUserGroup>
    {
        internal DeviceUserGroupComposition()
        {
        }

        public DeviceUserGroup Create(string name)
        {
            return CreateItem<DeviceUserGroup>(name);
        }
    }

    /// <summary>
    /// The stand-in's hardware rules. A type identifier "OrderNumber:&lt;order number&gt;/&lt;firmware&gt;" gives the
    /// attributes OrderNumber, FirmwareVersion and TypeIdentifierNormalized (order number without spaces). The
    /// kind of an item follows from its order number: "6ES7 51x" (S7-1500/ET 200SP) and "6ES7 21x" (S7-1200)
    /// are PLC CPUs holding PlcSoftware; "6AV2 123"/"6AV2 124" are Comfort/Basic panels holding an HmiTarget;
    /// "6AV2 128" are Unified panels holding HmiSoftware; anything else holds no software. Catalog entries
    /// add the description and whether a CPU is failsafe capable.
    /// </summary>
    internal static class HardwareRules
    {
        internal enum Kind
        {
            None,
            Plc,
            HmiComfort,
            HmiUnified
        }

        internal static string OrderNumberOf(string typeIdentifier)
        {
            if (typeIdentifier == null || !typeIdentifier.StartsWith("OrderNumber:", StringComparison.Ordinal))
            {
                return string.Empty;
            }
            return typeIdentifier.Substring("OrderNumber:".Length).Split('/')[0];
        }

        internal static string FirmwareOf(string typeIdentifier)
        {
            var slash = typeIdentifier?.IndexOf('/') ?? -1;
            return slash < 0 ? string.Empty : typeIdentifier.Substring(slash + 1);
        }

        internal static Kind SoftwareKind(string typeIdentifier)
        {
            var orderNumber = OrderNumberOf(typeIdentifier).Replace(" ", "");
            if (orderNumber.StartsWith("6ES751", StringComparison.Ordinal) || orderNumber.StartsWith("6ES721", StringComparison.Ordinal))
            {
                return Kind.Plc;
            }
            if (orderNumber.StartsWith("6AV2123", StringComparison.Ordinal) || orderNumber.StartsWith("6AV2124", StringComparison.Ordinal))
            {
                return Kind.HmiComfort;
            }
            if (orderNumber.StartsWith("6AV2128", StringComparison.Ordinal))
            {
                return Kind.HmiUnified;
            }
            return Kind.None;
        }

        /// <summary>Sets the type identifier and the attributes that follow from it.</summary>
        internal static void SetType(DeviceItem item, string typeIdentifier)
        {
            typeIdentifier = typeIdentifier ?? string.Empty;
            var orderNumber = OrderNumberOf(typeIdentifier);
            item.Attributes["TypeIdentifier"] = typeIdentifier;
            item.Attributes["OrderNumber"] = orderNumber;
            item.Attributes["FirmwareVersion"] = FirmwareOf(typeIdentifier);
            item.Attributes["TypeIdentifierNormalized"] = orderNumber.Length == 0
                ? typeIdentifier
                : "OrderNumber:" + orderNumber.Replace(" ", "") + "/" + FirmwareOf(typeIdentifier);
            var kind = SoftwareKind(typeIdentifier);
            item.Attributes["Classification"] = kind == Kind.Plc ? DeviceItemClassifications.CPU : DeviceItemClassifications.None;
            var entry = CatalogEntry.Lookup(typeIdentifier);
            if (entry != null)
            {
                item.Attributes["FailsafeCapable"] = entry.Failsafe;
                if (string.IsNullOrEmpty(item.Get<string>("Description")))
                {
                    item.Attributes["Description"] = entry.Description;
                }
            }
            if (kind == Kind.Plc)
            {
                foreach (var name in new[] { "WebserverHTMLDirectory", "WebserverDefaultHTMLPage", "WebserverApplicationName" })
                {
                    if (!item.Attributes.ContainsKey(name))
                    {
                        item.Attributes[name] = string.Empty;
                    }
                }
                if (!item.Attributes.ContainsKey("WebserverActivate"))
                {
                    item.Attributes["WebserverActivate"] = false;
                }
            }
        }

        /// <summary>Creates the software of the item's kind as its child "Software", named like the item.</summary>
        internal static void CreateSoftware(DeviceItem item)
        {
            Software software;
            switch (SoftwareKind(item.TypeIdentifier))
            {
                case Kind.Plc:
                    software = item.Child<PlcSoftware>("Software");
                    break;
                case Kind.HmiComfort:
                    software = item.Child<HmiTarget>("Software");
                    break;
                case Kind.HmiUnified:
                    software = item.Child<HmiSoftware>("Software");
                    break;
                default:
                    return;
            }
            software.NameValue = item.NameValue;
        }
    }
}
