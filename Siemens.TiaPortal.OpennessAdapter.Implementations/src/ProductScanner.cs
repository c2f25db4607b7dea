/*
 * Reads which vendor automation products are installed by walking registry keys under
 * HKEY_LOCAL_MACHINE in the 64-bit view. GetInstalledBundles groups products by bundle under
 * _InstalledSW\Global\Bundles. GetInstalledProducts lists products flat from the Products key of
 * every direct subkey of _InstalledSW. Both return read-only lists of SiemensProduct objects.
 * These objects, and the bundle objects, derive from MarshalByRefObject, so callers in another
 * application domain reach them through proxies. The scanner keeps no state between calls.
 */
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace Siemens.TiaPortal.OpennessAdapter.Implementations
{
    /// <summary>
    /// Each call opens and closes its own registry keys, so instances hold no handles and the calls
    /// can run in any order.
    /// </summary>
    public sealed class ProductScanner : IDisposable
    {        
        [SecuritySafeCritical]
        public IReadOnlyList<IProductBundle> GetInstalledBundles()
        {
            var bundles = new List<SiemensProductBundle>();
            // On a 32-bit operating system no key is opened and an empty list is returned.
            if (Environment.Is64BitOperatingSystem)
            {
                // Path.Combine joins with a backslash on Windows, which is the registry separator.
                // The 32-bit node is addressed explicitly by name because the base key is opened
                // in the 64-bit view.
                var bundlesPathInRegistry = Path.Combine("SOFTWARE", "WOW6432Node", "Siemens", "Automation", "_InstalledSW", "Global", "Bundles");
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Opened read-only. If the key is absent the result is null, and the
                    // null-conditional below leaves the list empty.
                    using (RegistryKey bundlesKey = baseKey.OpenSubKey(bundlesPathInRegistry, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
                    {
                        var bundleSubKeyNames = bundlesKey?.GetSubKeyNames();
                        if (bundleSubKeyNames != null)
                        {
                            // Iterate through every installed bundle under Global/Bundles and add Siemens
                            // products from each bundle’s release number and version.
                            foreach (var subkeyName in bundleSubKeyNames)
                            {
                                // e.g. _InstalledSW/Global/Bundles/TIA_V20Andhigher
                                using (RegistryKey bundleKey = bundlesKey.OpenSubKey(Path.Combine(subkeyName), RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
                                {
                                    // A value stored in a non-string registry type turns into null
                                    // through the as cast, just as a missing value does.
                                    var bundleRelease = bundleKey?.GetValue("Release") as string;
                                    var bundleTitle = bundleKey?.GetValue("Title") as string;
                                    var bundle = new SiemensProductBundle
                                    {
                                        Title = bundleTitle,
                                        Release = bundleRelease,
                                        SiemensProducts = new List<SiemensProduct>()
                                    };
                                    // The bundle is added before its products are read. A bundle
                                    // with no Products key still appears, with an empty product
                                    // list.
                                    bundles.Add(bundle);
                                    // bundleKey may be null if the subkey cannot be opened, so
                                    // this stays null and the bundle keeps zero products.
                                    using (RegistryKey productsKey = bundleKey?.OpenSubKey("Products", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
                                    {
                                        var productSubKeyNames = productsKey?.GetSubKeyNames();
                                        if (productSubKeyNames != null)
                                        {
                                            // Add all installed products in the bundle e.g. TIA_V20Andhigher/Products/COMMON_FILES_FOR_ENGINEERING_V20
                                            foreach (var productSubKey in productSubKeyNames)
                                            {
                                                using (RegistryKey productKey = productsKey.OpenSubKey(productSubKey, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
                                                {
                                                    // Bundle product keys use the value names Name and
                                                    // Version. The flat scan below reads DisplayName and
                                                    // DisplayVersion instead.
                                                    var name = productKey.GetValue("Name") as string;
                                                    var release = productKey.GetValue("Release") as string;
                                                    var version = productKey.GetValue("Version") as string;
                                                    var product = new SiemensProduct(name, release, version);
                                                    bundle.SiemensProducts.Add(product);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            return bundles.AsReadOnly();
        }

        [SecuritySafeCritical]
        public IReadOnlyList<IProduct> GetInstalledProducts()
        {
            // Unlike GetInstalledBundles(), this method doesn't distinguish between
            // different bundles (SSPs) so it only returns a list of IProduct

            var products = new List<SiemensProduct>();
            if (Environment.Is64BitOperatingSystem)
            {
                // This stops one level above Global, so every sibling of Global under _InstalledSW
                // is scanned as well.
                var siemensPathInRegistry = Path.Combine("SOFTWARE", "WOW6432Node", "Siemens", "Automation", "_InstalledSW");
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey siemensKey = baseKey.OpenSubKey(siemensPathInRegistry, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
                    {
                        var siemensSubKeyNames = siemensKey?.GetSubKeyNames();
                        if (siemensSubKeyNames != null)
                        {
                            // Iterate through all keys in "SOFTWARE\WOW6432Node\Siemens\Automation\_InstalledSW\<every sub key>" and find any "Products" values from every subkey            
                            foreach (var siemensSubKeyName in siemensSubKeyNames)
                            {
                                // e.g. _InstalledSW/Global
                                using (RegistryKey productsKey = siemensKey.OpenSubKey($@"{siemensSubKeyName}\Products", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
                                {
                                    // Subkeys without a Products child yield null here and are
                                    // skipped.
                                    var productSubKeyNames = productsKey?.GetSubKeyNames();
                                    if (productSubKeyNames != null)
                                    {
                                        // Add all installed products e.g. Global/Products/COMMON_FILES_FOR_ENGINEERING_V20
                                        foreach (var productSubKeyName in productSubKeyNames)
                                        {
                                            using (RegistryKey productKey = productsKey.OpenSubKey(productSubKeyName, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
                                            {
                                                // A product that appears under several _InstalledSW
                                                // subkeys is added once for each; no duplicates are
                                                // removed.
                                                var name = productKey.GetValue("DisplayName") as string;
                                                var release = productKey.GetValue("Release") as string;
                                                var version = productKey.GetValue("DisplayVersion") as string;
                                                var product = new SiemensProduct(name, release, version);
                                                products.Add(product);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            // AsReadOnly wraps the list without copying, and the list is not reachable from
            // elsewhere after this method returns.
            return products.AsReadOnly();
        }

        /// <summary>
        /// The finalizer and Dispose both route to Dispose(bool), the usual pattern where disposing
        /// is false when the call comes from finalization.
        /// </summary>
        ~ProductScanner() => Dispose(false);

        public void Dispose()
        {
            Dispose(true);
            // This stops the finalizer from running again once Dispose has been called explicitly.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The body is empty because every registry key is released by the using blocks inside the
        /// scan methods.
        /// </summary>
        private void Dispose(bool disposing) { }
    }

    /// <summary>
    /// An immutable value holder. Any of the three strings may be null when the registry value is
    /// missing or is not a string.
    /// </summary>
    public class SiemensProduct : MarshalByRefObject, IProduct
    {
        public string Name { get; }
        public string Release { get; }
        public string Version { get; }

        public SiemensProduct(string name, string release, string version) 
        {
            Name = name;
            Release = release;
            Version = version;
        }        
        
        public string GetName() { return Name; }
        public string GetRelease() { return Release; }
        public string GetVersion() { return Version; }
    }

    /// <summary>
    /// The fields are public and mutable. GetInstalledBundles fills them through an object
    /// initializer.
    /// </summary>
    public class SiemensProductBundle : MarshalByRefObject, IProductBundle
    {
        public string Title;
        public string Release;
        public List<SiemensProduct> SiemensProducts;

        public string GetTitle() { return Title; }
        public string GetRelease() { return Release; }
        /// <summary>
        /// This throws if SiemensProducts is null. The wrapper is a live view, so products added to
        /// the list later are visible through it.
        /// </summary>
        public IReadOnlyList<IProduct> GetProducts() { return SiemensProducts.AsReadOnly(); }
    }
}
