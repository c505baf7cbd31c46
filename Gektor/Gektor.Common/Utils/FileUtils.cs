using System;
using System.IO;
using Serilog;

namespace Gektor.Common.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// True when the file is gone afterwards, including when it never existed.
        /// </summary>
        public static bool TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Не удалось удалить файл {Path}", path);
                return false;
            }
        }

        /// <summary>
        /// Deletes the folder with all its contents; true when it is gone afterwards.
        /// </summary>
        public static bool TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Не удалось удалить папку {Path}", path);
                return false;
            }
        }
    }
}
