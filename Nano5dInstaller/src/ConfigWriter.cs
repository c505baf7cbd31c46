/*
 * Copies an add-in's configuration files and its DLLs from a source folder into a destination
 * folder, overwriting any existing copies. Both methods do nothing when the source folder is
 * missing, and they create the destination folder before copying.
 */
using System.IO;

namespace Nano5dInstaller
{
    public class ConfigWriter
    {
        private const string AdaptationFileName = "5dSmeta.cfg";
        public const string PackageFileName = "5DSMETA.package";

        /// <summary>
        /// Copies four fixed files. If any one is missing from the source, File.Copy throws, and
        /// the files already copied stay in place.
        /// </summary>
        public static void WriteConfig(string sourceFolder, string destinationFolder)
        {
            if (!Directory.Exists(sourceFolder))
                return;

            if (!Directory.Exists(destinationFolder))
                Directory.CreateDirectory(destinationFolder);

            var filePath = Path.Combine(destinationFolder, AdaptationFileName);
            File.Copy(Path.Combine(sourceFolder, AdaptationFileName), filePath, true);
        
            // The menu file shares the cfg's base name, so "5dSmeta.cfg" becomes "5dSmeta.cuix"
            // for both the source and the destination path.
            var cuixName = Path.ChangeExtension(AdaptationFileName, "cuix");
            File.Copy(Path.Combine(sourceFolder, cuixName), Path.ChangeExtension(filePath, "cuix"), true);

            File.Copy(Path.Combine(sourceFolder, PackageFileName), Path.Combine(destinationFolder, PackageFileName), true);
            File.Copy(Path.Combine(sourceFolder, "5dSmetaIconCollection.dll"), Path.Combine(destinationFolder, "5dSmetaIconCollection.dll"), true);
        }

        public static void WriteBin(string sourceFolder, string destinationFolder)
        {
            if (!Directory.Exists(sourceFolder))
                return;

            if (!Directory.Exists(destinationFolder))
                Directory.CreateDirectory(destinationFolder);

            // Only the top level of the source folder is scanned, so DLLs in subfolders are not
            // copied.
            foreach (var dllFile in Directory.GetFiles(sourceFolder, "*.dll"))
                File.Copy(dllFile, Path.Combine(destinationFolder, Path.GetFileName(dllFile)), true);
        }
    }
}
