// Stand-in for the CAD host's installation (the host is not rebuilt): the product key that the
// native mstudioData stand-in reports, and the install registry keys that ProductUtils reads for
// the BIM product and for the platform it runs on.
using System.Runtime.InteropServices;
using FenroNia.NanoVersionUtils;
using Microsoft.Win32;

namespace CadStub
{
    public static class StandInHost
    {
        private static string VendorKey => $@"SOFTWARE\{ProductUtils.BIM_STRUCTURE_VENDOR_NAME}";

        private static string ProductKey(string version) => $@"{ProductUtils.BIM_STRUCTURE_NAME}\{version}";

        private static string PlatformKey(string version) => $@"{ProductUtils.NANOCAD_NAME} x64\{version}";

        /// <summary>
        /// The drawing the host has open in front.
        /// </summary>
        public static Drawing ActiveDrawing { get; set; }

        [DllImport("mstudioData.dll", CharSet = CharSet.Unicode)]
        private static extern void SetMainAppKey(string key);

        /// <summary>
        /// The key the host runs as, "MS" and the product's name; null for none.
        /// </summary>
        public static void SetProductKey(string key)
        {
            SetMainAppKey(key);
        }

        /// <summary>
        /// Registers the BIM product and the platform as installed in the two folders, for drawings
        /// whose ACADVER is version.
        /// </summary>
        public static void RegisterInstall(string version, string productFolder, string platformFolder)
        {
            using (var vendor = Registry.LocalMachine.CreateSubKey(VendorKey))
            {
                using (var key = vendor.CreateSubKey(ProductKey(version)))
                    key.SetValue("InstallLocation", productFolder);
                using (var key = vendor.CreateSubKey(PlatformKey(version)))
                    key.SetValue("InstallLocation", platformFolder);
            }
        }

        public static void UnregisterInstall(string version)
        {
            using (var vendor = Registry.LocalMachine.OpenSubKey(VendorKey, true))
            {
                vendor?.DeleteSubKeyTree(ProductKey(version), false);
                vendor?.DeleteSubKeyTree(PlatformKey(version), false);
            }
        }
    }
}
