/*
 * Finds specification profiles on disk and turns them into reports through an already running
 * reporting-service COM object. GetAllSpecificationProfiles scans the main and then the user
 * specifications directory. For each XML file it reads the profile names, resolves an export
 * profile file and builds a SpecificationInfo. Those records go to CreateSpecificationReports,
 * which asks the service for a report by profile name, or to CreateSpecificationReportsFor5d,
 * which first writes a tuned temporary copy of the export profile and reports from that. Each
 * report comes back as XML and is deserialized into SpecificationReport, and most failures are
 * logged and yield null or a skipped entry rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using mdsURSLib;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.InteropServices;
using System.Xml;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Gektor.Common.Utils;
using FenroNia.NanoVersionUtils;
using Serilog;

namespace FenroNia.Specifications
{
    /// <summary>
    /// Grouping and sorting settings. Each list serializes as a wrapper element named after the
    /// property, holding one GroupField or SortField element per entry.
    /// </summary>
    [Serializable]
    public class ProfileView
    {
        [XmlArray]
        [XmlArrayItem("GroupField")]
        public List<GroupField> GroupFields { get; set; }

        [XmlArray]
        [XmlArrayItem("SortField")]
        public List<SortField> SortFields { get; set; }
    }

    /// <summary>
    /// One grouping entry whose three values are stored as the XML attributes id, idsort and
    /// direction rather than as child elements.
    /// </summary>
    [Serializable]
    public class GroupField
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("idsort")]
        public string IdSort { get; set; }

        [XmlAttribute("direction")]
        public string Direction { get; set; }
    }

    public class SortField
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("direction")]
        public string Direction { get; set; }
    }

    /// <summary>
    /// Stateless static helpers: every call re-reads the files and re-acquires the COM object, so
    /// nothing is cached between calls.
    /// </summary>
    public class SpecificationsManager
    {
        // Метод для получения активной сущности runtime
        [DllImport("Oleaut32.dll", EntryPoint = "GetActiveObject", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, out IntPtr punk);

        /// <summary>  
        /// Метод для получения URSApplication из мнимого пространства.  
        /// </summary>  
        /// <returns>Application</returns>  
        internal static URSApplication GetURSApplication()
        {
            // Class identifier looked up in the running object table. GetActiveObject only finds
            // an instance that is already running and registered; it does not start one.
            Guid guid = new Guid("1D67BE63-FC02-4508-90BD-D8CC0DAAFCF8");
            IntPtr urs;
            // GetActiveObject returns an HRESULT, and 0 means the object was found in the running
            // object table. Any other code yields null rather than an exception. The returned
            // reference is released once the runtime wrapper holds its own.
            if (GetActiveObject(ref guid, IntPtr.Zero, out urs) == 0)
            {
                var application = (URSApplication)Marshal.GetObjectForIUnknown(urs);
                Marshal.Release(urs);
                return application;
            }
            return null;
        }

        /// <summary>
        /// Получить информацию о всех спецификациях
        /// </summary>
        /// <param name="doc">Текущий документ</param>
        public static List<SpecificationInfo> GetAllSpecificationProfiles(object doc)
        {
            var specProfiles = new List<SpecificationInfo>();
            string productName = ProductUtils.GetProductName();
            // The main directory gates the whole scan: if it resolves to null or empty, the user
            // directory is not looked at either and an empty list is returned.
            string mainSpecDir = ProductUtils.GetProductMainSpecificationsDirectory(doc, productName);
            if (!string.IsNullOrEmpty(mainSpecDir))
            {
                // Only top-level *.xml files are read, in the order GetFiles returns them, which
                // is not sorted.
                string[] specFiles = Directory.GetFiles(mainSpecDir, "*.xml");
                foreach (var specFile in specFiles)
                {
                    var specInfo = SpecInfoFromSpecFilePath(doc, specFile, productName);
                    if (specInfo != null)
                    {
                        specProfiles.Add(specInfo);
                    }
                }
                string userSpecDir = ProductUtils.GetProductUserSpecificationsDirectory(doc, productName);
                // The user directory is optional; Directory.Exists returns false for a missing,
                // null or empty path, so the override pass is simply skipped.
                if (Directory.Exists(userSpecDir))
                {
                    string[] userSpecFiles = Directory.GetFiles(userSpecDir, "*.xml");
                    foreach (var specFile in userSpecFiles)
                    {
                        var specInfo = SpecInfoFromSpecFilePath(doc, specFile, productName);
                        if (specInfo != null)
                        {
                            // A user profile whose file name matches a main one replaces it in
                            // place and keeps its position. For example, main Walls.xml followed
                            // by user Walls.xml leaves a single Walls entry with the user paths;
                            // new names are appended after the main ones.
                            var index = specProfiles.FindIndex(sp => sp.DisplayName == specInfo.DisplayName);
                            if (index >= 0) // если уже был профиль с таким именем, переопределяем его
                                specProfiles[index] = specInfo;
                            else
                                specProfiles.Add(specInfo);
                        }
                    }
                }
            }
            return specProfiles;
        }

       

        /// <summary>
        /// Returns null when the file name is empty, the names cannot be read, or no export profile
        /// file is found, and the caller then drops the file.
        /// </summary>
        private static SpecificationInfo SpecInfoFromSpecFilePath(dynamic doc, string specFilePath, string productName)
        {
            var displayName = Path.GetFileNameWithoutExtension(specFilePath);
            if (string.IsNullOrEmpty(displayName))
            {
                return null;
            }
            
            string profileName;
            string exportProfileName;
            GetProfileNamesFromFile(specFilePath, out profileName, out exportProfileName);
            // GetProfileNamesFromFile already copies profile into exportProfileName when
            // output.profile is absent, so this rejects only files missing both. For example,
            // profile="A" with no output.profile gives "A" for both names.
            if (string.IsNullOrEmpty(exportProfileName) && string.IsNullOrEmpty(profileName))
            {
                return null;
            }

            // Получение пути к профилю экспорта
            string exportProfilePath = GetExportProfilePath(doc, productName, exportProfileName);
            // Covers both outcomes of GetExportProfilePath: an empty string when no file exists
            // and null when the lookup threw.
            if (string.IsNullOrEmpty(exportProfilePath))
            {
                return null;
            }

            var profileInfo = new SpecificationInfo()
            {
                ProfilePath = specFilePath,
                DisplayName = displayName,
                ProfileName = profileName,
                ExportProfileName = exportProfileName,
                ExportProfilePath = exportProfilePath,
                IsLegacyProfile = CheckLegacyProfile(exportProfilePath)
            };
            return profileInfo;
        }

        /// <summary>
        /// Throws when the service is not running. Reports that fail are skipped, so the result can
        /// be shorter than specs and its positions need not match the input.
        /// </summary>
        public static List<SpecificationReport> CreateSpecificationReports(List<SpecificationInfo> specs)
        {
            List<SpecificationReport> specReports = new List<SpecificationReport>();
            var urs = GetURSApplication();
            if (urs == null)
            {
                throw new Exception("Model Studio Unified Reporting Service not found!");
            }
            foreach (var specInfo in specs)
            {
                // Falls back to ProfileName when ExportProfileName is empty; a profile name, not a
                // file path, is handed to the service here.
                var exportProfileName = string.IsNullOrEmpty(specInfo.ExportProfileName) ? specInfo.ProfileName : specInfo.ExportProfileName;
                var report = CreateSpecificationReport(urs, exportProfileName); // Вызов CreateReport
                if (report != null)
                {
                    // The display name comes from the specification file name, which keeps reports
                    // matched to the entries of the profile list.
                    report.DisplayName = specInfo.DisplayName;
                    specReports.Add(report);
                }
            }
            return specReports;
        }
        /// <summary>
        /// Unlike CreateSpecificationReports, a missing service yields an empty list instead of an
        /// exception.
        /// </summary>
        public static List<SpecificationReport> CreateSpecificationReportsFor5d(List<SpecificationInfo> specs)
        {
            List<SpecificationReport> specReports = new List<SpecificationReport>();
            var urs = GetURSApplication();
            if (urs == null)
            {
                return specReports;
            }

            foreach (var specInfo in specs)
            {
                var report = CreateSpecificationReportFor5d(urs, specInfo);
                if (report != null)
                {
                    specReports.Add(report);
                }
            }
            return specReports;
        }

        public static SpecificationReport CreateSpecificationReportFor5d(URSApplication urs, SpecificationInfo specInfo)
        {
            // The export profile name is required because it forms the temporary file name below.
            if (string.IsNullOrEmpty(specInfo.ExportProfileName))
            {
                return null;
            }
            // Fixed name per export profile: "Doors" becomes Doors_5d_tmp.xml in the temp
            // directory, and the file is overwritten on each call.
            string tempFile = Path.Combine(Path.GetTempPath(), specInfo.ExportProfileName + "_5d_tmp.xml");
            try
            {
                // Получить описание профиля экспорта
                var reportProfile = GetReportProfile(specInfo.ExportProfilePath);

                // The export profile is loaded again as an editable XmlDocument. Only the
                // temporary copy receives the changes, and the file on disk stays untouched. The
                // deserialized reportProfile above is attached as is and may be null if its parse
                // failed.
                var profileXml = new XmlDocument();
                profileXml.Load(specInfo.ExportProfilePath);
                TuneXmlProfile(profileXml).Save(tempFile);

                // Вызов CreateReport
                var report = CreateSpecificationReport(urs, tempFile);
                report.DisplayName = specInfo.DisplayName;
                report.ProfileInfo = reportProfile;
                return report;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to create report");
            }
            finally
            {
                // Runs after the return inside try as well as after a caught exception, so the
                // temporary copy is removed either way.
                FileUtils.TryDeleteFile(tempFile);
            }
            return null;
        }

        /// <summary>
        /// Asks the service for a report and deserializes its xml property into
        /// SpecificationReport. Any failure, including deserialization, is logged and gives null.
        /// </summary>
        private static SpecificationReport CreateSpecificationReport(URSApplication urs, string profileName)
        {
            try
            {
                dynamic report = urs.CreateReport(profileName);
                // Resolved at runtime through dynamic binding; a missing member raises a
                // RuntimeBinderException that the catch below logs.
                string xmlResult = report.xml;
                XmlSerializer serializer = new XmlSerializer(typeof(SpecificationReport));
                using (TextReader reader = new StringReader(xmlResult))
                {
                    return serializer.Deserialize(reader) as SpecificationReport;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get specification");
            }
            return null;
        }
        /// <summary>
        /// Deserializes the export profile file into SpecificationReportProfile, returning null
        /// after logging if the file cannot be opened or parsed.
        /// </summary>
        private static SpecificationReportProfile GetReportProfile(string profilePath)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SpecificationReportProfile));
                using (FileStream fileStream = new FileStream(profilePath, FileMode.Open, FileAccess.Read))
                {
                    return serializer.Deserialize(fileStream) as SpecificationReportProfile;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка десериализации профиля " + profilePath);
            }
            return null;
        }

        /// <summary>
        /// Edits the document in place and returns the same instance. It forces identifiers.out="1"
        /// on Report/ReportFormat and aggregated="0" on each Report/DatasetProfile/Dataset/Table.
        /// Missing nodes are skipped without error.
        /// </summary>
        private static XmlDocument TuneXmlProfile(XmlDocument xmlProfile)
        {
            XmlNode root = xmlProfile.SelectSingleNode("Report");
            if (root != null)
            {
                XmlNode reportFormatNode = root.SelectSingleNode("ReportFormat");
                if (reportFormatNode != null)
                {
                    //Enable ability to export column Visible (identifiers.out)
                    var identifiersOutAttributeName = "identifiers.out";
                    XmlAttribute identifiersOutAttribute = reportFormatNode.Attributes[identifiersOutAttributeName];
                    if (identifiersOutAttribute != null)
                    {
                        // Writes only when the value differs, for example "0" becomes "1".
                        if (!string.Equals(identifiersOutAttribute.Value, "1"))
                        {
                            identifiersOutAttribute.Value = "1";
                        }
                    }
                    else
                    {
                        // The attribute is created by the node's own document, as XmlDocument
                        // requires for nodes appended to it, and its value is set after appending.
                        identifiersOutAttribute = reportFormatNode.OwnerDocument.CreateAttribute(identifiersOutAttributeName);
                        reportFormatNode.Attributes.Append(identifiersOutAttribute);
                        identifiersOutAttribute.InnerText = "1";
                    }
                }
                XmlNode datasetProfileNode = root.SelectSingleNode("DatasetProfile");
                if (datasetProfileNode != null)
                {
                    var datasetNodes = datasetProfileNode.SelectNodes("Dataset");
                    foreach (XmlNode datasetNode in datasetNodes)
                    {
                        var node = datasetNode.SelectSingleNode("Table");
                        if (node != null)
                        {
                            //Enable ability to export not aggregated objects (aggregated)
                            var aggregatedAttributeName = "aggregated";
                            XmlAttribute aggregatedAttribute = node.Attributes[aggregatedAttributeName];
                            // Only an existing aggregated attribute is forced to "0"; a Table
                            // without one is left unchanged, unlike identifiers.out, which is
                            // added when missing.
                            if (aggregatedAttribute != null)
                            {
                                if (!string.Equals(aggregatedAttribute.Value, "0"))
                                {
                                    aggregatedAttribute.Value = "0";
                                }
                            }
                        }
                    }
                }
            }
            return xmlProfile;
        }

        /// <summary>
        /// Reads the profile and output.profile attributes of the root SpecificationProfile
        /// element. If loading fails or the root is missing, both outputs stay null.
        /// </summary>
        private static void GetProfileNamesFromFile(string filePath, out string profileName, out string exportProfileName)
        {
            profileName = null;
            exportProfileName = null;
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(filePath);
                var specProfileNode = xmlDoc.SelectSingleNode("SpecificationProfile");
                if (specProfileNode != null)
                {
                    var profileAttribute = specProfileNode.Attributes["profile"]; // Имя профиля спецификации
                    profileName = profileAttribute != null ? profileAttribute.Value : null;
                    var exportProfileAttribute = specProfileNode.Attributes["output.profile"]; // Имя профиля конвертации
                    exportProfileName = exportProfileAttribute != null ? exportProfileAttribute.Value : null;
                    if (string.IsNullOrEmpty(exportProfileName))
                    {
                        exportProfileName = profileName;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to read profile");
            }
        }

        /// <summary>
        /// A profile counts as legacy when its root element is not Report. A file that cannot be
        /// loaded is logged and treated as not legacy.
        /// </summary>
        private static bool CheckLegacyProfile(string exportProfilePath)
        {
            if (string.IsNullOrEmpty(exportProfilePath))
            {
                return false;
            }
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(exportProfilePath);
                return xmlDoc.SelectSingleNode("Report") == null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed To Check Legacy Profile");
            }
            return false;
        }

        /// <summary>
        /// Looks for profileName + ".xml" first in the user export profiles directory and then in
        /// the main one. The user copy wins when both exist.
        /// </summary>
        private static string GetExportProfilePath(object doc, string productName, string profileName)
        {
            try
            {
                var profilePath = Path.Combine(ProductUtils.GetProductUserExportProfilesDirectory(doc, productName), profileName + ".xml");
                if (!File.Exists(profilePath))
                {
                    profilePath = Path.Combine(ProductUtils.GetProductMainExportProfilesDirectory(doc, productName), profileName + ".xml");
                }
                // Returns an empty string when neither file exists; null is reserved for an
                // exception, and callers test both with IsNullOrEmpty.
                return File.Exists(profilePath) ? profilePath : string.Empty;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get export profile path");
            }
            return null;
        }
    }

    /// <summary>
    /// Resolved description of one specification file: its own path and display name, the profile
    /// names it names, and the export profile file they lead to.
    /// </summary>
    public class SpecificationInfo
    {
        public string ProfilePath { get; set; }
        public string ProfileName { get; set; }
        public string DisplayName { get; set; }
        public string ExportProfileName { get; set; }
        public string ExportProfilePath { get; set; }
        public bool IsLegacyProfile { get; set; }
    }
}
