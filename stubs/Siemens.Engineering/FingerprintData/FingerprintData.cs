// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the online fingerprint service of the portal and the fingerprint computation (hashes of content).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Online;
using Siemens.Engineering.Online.Configurations;

namespace Siemens.Engineering.FingerprintData
{
    /// <summary>
    /// Reads the fingerprints of the device reached at an address: a device item holding software in an open
    /// project of the portal whose attribute "IpAddress" is that address, or whose online connection ends with
    /// it. The read access password is asked through the delegate and must be given.
    /// </summary>
    public class FingerprintDataProvider
    {
        private readonly TiaPortal _portal;

        internal FingerprintDataProvider(TiaPortal portal)
        {
            _portal = portal;
        }

        public ConnectionConfiguration Configuration => ConnectionConfiguration.Of(_portal);

        public FingerprintDataResult GetFingerprintData(ConfigurationAddress address, OnlineConfigurationDelegate configurationDelegate)
        {
            var ip = address?.NameValue;
            if (string.IsNullOrEmpty(ip))
            {
                throw new EngineeringException("No address was given.");
            }
            var item = _portal.Projects.Cast<ProjectBase>()
                .SelectMany(project => project.AllDevices)
                .SelectMany(device => device.AllDeviceItems)
                .FirstOrDefault(candidate => candidate.Software != null &&
                    (candidate.Get<string>("IpAddress") == ip ||
                     (candidate.Children.TryGetValue("OnlineDevice", out var online) && (online.Get<string>("Connection") ?? string.Empty).EndsWith("/ " + ip, StringComparison.Ordinal))));
            if (item == null)
            {
                throw new EngineeringException($"No device is reachable at the address '{ip}'.");
            }
            var password = new OnlineReadAccessPassword();
            configurationDelegate?.Invoke(password);
            if (!password.Answered)
            {
                throw new EngineeringException($"The read access password of the device at '{ip}' was not given.");
            }
            var software = OnlineDevice.DownloadedSoftware(item) ?? item.Software;
            var items = new List<FingerprintDataItem>
            {
                new FingerprintDataItem("Hardware", Fingerprints.Hash(item))
            };
            items.AddRange(Fingerprints.Of(software).Select(pair => new FingerprintDataItem("Software/" + pair.Key, pair.Value)));
            return new FingerprintDataResult(items);
        }
    }

    public class FingerprintDataResult
    {
        internal FingerprintDataResult(IList<FingerprintDataItem> items)
        {
            FingerprintDataItems = items;
        }

        public IList<FingerprintDataItem> FingerprintDataItems { get; }
    }

    public class FingerprintDataItem
    {
        internal FingerprintDataItem(string identifier, string value)
        {
            FingerprintDataIdentifier = identifier;
            FingerprintDataValue = value;
        }

        public string FingerprintDataIdentifier { get; }

        public string FingerprintDataValue { get; }
    }

    /// <summary>Fingerprints: SHA-256 hashes of an object's attribute values and of its content parts.</summary>
    internal static class Fingerprints
    {
        /// <summary>("Object", hash of the object's own attributes), then (part key, hash of the part and all below it).</summary>
        internal static IList<KeyValuePair<string, string>> Of(EngineeringObject item)
        {
            var result = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Object", Hash(item)) };
            foreach (var part in ModelPath.Parts(item).Where(part => ModelPath.IsContent(part.Value.GetType())))
            {
                result.Add(new KeyValuePair<string, string>(part.Key, ModelPath.Hash(ModelFile.Write(part.Value).ToString())));
            }
            return result;
        }

        /// <summary>Hash of the object's own attribute values (sorted by name).</summary>
        internal static string Hash(EngineeringObject item)
        {
            var text = string.Join("\n", item.Attributes.OrderBy(a => a.Key, StringComparer.Ordinal)
                .Select(a => a.Key + "=" + (a.Value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : a.Value?.ToString())));
            return ModelPath.Hash(item.GetType().FullName + "\n" + text);
        }
    }
}
