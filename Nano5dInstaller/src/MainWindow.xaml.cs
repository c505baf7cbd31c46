/*
 * Lets the user pick an installed CAD version and register an add-in package with it in the
 * machine registry. The constructor scans HKLM for versions within a fixed API range, fills the
 * dictionary the view binds to, and preselects the first entry. Validation errors from bindings
 * are counted to enable or disable the OK button. OK writes the path of the package file in the
 * x64 folder beside the executable under the chosen version's key. The window closes only after a
 * successful write, or on Cancel or Escape.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Gektor.CommonUI.Windows;

namespace Nano5dInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : BaseConverterWindow
    {
        private const string ConfigPath = @"Nanosoft\nanoCAD x64 {0}\Config\";
        private const string AppIniFile = "nApp.ini";

        /// <summary>
        /// Net count of live binding validation errors; OK is enabled only while it is zero.
        /// </summary>
        private int _errorCount;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;
            // Keys are display names of the form "product version", and values are the matching
            // registry paths under HKLM.
            NanoCadVersions = GetNanoCADVersions();
            SelectedVersion = NanoCadVersions.Keys.FirstOrDefault();

            AddHandler(Validation.ErrorEvent, new RoutedEventHandler(OnErrorEvent));
            SourceInitialized += OnInitialized;
            PreviewKeyDown += HandleEsc;
        }

        public System.Collections.Generic.Dictionary<string, string> NanoCadVersions { get; }

        public string SelectedVersion { get; set; }

        private string GetSourceX64Folder()
        {
            return Path.Combine(GetCurrentDirectory(), "x64" );
        }

        private string GetSourceX86Folder()
        {
            return Path.Combine(GetCurrentDirectory(), "x86");
        }

        /// <summary>
        /// Uses the folder of the executing assembly rather than the process working directory, so
        /// the x64 source path follows the installer's own location.
        /// </summary>
        private string GetCurrentDirectory()
        {
            var path = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(path);
        }

        private void OnErrorEvent(object sender, RoutedEventArgs e)
        {
            var validationEvent = e as ValidationErrorEventArgs;
            if (validationEvent != null)
            {
                // Added raises the count and Removed lowers it, so each added error must later be
                // removed before OK is enabled again.
                if (validationEvent.Action == ValidationErrorEventAction.Added)
                    _errorCount++;
                else
                    _errorCount--;
            }
            okButton.IsEnabled = _errorCount == 0;
        }

        private void OnInitialized(object sender, EventArgs e)
        {
            // Runs once the window handle exists and pins both height limits to the current height
            // rounded up, so only the width can be resized.
            MinHeight = MaxHeight = Math.Ceiling(ActualHeight);
        }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SelectedVersion))
            {
                MessageBox.Show(@"Не выбрана версия nanoCAD для настройки", Title);
                return;
            }

            try
            {
                var sourceFolder = GetSourceX64Folder();

                // An unknown SelectedVersion makes the indexer throw, and a registry write without
                // the needed rights also throws. Both land in the catch below, which keeps the
                // window open.
                Write5dToRegistry(NanoCadVersions[SelectedVersion],
                    Path.Combine(sourceFolder, "5DSMETA.package"), true);
                MessageBox.Show(@"Настройка успешно завершена", Title);
            }
            catch (Exception ex)
            {
                MessageBox.Show(@"Ошибка установки файлов адаптации!" + "\n" + ex.Message, Title);
                return;
            }

            Close();
        }

        private System.Collections.Generic.Dictionary<string, string> GetNanoCADVersions()
        {
            var result = new System.Collections.Generic.Dictionary<string, string>();
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Nanosoft", false))
                {
                    if (key != null)
                    {
                        foreach (var productName in key.GetSubKeyNames())
                        {
                            using (RegistryKey productKey = key.OpenSubKey(productName))
                            {
                                if (productKey != null)
                                {
                                    foreach (string productVersion in productKey.GetSubKeyNames())
                                    {
                                        using (RegistryKey versionKey = productKey.OpenSubKey(productVersion))
                                        {
                                            var apiVersion = versionKey?.GetValue("ApiVersion");
                                            // Values that are not strings fail the as-cast and
                                            // TryParse, so those versions are skipped. "2300"
                                            // passes the range check below, while "2400" does not.
                                            if (apiVersion != null && Double.TryParse(apiVersion as string,
                                                NumberStyles.Number, CultureInfo.InvariantCulture, out double version))
                                            {
                                                if (version >= 2200 && version < 2400)
                                                {
                                                    // Names that join into the same display text, such
                                                    // as "A B"+"C" and "A"+"B C", make Add throw. The
                                                    // catch then reports the error and returns the
                                                    // entries gathered so far.
                                                    result.Add(productName + " " + productVersion,
                                                     @"SOFTWARE\Nanosoft\" + productName + @"\" + productVersion);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(@"Ошибка получения данных из реестра " + ex.Message, @"5D Смета", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            return result;
        }

        private bool Write5dToRegistry(string regPath, string packagePath, bool isX64)
        {
            // The key is opened for writing; if the version key is missing, the method returns
            // false without creating anything.
            using (RegistryKey versionKey = Registry.LocalMachine.OpenSubKey(regPath, true))
            {
                if (versionKey != null)
                {
                    // CreateSubKey opens the subkey if it exists or creates it otherwise, so
                    // repeated runs just overwrite the Package value.
                    using (RegistryKey smetaKey = versionKey.CreateSubKey(@"Applications\5D Смета"))
                    {
                        if (smetaKey != null)
                        {
                            smetaKey.SetValue("Package", packagePath);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private RegistryKey GetOrCreateRegistryKey(RegistryKey key, string subKeyName)
        {
            // Tries to open the subkey for writing first and falls back to creating it.
            var result = key.OpenSubKey(subKeyName, true);
            return result ?? key.CreateSubKey(subKeyName);
        }

        private void OnButtonCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
