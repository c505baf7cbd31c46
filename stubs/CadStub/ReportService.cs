// Stand-in for the host's report service (the host is not rebuilt). Started, it registers itself
// in the running-object table (the native Oleaut32 stand-in) under the class id the add-in looks
// up. CreateReport reads an export profile and reports the active drawing's elements: a table per
// dataset, a row per element that has any of the profile's fields, grouped by the view's group
// fields.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using FenroNia.NanoVersionUtils;
using mdsURSLib;
using mdsUnitsLib;

namespace CadStub
{
    public class ReportService : URSApplication
    {
        public static readonly Guid ClassId = new Guid("1D67BE63-FC02-4508-90BD-D8CC0DAAFCF8");

        private uint _registration;

        [DllImport("Oleaut32.dll")]
        private static extern int RegisterActiveObject(IntPtr unknown, ref Guid clsid, uint flags, out uint registration);

        [DllImport("Oleaut32.dll")]
        private static extern int RevokeActiveObject(uint registration, IntPtr reserved);

        public void Start()
        {
            var clsid = ClassId;
            Marshal.ThrowExceptionForHR(RegisterActiveObject(Marshal.GetIUnknownForObject(this), ref clsid, 0, out _registration));
        }

        public void Stop()
        {
            RevokeActiveObject(_registration, IntPtr.Zero);
        }

        /// <summary>
        /// Profile is the export profile's path, or its name in the product's export profile
        /// folders (the user's first).
        /// </summary>
        public object CreateReport(object Profile)
        {
            var drawing = StandInHost.ActiveDrawing;
            var path = (string)Profile;
            if (!File.Exists(path))
            {
                var product = ProductUtils.GetProductName();
                path = new[] { ProductUtils.GetProductUserExportProfilesDirectory(drawing, product), ProductUtils.GetProductMainExportProfilesDirectory(drawing, product) }
                    .Select(folder => Path.Combine(folder, path + ".xml"))
                    .FirstOrDefault(File.Exists) ?? throw new FileNotFoundException("No export profile " + Profile);
            }

            var profile = XDocument.Load(path).Root;
            var report = new XElement("data_exported", new XAttribute("profilename", (string)profile.Attribute("name") ?? string.Empty));
            if (profile.Name == "Report")
            {
                foreach (var dataset in profile.Elements("DatasetProfile").Elements("Dataset"))
                    report.Add(CreateTable(drawing, dataset));
            }
            return new Report(report.ToString());
        }

        private static XElement CreateTable(Drawing drawing, XElement dataset)
        {
            var table = dataset.Element("Table");
            var fields = table.Elements("Fields").Elements("Field")
                .Select(f => (caption: (string)f.Attribute("caption"), data: (string)f.Attribute("data"))).ToList();
            var groupFields = dataset.Elements("View").Elements("GroupFields").Elements("GroupField")
                .OrderBy(g => (int?)g.Attribute("idsort") ?? 0)
                .Select(g => (int)g.Attribute("id")).Where(id => id >= 0 && id < fields.Count)
                .Select(id => fields[id]).ToList();

            var rows = new List<(Dictionary<string, string> values, XElement row)>();
            foreach (Entity entity in drawing.Model)
            {
                if (entity.Element == null)
                    continue;
                foreach (var element in WithSubElements(entity.Element))
                {
                    var values = new Dictionary<string, string>();
                    foreach (parameter p in element.Parameters)
                        values[p.Name] = p.Value;
                    if (!fields.Any(f => values.ContainsKey(f.data)))
                        continue;
                    rows.Add((values, new XElement("row",
                        new XElement("primary", new XElement("key", new XAttribute("object", entity.Handle), new XAttribute("element", element.ElementId))),
                        fields.Select(f => new XElement("field", new XAttribute("name", f.data), new XAttribute("caption", f.caption),
                            values.TryGetValue(f.data, out var value) ? value : string.Empty)))));
                }
            }

            return new XElement("table", new XAttribute("tableId", (string)table.Attribute("caption") ?? string.Empty),
                Group(rows, groupFields));
        }

        private static IEnumerable<XElement> Group(List<(Dictionary<string, string> values, XElement row)> rows,
            List<(string caption, string data)> groupFields)
        {
            if (!groupFields.Any())
                return rows.Select(r => r.row);
            var field = groupFields[0];
            return rows.GroupBy(r => r.values.TryGetValue(field.data, out var value) ? value : string.Empty)
                .Select(g => new XElement("group", new XAttribute("name", field.data), new XAttribute("caption", field.caption),
                    new XAttribute("value", g.Key), Group(g.ToList(), groupFields.Skip(1).ToList())));
        }

        private static IEnumerable<Element> WithSubElements(Element element)
        {
            yield return element;
            foreach (Element sub in element.SubElements)
                foreach (var nested in WithSubElements(sub))
                    yield return nested;
        }

        /// <summary>
        /// The report as the service gives it: its text in the xml property.
        /// </summary>
        public class Report
        {
            public Report(string xml)
            {
                this.xml = xml;
            }

            public string xml { get; }
        }
    }
}
