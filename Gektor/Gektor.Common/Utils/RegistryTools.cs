using System;
using System.IO;
using Microsoft.Win32;
using Serilog;

namespace Gektor.Common.Utils
{
    /// <summary>
    /// Where the estimating program is installed, as its setup records it in the HKLM registry.
    /// </summary>
    public static class RegistryTools
    {
        public const string SERVER_KEY = @"SOFTWARE\Gektor\5D";
        public const string SERVER_PATH_VALUE = "ServerPath";

        /// <summary>
        /// The path of the estimating program's main file; null when it is not registered.
        /// </summary>
        public static string GetServerPathFromRegistry()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(SERVER_KEY))
                {
                    return key?.GetValue(SERVER_PATH_VALUE) as string;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка чтения реестра");
                return null;
            }
        }

        /// <summary>
        /// True when the norm assignment module, the estimating program, is not installed.
        /// </summary>
        public static bool IsAutonomousMode()
        {
            var path = GetServerPathFromRegistry();
            return string.IsNullOrEmpty(path) || !File.Exists(path);
        }
    }
}
