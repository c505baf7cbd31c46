/*
 * Tests for the installer writers, each run in a private temp folder. xUnit builds a new class
 * instance per test, so the constructor and Dispose give every test a fresh folder and delete it
 * afterwards. IniWriter.WriteNanoIni is checked on new and existing ini files, always read and
 * written in code page 1251 because the add-in path is Cyrillic. ConfigWriter is checked for which
 * files it copies into the config and bin folders, and for doing nothing when the source is
 * missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Nano5dInstaller;
using Xunit;

namespace Installer.Tests
{
    public class WritersTests : IDisposable
    {
        private const string Header = @"[\NetModules]";
        private const string AddIn = @"C:\Программы\5D Смета\Nano5dAddIn.dll";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "nano5d-installer-" + Guid.NewGuid().ToString("N"));
        private readonly Encoding _cp1251 = Encoding.GetEncoding(1251);

        public WritersTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// With no lines the ini does not exist beforehand, so WriteNanoIni takes its create path.
        /// </summary>
        private string[] WriteIni(params string[] lines)
        {
            var ini = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".ini");
            if (lines.Any())
                File.WriteAllLines(ini, lines, _cp1251);
            IniWriter.WriteNanoIni(ini, AddIn);
            return File.ReadAllLines(ini, _cp1251);
        }

        [Fact]
        public void WriteNanoIni_CreatesTheFileInCodePage1251()
        {
            var ini = Path.Combine(_folder, "new.ini");

            IniWriter.WriteNanoIni(ini, AddIn);

            // Exact bytes: header, then path, each followed by Environment.NewLine, with no
            // byte-order mark.
            Assert.Equal(_cp1251.GetBytes(Header + Environment.NewLine + AddIn + Environment.NewLine), File.ReadAllBytes(ini));
        }

        [Fact]
        public void WriteNanoIni_AddsThePathToTheSectionOnce()
        {
            // In an existing section the path goes right after the header, ahead of older entries.
            Assert.Equal(new[] { "[Other]", "x=1", Header, AddIn, @"C:\a.dll" }, WriteIni("[Other]", "x=1", Header, @"C:\a.dll"));
            // A missing section is appended at the end of the file.
            Assert.Equal(new[] { "[Other]", "x=1", Header, AddIn }, WriteIni("[Other]", "x=1"));
            // The path already present in upper case is not added again, so the match ignores
            // case.
            Assert.Equal(new[] { Header, AddIn.ToUpperInvariant() }, WriteIni(Header, AddIn.ToUpperInvariant()));
        }

        [Fact]
        public void ConfigWriter_CopiesTheAdaptationAndTheAssemblies()
        {
            var source = Path.Combine(_folder, "x64");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            // Each file holds its own name, and readme.txt and sub/inner.dll act as files that
            // must not be copied.
            foreach (var name in new[] { "5dSmeta.cfg", "5dSmeta.cuix", ConfigWriter.PackageFileName, "5dSmetaIconCollection.dll", "FenroNia.dll", "readme.txt", @"sub/inner.dll" })
                File.WriteAllText(Path.Combine(source, name), name);
            var config = Path.Combine(_folder, "config");
            var bin = Path.Combine(_folder, "bin");

            ConfigWriter.WriteConfig(source, config);
            ConfigWriter.WriteBin(source, bin);

            Assert.Equal(new[] { ConfigWriter.PackageFileName, "5dSmeta.cfg", "5dSmeta.cuix", "5dSmetaIconCollection.dll" },
                Directory.GetFiles(config).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("5dSmeta.cuix", File.ReadAllText(Path.Combine(config, "5dSmeta.cuix")));
            // Bin gets only the top-level DLLs, so sub/inner.dll stays behind.
            Assert.Equal(new[] { "5dSmetaIconCollection.dll", "FenroNia.dll" }, Directory.GetFiles(bin).Select(Path.GetFileName).OrderBy(n => n));

            // A missing source neither throws nor creates the destination folder.
            ConfigWriter.WriteConfig(Path.Combine(_folder, "missing"), Path.Combine(_folder, "none"));
            ConfigWriter.WriteBin(Path.Combine(_folder, "missing"), Path.Combine(_folder, "none"));
            Assert.False(Directory.Exists(Path.Combine(_folder, "none")));
        }
    }
}
