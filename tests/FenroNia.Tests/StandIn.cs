using System;
using System.IO;
using CadStub;
using FenroNia.NanoVersionUtils;
using Gektor.Common.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenroNia.Tests
{
    /// <summary>
    /// The stand-in host as the tests share it: installed in a temporary folder under a version of
    /// its own, running as the BIM product, and removed when the tests end.
    /// </summary>
    internal static class StandIn
    {
        /// <summary>
        /// The letter T plus the first 8 hex digits of a GUID (e.g. "T1a2b3c4d"), so each run gets
        /// its own version and temp folder.
        /// </summary>
        public static readonly string Version = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public static readonly string Root = Path.Combine(Path.GetTempPath(), "nano5d-" + Version);

        public static readonly string ProductFolder = Path.Combine(Root, "product-" + Version);

        public static string ProductSettings => Path.Combine(ProductFolder, "Settings", ProductUtils.BIM_STRUCTURE_PRODUCT_NAME);

        static StandIn()
        {
            // Field initializers have already set Root and ProductSettings; the folder must exist
            // before params.xml is written into it.
            Directory.CreateDirectory(ProductSettings);
            StandInHost.RegisterInstall(Version, ProductFolder, Path.Combine(Root, "platform"));
            // The product key is the product name prefixed with "MS".
            StandInHost.SetProductKey("MS" + ProductUtils.BIM_STRUCTURE_PRODUCT_NAME);
            File.WriteAllText(Path.Combine(ProductSettings, "params.xml"),
                "<PARAMETERS><PARAMETER type=\"1\"><NAME>MATERIAL</NAME><COMMENT>Материал</COMMENT></PARAMETER></PARAMETERS>");
            // A static class has no Dispose, so cleanup hangs on process exit: unregister first,
            // then delete the install root and the product's app-data folder.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                StandInHost.UnregisterInstall(Version);
                FileUtils.TryDeleteDirectory(Root);
                FileUtils.TryDeleteDirectory(ProductUtils.GetProductAppDataDirectory(NewDrawing(), ProductUtils.BIM_STRUCTURE_PRODUCT_NAME));
            };
        }

        public static Drawing NewDrawing()
        {
            // Every drawing shares one model.dwg path under Root and carries the test version.
            return new Drawing(Path.Combine(Root, "model.dwg"), Version);
        }

        /// <summary>
        /// The name can be overridden; the four parameters are fixed.
        /// </summary>
        public static BimElement Wall(string name = "Стена")
        {
            return new BimElement(name)
                .With("PART_TYPE", "Стены")
                .With("PART_NAME", "Стена 200")
                .With("AEC_ELEMENT_RELELEV_BASE", "Уровень 1")
                .With("LENGTH", "3000");
        }
    }
}
