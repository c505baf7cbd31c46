/*
 * Registers an add-in path under a fixed section header in an ini file that is read and written as
 * code page 1251. An existing file is edited in memory and then rewritten whole. A missing file is
 * created holding just the header and the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Nano5dInstaller
{
    public class IniWriter
    {
        private const string AppIniHeader = @"[\NetModules]";

        public static void WriteNanoIni(string appIniFile, string addinFilePath)
        {
            var sectionLines = new[] { AppIniHeader, addinFilePath };
            if (File.Exists(appIniFile))
            {
                var iniLines = File.ReadAllLines(appIniFile, Encoding.GetEncoding(1251)).ToList();
                var index = GetAppIniHeaderIndex(iniLines);
                if (index >= 0)
                {
                    // The search ignores case and runs from the header line to the end of the
                    // file. If the path is already present, nothing is added; otherwise it is
                    // inserted straight after the header.
                    if (iniLines.FindIndex(index, line => string.Equals(line, addinFilePath, StringComparison.CurrentCultureIgnoreCase)) < 0)
                        iniLines.Insert(index + 1, addinFilePath);
                }
                else
                {
                    iniLines.AddRange(sectionLines);
                }

                File.WriteAllLines(appIniFile, iniLines, Encoding.GetEncoding(1251));
            }
            else
            {
                File.WriteAllLines(appIniFile, sectionLines, Encoding.GetEncoding(1251));
            }
        }

        private static int GetAppIniHeaderIndex(List<string> iniLines)
        {
            for (var i = 0; i < iniLines.Count; i++)
            {
                // Leading whitespace is trimmed and only the start of the line is compared, so a
                // line with text after the header still matches.
                if (iniLines[i].Trim().StartsWith(AppIniHeader))
                    return i;
            }
            return -1;
        }
    }
}
