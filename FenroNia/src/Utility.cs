/*
 * Late-bound helpers that send a command to a document object and read its "ACADVER" variable,
 * logging failures instead of throwing, plus a CRC32 hash of a string.
 */
using Serilog;
using System;
using System.Security.Cryptography;
using System.Text;

namespace FenroNia
{
    public class Utility
    {
        public static void SendCommand(dynamic doc, string command)
        {
            try
            {
                doc.SendCommand(command);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Send command error");
            }
        }

        /// <summary>
        /// Returns null when reading the variable or converting it to text fails.
        /// </summary>
        public static string GetVersion(dynamic doc)
        {
            try
            {
                var version = doc.GetVariable("ACADVER");

                return version.ToString();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ACADVER failed");
            }

            return null;
        }

        /// <summary>
        /// Encodes the string with code page 1251, hashes it with CRC32 and writes each hash byte
        /// as two uppercase hex digits, giving eight characters.
        /// </summary>
        public static string GetHashStringCrc32(string sourceString)
        {
            var crc32 = new Force.Crc32.Crc32Algorithm();
            var hash = crc32.ComputeHash(Encoding.GetEncoding(1251).GetBytes(sourceString));
            var result = string.Empty;
            foreach (var b in hash)
            {
                result += b.ToString("x2").ToUpper();
            }

            if (result.StartsWith("0x"))
                result = result.Remove(0, 2);

            return result;
        }
    }
}
