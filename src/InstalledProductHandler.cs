/*
 * Finds installed products on the local machine through two sources: Windows Installer enumeration
 * and the Uninstall registry key. It turns each match into a product model. Publisher lookups
 * gather bundle entries through EnumSubkeys32, MSI products through the installer API and
 * side-by-side entries through EnumSubkeys, then merge the results by name. Single-product lookups
 * search by MSI upgrade code and display name, or scan the registry for one bundle or side-by-side
 * entry with a given display name. Every parser returns null to reject an entry, and callers treat
 * null as not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace weldaVo.Work.Tools
{
    public static class InstalledProductHandler
    {
        // INSTALLPROPERTY registry key value
        // Reference: https://docs.microsoft.com/en-us/windows/desktop/Msi/installpackage
        private const string INSTALLPROPERTY_PUBLISHER = "Publisher";
        /// <summary>
        /// These property names are passed to MsiGetProductInfo. MsiGetInstalledProductProperty
        /// returns an empty string for any property it fails to read.
        /// </summary>
        private const string INSTALLPROPERTY_INSTALLEDPRODUCTNAME = "InstalledProductName";
        private const string INSTALLPROPERTY_INSTALLLOCATION = "InstallLocation";
        private const string INSTALLPROPERTY_VERSIONSTRING = "VersionString";

        // Uninstall registry key
        // Reference: http://stackoverflow.com/questions/6894482/is-it-okay-to-use-the-registry-to-detect-whether-a-program-is-installed
        private const string KEY_UNINSTALL = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        // Uninstall registry key values
        private const string KEYVALUE_DISPLAY_NAME = "DisplayName";
        /// <summary>
        /// These value names are read from each Uninstall subkey by the bundle and side-by-side
        /// parsers. Installed marks an entry as a bundle candidate and SxsInstalled marks it as a
        /// side-by-side candidate.
        /// </summary>
        private const string KEYVALUE_DISPLAY_VERSION = "DisplayVersion";
        private const string KEYVALUE_BUNDLE_CACHE_PATH = "BundleCachePath";
        private const string KEYVALUE_INSTALLED = "Installed";
        private const string KEYVALUE_PUBLISHER = "Publisher";
        private const string KEYVALUE_SYSTEM_COMPONENT = "SystemComponent";
        private const string KEYVALUE_UNINSTALL_STRING = "UninstallString";
        private const string KEYVALUE_QUIET_UNINSTALL_STRING = "QuietUninstallString";
        private const string KEYVALUE_SXS_INSTALLED = "SxsInstalled";
        private const string KEYVALUE_CLEANUP_STRING = "CleanupString";
        private const string KEYVALUE_REPAIR_STRING = "SxsRepairString";

        /// <summary>
        /// Returns list of installed products by expected publisher.
        /// </summary>
        /// <param name="expectedPublisher">Publisher that needs to match in the registry product information.</param>
        /// <returns>List of installed products.</returns>
        public static AutoUpdateProduct[] GetInstalledProductsByPublisher(string expectedPublisher)
        {
            // Order matters here. MergeProductList keeps the first product seen under a name, so a
            // bundle hides an MSI or side-by-side product of the same name, and an MSI product
            // hides a side-by-side one.
            List<AutoUpdateProduct> ret = new List<AutoUpdateProduct>();

            // An exception in any source stops the sources after it, and the products merged so
            // far are still returned. One example is the ArgumentNullException the MSI lookup
            // throws for an empty publisher.
            try
            {
                MergeProductList(ret, GetInstalledBundleProductsByPublisher(expectedPublisher));
                MergeProductList(ret, GetInstalledMsiProductsByPublisher(expectedPublisher, MsiProductParser));
                MergeProductList(ret, GetInstalledSxsProductsByPublisher(expectedPublisher));
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Errors, ex);
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Appends only products whose name is not already in ret, compared without regard to case.
        /// For example, an existing "Tool" blocks a later "TOOL". When ret is empty, the whole
        /// array is copied as is, so duplicates inside that first array are kept.
        /// </summary>
        private static void MergeProductList(List<AutoUpdateProduct> ret, AutoUpdateProduct[] prods)
        {
            // nothing to merge
            if (prods == null || !prods.Any())
            {
                return;
            }

            // no existing entry in the list, copy all the products into result (ret)
            if (!ret.Any())
            {
                ret.AddRange(prods);
                return;
            }

            // otherwise check for duplicates based on product name, then merge
            foreach (var prod in prods)
            {
                if (ret.FirstOrDefault(s => s.Name.Equals(prod.Name, StringComparison.OrdinalIgnoreCase)) == null)
                {
                    ret.Add(prod);
                }
            }
        }

        /// <summary>
        /// Passes every subkey of the Uninstall key from EnumSubkeys to ParseSxsProduct with no
        /// name filter. Subkeys that fail the checks come back as null and are skipped.
        /// </summary>
        private static AutoUpdateProduct[] GetInstalledSxsProductsByPublisher(string expectedPublisher)
        {
            var ret = new List<AutoUpdateProduct>();

            // enumerate x64 subkeys
            RegHandler.LocalMachine.EnumSubkeys(KEY_UNINSTALL, (key) =>
            {
                var prod = ParseSxsProduct(key, string.Empty, expectedPublisher);
                if (prod != null)
                {
                    ret.Add(prod);
                }
            });

            return ret.ToArray();
        }

        /// <summary>
        /// Works like the side-by-side collector, but enumerates through EnumSubkeys32 and parses
        /// each subkey as a bundle.
        /// </summary>
        private static AutoUpdateProduct[] GetInstalledBundleProductsByPublisher(string expectedPublisher)
        {
            var ret = new List<AutoUpdateProduct>();

            // enumerate x32 subkeys
            RegHandler.LocalMachine.EnumSubkeys32(KEY_UNINSTALL, (key) =>
            {
                var prod = ParseBundleProduct(key, string.Empty, expectedPublisher);
                if (prod != null)
                {
                    ret.Add(prod);
                }
            });

            return ret.ToArray();
        }

        /// <summary>
        /// Walks every product that Windows Installer reports in all install contexts, one index at
        /// a time. It reads the Publisher property and keeps only products whose publisher equals
        /// the expected one, ignoring case. For each match it reads the name, version and location,
        /// and the parser decides whether that becomes a product.
        /// </summary>
        private static AutoUpdateProduct[] GetInstalledMsiProductsByPublisher(string expectedPublisher,
            Func<string, string, string, string, AutoUpdateMsiProduct> parser)
        {
            if (string.IsNullOrEmpty(expectedPublisher))
            {
                throw new ArgumentNullException(nameof(expectedPublisher));
            }

            if (parser == null)
            {
                throw new ArgumentNullException(nameof(parser));
            }

            var ret = new List<AutoUpdateProduct>();

            uint index = 0;
            // The index starts at 0 and rises by one per call, as MsiEnumProductsEx expects. The
            // loop ends on the first result that is not success, so an error partway through ends
            // the list early.
            while (MsiEnumInstalledProducts(index, out var prodCode))
            {
                index++;

                // INSTALLPROPERTY_PUBLISHER
                string publisher = MsiGetInstalledProductProperty(prodCode, INSTALLPROPERTY_PUBLISHER);

                // check if publisher matches with expected publisher
                if (expectedPublisher.Equals(publisher, StringComparison.OrdinalIgnoreCase))
                {
                    // INSTALLPROPERTY_INSTALLEDPRODUCTNAME
                    string dispName = MsiGetInstalledProductProperty(prodCode, INSTALLPROPERTY_INSTALLEDPRODUCTNAME);

                    // INSTALLPROPERTY_VERSIONSTRING
                    string dispVersion = MsiGetInstalledProductProperty(prodCode, INSTALLPROPERTY_VERSIONSTRING);

                    // INSTALLPROPERTY_INSTALLLOCATION
                    string installLoc = MsiGetInstalledProductProperty(prodCode, INSTALLPROPERTY_INSTALLLOCATION);

                    var prod = parser.Invoke(dispName, dispVersion, installLoc, prodCode);
                    if (prod != null)
                    {
                        ret.Add(prod);
                    }
                }
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Asks MsiEnumProductsEx for the product code at the given index. The null product code
        /// and user SID filters mean any product and any user. Returns true only on ERROR_SUCCESS.
        /// ERROR_NO_MORE_ITEMS ends the walk without a warning, and any other code is logged.
        /// </summary>
        private static bool MsiEnumInstalledProducts(uint index, out string productCode)
        {
            // A product code is a 38-character braced GUID, so a 40-character buffer leaves room
            // for the terminator.
            const int GUID_LENGTH = 40;
            const int USERNAME_LENGTH = 300;

            StringBuilder productCodeSb = new StringBuilder(GUID_LENGTH);
            uint userSidLength = USERNAME_LENGTH;
            StringBuilder userSidSb = new StringBuilder((int)userSidLength);

            uint error = NativeMethods.MsiEnumProductsEx(null, null,
                (uint)NativeMethods.MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_ALL, index,
                productCodeSb, out var userSid, userSidSb, ref userSidLength);

            switch (error)
            {
                case NativeMethods.ERROR_SUCCESS:
                case NativeMethods.ERROR_NO_MORE_ITEMS:
                    break;

                default:
                    Log.Warn($"error encountered while enumerating installed products, error code: {error}");
                    break;
            }

            // productCode is assigned even when the call fails, so callers must check the return
            // value before they use it.
            productCode = productCodeSb.ToString();
            return error == NativeMethods.ERROR_SUCCESS;
        }

        /// <summary>
        /// The buffer starts at 1024 characters and its length is passed by ref. A longer value
        /// makes the call fail, and the property then comes back empty. There is no retry with a
        /// bigger buffer.
        /// </summary>
        private static string MsiGetInstalledProductProperty(string productCode, string property)
        {
            uint valueLength = 1024;
            StringBuilder valueSb = new StringBuilder((int)valueLength);

            uint error = NativeMethods.MsiGetProductInfo(productCode, property, valueSb, ref valueLength);
            if (error != NativeMethods.ERROR_SUCCESS)
            {
                Log.Warn(
                    $"error encountered while getting product property '{property}', error code: {error}, product code: {productCode}");
            }

            return error == NativeMethods.ERROR_SUCCESS
                    ? valueSb.ToString()
                    : string.Empty;
        }

        /// <summary>
        /// Returns installed product based on msi upgrade code.
        /// </summary>
        /// <param name="guid1">Product upgrade code main.</param>
        /// <param name="guid2">Product upgrade code alt.</param>
        /// <param name="expectedDispName">Expected product display name.</param>
        /// <param name="altDispName">Alternate product display name (used when first attempt fails).</param>
        /// <returns>Product instance if found, null otherwise.</returns>
        public static AutoUpdateProduct GetInstalledProductByUpgradeCode(string guid1, string guid2,
            string expectedDispName, string altDispName)
        {
            // try the default expected name; else try the alternate name
            return GetInstalledProductByUpgradeCode(guid1, guid2, expectedDispName) ??
                   GetInstalledProductByUpgradeCode(guid1, guid2, altDispName);
        }

        /// <summary>
        /// Tries upgrade code guid1 first, then guid2, with the same expected name. The
        /// four-argument overload repeats this pair with the alternate name, so up to four searches
        /// run: guid1/name, guid2/name, guid1/alt, guid2/alt.
        /// </summary>
        public static AutoUpdateProduct GetInstalledProductByUpgradeCode(string guid1, string guid2, string expectedDispName)
        {
            // first attempt to find product by upgrade code guid1; else try guid2
            return GetInstalledMsiProductByUpgradeCode(guid1, expectedDispName, MsiProductParser) ??
                GetInstalledMsiProductByUpgradeCode(guid2, expectedDispName, MsiProductParser);
        }

        /// <summary>
        /// Returns the first product related to the upgrade code whose installed name matches
        /// expectedDispName, ignoring case, and which the parser accepts. Returns null when either
        /// argument is empty or when no related product qualifies.
        /// </summary>
        private static AutoUpdateProduct GetInstalledMsiProductByUpgradeCode(string upgradeCode, string expectedDispName,
            Func<string, string, string, string, AutoUpdateMsiProduct> parser)
        {
            // must have both upgradeCode and expectedDispName
            if (string.IsNullOrEmpty(upgradeCode) || string.IsNullOrEmpty(expectedDispName))
            {
                return null;
            }

            AutoUpdateProduct ret = null;

            uint index = 0;
            while (MsiEnumRelatedProducts(upgradeCode, index, out var prodCode))
            {
                // The index is incremented before the name check, so the continue below still
                // moves on to the next product. If the increment came after that check, the same
                // product would be requested forever.
                index++;

                // INSTALLPROPERTY_INSTALLEDPRODUCTNAME
                string dispName = MsiGetInstalledProductProperty(prodCode, INSTALLPROPERTY_INSTALLEDPRODUCTNAME);
                
                // check if display name matches with expected name
                if (!string.IsNullOrEmpty(expectedDispName) &&
                    !expectedDispName.Equals(dispName, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Debug($"ignore product '{dispName}', reason: does not match expected name '{expectedDispName}'");
                    continue;
                }

                // INSTALLPROPERTY_VERSIONSTRING
                string dispVersion = MsiGetInstalledProductProperty(prodCode, INSTALLPROPERTY_VERSIONSTRING);

                // INSTALLPROPERTY_INSTALLLOCATION
                string installLoc = MsiGetInstalledProductProperty(prodCode, INSTALLPROPERTY_INSTALLLOCATION);

                // If the parser rejects a product whose name matched, ret stays null and the
                // search goes on to later related products.
                ret = parser.Invoke(dispName, dispVersion, installLoc, prodCode);
                if (ret != null)
                {
                    // found the matching installed product
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Same contract as MsiEnumInstalledProducts, but it enumerates only the products that
        /// share the given upgrade code. The reserved argument is 0.
        /// </summary>
        private static bool MsiEnumRelatedProducts(string upgradeCode, uint index, out string productCode)
        {
            const int GUID_LENGTH = 40;

            var productCodeSb = new StringBuilder(GUID_LENGTH);

            uint error = NativeMethods.MsiEnumRelatedProducts(upgradeCode, 0, index, productCodeSb);

            switch (error)
            {
                case NativeMethods.ERROR_SUCCESS:
                case NativeMethods.ERROR_NO_MORE_ITEMS:
                    break;

                default:
                    Log.Warn($"error encountered while enumerating related products, error code: {error}");
                    break;
            }

            productCode = productCodeSb.ToString();
            return error == NativeMethods.ERROR_SUCCESS;
        }

        /// <summary>
        /// Retrieves installed product based on expected name.
        /// </summary>
        /// <param name="expectedDispName">Installed product display name per the registry.</param>
        /// <returns>Installed product model instance, or null if not found.</returns>
        public static AutoUpdateProduct GetInstalledBundleProduct(string expectedDispName)
        {
            // The callback stores each parse result in ret and returns whether that subkey
            // matched. The publisher check is skipped by passing an empty publisher. If no subkey
            // matched, the result is null.
            AutoUpdateBundleProduct ret = null;

            RegHandler.LocalMachine.Find32(KEY_UNINSTALL, key =>
            {
                ret = ParseBundleProduct(key, expectedDispName, string.Empty);
                return ret != null;
            });

            return ret;
        }

        /// <summary>
        /// Runs its checks in a fixed order, and any failed check returns null. The order is:
        /// publisher (only when one is given), a non-empty display name, the expected name (only
        /// when one is given), an Installed flag that reads as true, a SystemComponent flag that
        /// does not read as true, a DisplayVersion that parses, and a non-empty BundleCachePath.
        /// </summary>
        private static AutoUpdateBundleProduct ParseBundleProduct(RegistryKey key, string expectedDispName,
            string expectedPublisher)
        {
            if (key == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(expectedPublisher))
            {
                // Reads the registry value "Publisher" through the MSI property constant, which
                // has the same text as KEYVALUE_PUBLISHER.
                var actualPublisher = key.GetValue(INSTALLPROPERTY_PUBLISHER, string.Empty)?.ToString();

                if(!expectedPublisher.Equals(actualPublisher, StringComparison.OrdinalIgnoreCase)) {
                    return null;
                }
            }

            string dispName = key.GetValue(KEYVALUE_DISPLAY_NAME, string.Empty)?.ToString();
            if (string.IsNullOrEmpty(dispName))
            {
                return null;
            }

            if (!string.IsNullOrEmpty(expectedDispName) &&
                !expectedDispName.Equals(dispName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A missing Installed value defaults to empty, which ToBoolean rejects. The entry must
            // therefore hold a true word or number, for example DWORD 1 or "yes".
            if (!key.GetValue(KEYVALUE_INSTALLED, string.Empty).ToBoolean(out var installed) || !installed)
            {
                Log.Debug($"skipped product '{dispName}', reason: installed reg key value is not 1");
                return null;
            }

            // SystemComponent defaults to "0", so an entry without that value is kept. An
            // unparsable value is also kept. Only a value that reads as true, such as 1, excludes
            // the entry.
            if (key.GetValue(KEYVALUE_SYSTEM_COMPONENT, "0").ToBoolean(out var sysComponent) && sysComponent)
            {
                Log.Debug($"skipped product '{dispName}', reason: SystemComponent reg key value is 1");
                return null;
            }

            string dispVersion = key.GetValue(KEYVALUE_DISPLAY_VERSION, string.Empty)?.ToString();

            if (!Version.TryParse(dispVersion, out Version dispVersionObject))
            {
                Log.Warn($"skipped product '{dispName}', reason: invalid version reg key value '{dispVersion}'");
                return null;
            }

            var bundleCachePath = key.GetValue(KEYVALUE_BUNDLE_CACHE_PATH, string.Empty)?.ToString();
            if (string.IsNullOrEmpty(bundleCachePath))
            {
                Log.Warn($"skipped product '{dispName}', reason: missing bundle cache path");
                return null;
            }

            return new AutoUpdateBundleProduct
            {
                Name = dispName,
                Version = dispVersion,
                VersionObject = dispVersionObject,
                BundleCachePath = bundleCachePath
            };
        }

        /// <summary>
        /// Retrieves installed side-by-side product based on expected name.
        /// </summary>
        /// <param name="expectedDispName">Installed product display name per the registry.</param>
        /// <returns>Installed product model instance, or null if not found.</returns>
        public static AutoUpdateProduct GetInstalledSxsProduct(string expectedDispName)
        {
            // Uses the same search pattern as GetInstalledBundleProduct, but goes through Find and
            // ParseSxsProduct. It returns null when no subkey matched.
            AutoUpdateSxsProduct ret = null;

            RegHandler.LocalMachine.Find(KEY_UNINSTALL, key =>
            {
                ret = ParseSxsProduct(key, expectedDispName, string.Empty);
                return ret != null;
            });

            return ret;
        }

        /// <summary>
        /// Uses the same check order as ParseBundleProduct, with two differences. It requires
        /// SxsInstalled instead of Installed. In place of a bundle cache path, it requires an
        /// uninstall command and also picks up optional cleanup and repair commands.
        /// </summary>
        private static AutoUpdateSxsProduct ParseSxsProduct(RegistryKey key, string expectedDispName,
            string expectedPublisher)
        {
            if (key == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(expectedPublisher))
            {
                var actualPublisher = key.GetValue(KEYVALUE_PUBLISHER, string.Empty)?.ToString();

                if (!expectedPublisher.Equals(actualPublisher, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }

            string dispName = key.GetValue(KEYVALUE_DISPLAY_NAME, string.Empty)?.ToString();
            if (string.IsNullOrEmpty(dispName))
            {
                return null;
            }

            if (!string.IsNullOrEmpty(expectedDispName) &&
                !expectedDispName.Equals(dispName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (!key.GetValue(KEYVALUE_SXS_INSTALLED, string.Empty).ToBoolean(out var installed) || !installed)
            {
                Log.Debug($"skipped product '{dispName}', reason: sxsinstalled reg key value is not 1");
                return null;
            }

            if (key.GetValue(KEYVALUE_SYSTEM_COMPONENT, "0").ToBoolean(out var sysComponent) && sysComponent)
            {
                Log.Debug($"skipped product '{dispName}', reason: SystemComponent reg key value is 1");
                return null;
            }

            string dispVersion = key.GetValue(KEYVALUE_DISPLAY_VERSION, string.Empty)?.ToString();

            if (!Version.TryParse(dispVersion, out Version dispVersionObject))
            {
                Log.Warn($"skipped product '{dispName}', reason: invalid version reg key value '{dispVersion}'");
                return null;
            }

            // prefer the quiet uninstall string; else fall back to the regular one
            var uninstallString = key.GetValue(KEYVALUE_QUIET_UNINSTALL_STRING, string.Empty)?.ToString();
            if (string.IsNullOrEmpty(uninstallString))
            {
                uninstallString = key.GetValue(KEYVALUE_UNINSTALL_STRING, string.Empty)?.ToString();
                if (string.IsNullOrEmpty(uninstallString))
                {
                    Log.Warn($"skipped product '{dispName}', reason: missing uninstall string");
                    return null;
                }
            }

            // A missing cleanup or repair string is only logged. The product is still returned
            // with that field left empty.
            var cleanupString = key.GetValue(KEYVALUE_CLEANUP_STRING, string.Empty)?.ToString();
            if (string.IsNullOrEmpty(cleanupString))
            {
                Log.Warn("cleanup tool will not be called, reason: missing cleanup string");
            }

            var repairString = key.GetValue(KEYVALUE_REPAIR_STRING, string.Empty)?.ToString();
            if (string.IsNullOrEmpty(repairString))
            {
                Log.Warn("repair tool will not be called, reason: missing repair string");
            }

            return new AutoUpdateSxsProduct
            {
                Name = dispName,
                Version = dispVersion,
                VersionObject = dispVersionObject,
                UninstallString = uninstallString,
                CleanupString = cleanupString,
                RepairString = repairString
            };
        }

        /// <summary>
        /// This is the default parser for MSI lookups. It rejects a product that has no name or
        /// version, an install location that is given but no longer exists, or a version that does
        /// not parse. It also rejects a product marked SystemComponent=1 under its Uninstall
        /// subkey. An empty install location is allowed.
        /// </summary>
        private static Func<string, string, string, string, AutoUpdateMsiProduct> MsiProductParser { get; set; } =
            (dispName, dispVer, installLoc, productCode) =>
            {
                if (string.IsNullOrEmpty(dispName) || string.IsNullOrEmpty(dispVer))
                {
                    return null;
                }

                if (!string.IsNullOrEmpty(installLoc) && !WorkDirectory.Exists(installLoc))
                {
                    return null;
                }

                if (!Version.TryParse(dispVer, out var dispVerObject))
                {
                    return null;
                }

                // The product code names the Uninstall subkey. The value is read through both
                // GetStringValue and GetStringValue32, and the product is rejected only if either
                // one parses as the integer 1.
                if ((RegHandler.LocalMachine.GetStringValue(
                     $"Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{productCode}", "SystemComponent")
                    .ToInteger(out int comp) && comp == 1) ||
                     (RegHandler.LocalMachine.GetStringValue32(
                     $"Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{productCode}", "SystemComponent")
                    .ToInteger(out int comp32) && comp32 == 1))
                {
                    return null;
                }

                return new AutoUpdateMsiProduct
                {
                    Name = dispName,
                    VersionObject = dispVerObject,
                    Version = dispVer,
                    ProductCode = productCode
                };
            };
    }
}
