/*
 * Resolves install, settings, specification, export-profile and per-user application-data folders
 * for nanoCAD-based products. It reads vendor keys under HKEY_LOCAL_MACHINE\SOFTWARE and the
 * current user's roaming application-data folder. The public helpers build on
 * GetProductSettingsPath or GetProductAppDataDirectory. These pick a lookup by product name:
 * BimStructure and ENABLER are matched against the document's version from Utility.GetVersion
 * under the Nanosoft key, and any other name is looked up under the CSoft Model Studio CS key. The
 * settings-based helpers stop with null whenever the product name or the resolved directory is
 * null or empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using Serilog;

namespace FenroNia.NanoVersionUtils
{
    public class ProductUtils
    {
        private const string SettingsDirectoryName = "Settings";
        private const string SpecificationsDirectoryName = "Specifications";
        private const string ExportDirectoryName = "Export";
        private const string ParamsFileName = "params.xml";

        /// <summary>
        /// Public and writable, and used as the product name that selects the CADLibEnabler branch,
        /// so changing it changes both the name GetProductDirectory recognizes and the Settings
        /// subfolder name.
        /// </summary>
        public static string CADLIB_ENABLER_NAME = "ENABLER";

        public static string BIM_STRUCTURE_NAME
        {
            get
            {
                return "nanoCAD BIM Конструкции";
            }
        }

        public static string BIM_STRUCTURE_PRODUCT_NAME
        {
            get
            {
                return "BimStructure";
            }
        }

        public static string BIM_STRUCTURE_VENDOR_NAME
        {
            get
            {
                return "Nanosoft";
            }
        }

        public static string MODEL_STUDIO_NAME
        {
            get
            {
                return "Model Studio CS";
            }
        }

        public static string MODEL_STUDIO_VENDOR_NAME
        {
            get
            {
                return "CSoft";
            }
        }

        public static string NANOCAD_NAME
        {
            get
            {
                return "nanoCAD";
            }
        }

        /// <summary>
        /// The export returns a pointer to a UTF-16 string that GetProductName converts, and a
        /// missing DLL or entry point surfaces there as an exception.
        /// </summary>
        [DllImport("mstudioData.dll", EntryPoint = "GetMainAppKey", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetMainAppKey();

        /// <summary>
        /// Strips one leading "MS", compared case-insensitively, so "MSabc" and "msabc" both give
        /// "abc"; any failure, including in the native call, is logged and yields null.
        /// </summary>
        public static string GetProductName()
        {
            try
            {
                var productName = Marshal.PtrToStringUni(GetMainAppKey());

                if (!string.IsNullOrEmpty(productName) && productName.StartsWith("MS", StringComparison.InvariantCultureIgnoreCase))
                {
                    productName = productName.Remove(0, 2);
                }

                return productName;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed To Retrieve Product Name");
            }

            return null;
        }

        public static string GetProductSettingsPath(object doc, string productName)
        {
            // productName is also the last segment of the result: product directory D:\P with name
            // X gives D:\P\Settings\X.
            if (string.IsNullOrEmpty(productName))
            { return null; }

            var productDir = GetProductDirectory(doc, productName);

            if (string.IsNullOrEmpty(productDir))
            { return null; }

            return Path.Combine(productDir, SettingsDirectoryName, productName);
        }

        /// <summary>
        /// The result is &lt;nanoCAD install&gt;\CADLibEnabler\Settings\ENABLER\params.xml, or null
        /// when no nanoCAD version matching the document is registered.
        /// </summary>
        public static string GetCadLibParamsFilePath(object doc)
        {
            var productSettingsPath = GetProductSettingsPath(doc, CADLIB_ENABLER_NAME);

            if (string.IsNullOrEmpty(productSettingsPath))
            { return null; }

            return Path.Combine(productSettingsPath, ParamsFileName);
        }

        public static string GetProductParamsFilePath(object doc, string productName)
        {
            var productSettingsPath = GetProductSettingsPath(doc, productName);

            if (string.IsNullOrEmpty(productSettingsPath))
            { return null; }

            return Path.Combine(productSettingsPath, ParamsFileName);
        }

        public static string GetProductMainSpecificationsDirectory(object doc, string productName)
        {
            var productSettingsPath = GetProductSettingsPath(doc, productName);

            if (string.IsNullOrEmpty(productSettingsPath))
            { return null; }

            return Path.Combine(productSettingsPath, SpecificationsDirectoryName);
        }

        public static string GetProductMainExportProfilesDirectory(object doc, string productName)
        {
            var productSettingsPath = GetProductSettingsPath(doc, productName);

            if (string.IsNullOrEmpty(productSettingsPath))
            { return null; }

            return Path.Combine(productSettingsPath, ExportDirectoryName);
        }

        /// <summary>
        /// Unlike the main variant, this yields a path for any non-empty name other than
        /// BimStructure even when the product is not installed, since that application-data branch
        /// reads no registry key.
        /// </summary>
        public static string GetProductUserSpecificationsDirectory(object doc, string productName)
        {
            var productAppDataPath = GetProductAppDataDirectory(doc, productName);

            if (string.IsNullOrEmpty(productAppDataPath))
            { return null; }

            return Path.Combine(productAppDataPath, SpecificationsDirectoryName);
        }

        public static string GetProductUserExportProfilesDirectory(object doc, string productName)
        {
            var productAppDataPath = GetProductAppDataDirectory(doc, productName);

            if (string.IsNullOrEmpty(productAppDataPath))
            { return null; }

            return Path.Combine(productAppDataPath, ExportDirectoryName);
        }

        /// <summary>
        /// Names are compared case-insensitively, and doc is only passed on to the registry
        /// lookups, which hand it to Utility.GetVersion.
        /// </summary>
        private static string GetProductDirectory(dynamic doc, string productName)
        {
            if (string.IsNullOrEmpty(productName))
            { return null; }

            switch (productName)
            {
                case var _ when (productName.Equals(BIM_STRUCTURE_PRODUCT_NAME, StringComparison.InvariantCultureIgnoreCase)):
                    return GetBimStructureInstallLocation(doc);
                case var _ when (productName.Equals(CADLIB_ENABLER_NAME, StringComparison.InvariantCultureIgnoreCase)):
                    // If no matching nanoCAD version is registered, this is null and so is the
                    // result.
                    string nanoCadPath = GetNanoCadInstallLocation(doc);
                    return nanoCadPath is null ? null : Path.Combine(nanoCadPath, "CADLibEnabler");
            }

            // For any other name, the registry value is taken as a folder path and its parent
            // becomes the product directory. Trimming a trailing separator first makes
            // GetDirectoryName return the real parent: C:\Apps\Prod\Bin\ becomes C:\Apps\Prod\Bin,
            // then C:\Apps\Prod.
            var modelStudioProductPath = GetModelStudioProductBinLocation(productName);

            if (!string.IsNullOrEmpty(modelStudioProductPath))
            { RemoveTrailingSlash(ref modelStudioProductPath); }

            return Path.GetDirectoryName(modelStudioProductPath);
        }

        /// <summary>
        /// Only BimStructure consults the registry, giving %APPDATA%\Nanosoft\&lt;last
        /// install-folder segment&gt;\&lt;name&gt;, e.g. install C:\Programs\X\ gives
        /// ...\Nanosoft\X\BimStructure. Every other name maps to %APPDATA%\CSoft\Model Studio
        /// CS\&lt;name&gt; unchecked, and the name keeps the caller's casing in both.
        /// </summary>
        public static string GetProductAppDataDirectory(object doc, string productName)
        {
            if (string.IsNullOrEmpty(productName))
            { return null; }

            var appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            if (productName.Equals(BIM_STRUCTURE_PRODUCT_NAME, StringComparison.InvariantCultureIgnoreCase))
            {
                var productLocation = GetBimStructureInstallLocation(doc);

                if (string.IsNullOrEmpty(productLocation))
                { return null; }

                // Without the trim, GetFileName of a path ending in a separator is empty, and that
                // segment would drop out of the combined path.
                RemoveTrailingSlash(ref productLocation);

                var productFolder = Path.GetFileName(productLocation);

                return Path.Combine(appdataPath, BIM_STRUCTURE_VENDOR_NAME, productFolder, productName);
            }
            else
            {
                return Path.Combine(appdataPath, MODEL_STUDIO_VENDOR_NAME, MODEL_STUDIO_NAME, productName);
            }
        }

        /// <summary>
        /// Removes every trailing separator of either kind, so C:\A\\ and C:\A/ both become C:\A,
        /// and C:\ becomes C:; path must not be null.
        /// </summary>
        private static void RemoveTrailingSlash(ref string path)
        {
            if (path.EndsWith(Path.DirectorySeparatorChar.ToString()) ||
                path.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            { path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        }

        /// <summary>
        /// Scans subkeys of HKLM\SOFTWARE\Nanosoft starting with nanoCAD, skipping the BIM
        /// Structure key, whose name also starts with nanoCAD. The first version subkey equal to
        /// the document's version, ignoring case, supplies InstallLocation, in GetSubKeyNames
        /// order.
        /// </summary>
        private static string GetNanoCadInstallLocation(dynamic doc)
        {
            string prodVer = Utility.GetVersion(doc);

            using (var regKeyVendor = Registry.LocalMachine.OpenSubKey($"SOFTWARE\\{BIM_STRUCTURE_VENDOR_NAME}"))
            {
                if (regKeyVendor != null)
                {
                    foreach (var shName in regKeyVendor.GetSubKeyNames())
                    {
                        if (shName.StartsWith(NANOCAD_NAME, StringComparison.InvariantCultureIgnoreCase) && !shName.StartsWith(BIM_STRUCTURE_NAME, StringComparison.InvariantCultureIgnoreCase))
                        {
                            using var regKey = regKeyVendor.OpenSubKey(shName);

                            foreach (var shVer in regKey.GetSubKeyNames())
                            {
                                if (string.Equals(shVer, prodVer, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    using var regKeyVersion = regKey.OpenSubKey(shVer);
                                    return regKeyVersion.GetValue("InstallLocation").ToString();
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same scan as GetNanoCadInstallLocation, but limited to subkeys starting with the BIM
        /// Structure display name.
        /// </summary>
        private static string GetBimStructureInstallLocation(dynamic doc)
        {
            string prodVer = Utility.GetVersion(doc);

            using (var regKeyVendor = Registry.LocalMachine.OpenSubKey($"SOFTWARE\\{BIM_STRUCTURE_VENDOR_NAME}"))
            {
                if (regKeyVendor != null)
                {
                    foreach (var shName in regKeyVendor.GetSubKeyNames())
                    {
                        if (shName.StartsWith(BIM_STRUCTURE_NAME, StringComparison.InvariantCultureIgnoreCase))
                        {
                            using var regKey = regKeyVendor.OpenSubKey(shName);

                            foreach (var shVer in regKey.GetSubKeyNames())
                            {
                                if (string.Equals(shVer, prodVer, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    using var regKeyVersion = regKey.OpenSubKey(shVer);
                                    return regKeyVersion.GetValue("InstallLocation").ToString();
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Looks for a subkey named NANO plus the upper-cased product name (abc gives NANOABC) and
        /// returns its first value in GetValueNames order, whatever that value is called. Returns
        /// string.Empty, not null, when the key, subkey or value is absent.
        /// </summary>
        private static string GetModelStudioProductBinLocation(string productName)
        {
            if (string.IsNullOrEmpty(productName))
            { return null; }

            using (var regKeyApplications = Registry.LocalMachine.OpenSubKey($"SOFTWARE\\{MODEL_STUDIO_VENDOR_NAME}\\{MODEL_STUDIO_NAME}"))
            {
                if (regKeyApplications != null)
                {
                    string applicationKey = "NANO" + productName.ToUpperInvariant();

                    foreach (var keyName in regKeyApplications.GetSubKeyNames())
                    {
                        if (string.Equals(applicationKey, keyName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            using var regKey = regKeyApplications.OpenSubKey(keyName);
                            var firstValue = regKey.GetValueNames().FirstOrDefault();

                            if (firstValue != null)
                            {
                                return regKey.GetValue(firstValue).ToString();
                            }
                        }
                    }
                }
            }

            return string.Empty;
        }
    }
}
