/*
 * Models the report profile XML: a Report holds datasets, each with a profile table of field
 * definitions and a view. The converter matches a dataset to a report table by caption, takes
 * GetGroupFields for the leading group columns, and reads IsSum and IsGroup to flag columns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace FenroNia.Specifications
{
    [XmlRoot("Report")]
    [System.Serializable]
    public class SpecificationReportProfile
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        public DatasetProfile DatasetProfile { get; set; }
    }

    [System.Serializable]
    public class DatasetProfile
    {
        [XmlElement("Dataset")]
        public List<Dataset> Datasets { get; set; }
    }

    [System.Serializable]
    public class Dataset
    {
        [XmlAttribute("assemblyGrouping")]
        public string AssemblyGrouping { get; set; }

        [XmlAttribute("assemblyFilter")]
        public string AssemblyFilter { get; set; }

        [XmlAttribute("binding")]
        public string Binding { get; set; }

        [XmlAttribute("relationType")]
        public string RelationType { get; set; }

        [XmlAttribute("join")]
        public string Join { get; set; }

        public ProfileTable Table { get; set; }

        public ProfileView View { get; set; }

        /// <summary>
        /// View group fields, ordered by IdSort, hold Id strings that index into Table.Fields; ids
        /// that are not numbers or fall outside the list are dropped. Example: ids "3" and "1" with
        /// three table fields yield only Fields[1]. Returns an empty list when view or table fields
        /// are missing.
        /// </summary>
        public IReadOnlyList<ProfileField> GetGroupFields()
        {
            var grFields = new List<ProfileField>();
            if (View?.GroupFields?.Any() == true && Table?.Fields?.Any() == true)
                foreach (var viewField in View.GroupFields.OrderBy(f => f.IdSort))
                    if (int.TryParse(viewField.Id, out var fieldId) && fieldId >= 0 &&
                        fieldId < Table.Fields.Count)
                        grFields.Add(Table.Fields[fieldId]);
            return grFields;
        }
    }

    [System.Serializable]
    public class ProfileTable
    {
        [XmlAttribute("caption")]
        public string Caption { get; set; }

        [XmlAttribute("filter")]
        public string Filter { get; set; }

        [XmlAttribute("result.filter")]
        public string ResultFilter { get; set; }

        [XmlAttribute("aggregated")]
        public string Aggregated { get; set; }

        [XmlArray]
        [XmlArrayItem("Field")]
        public List<ProfileField> Fields { get; set; }
    }

    [System.Serializable]
    public class ProfileField
    {
        [XmlAttribute("caption")]
        public string Caption { get; set; }

        [XmlAttribute("data")]
        public string Data { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("aggregate")]
        public string Aggregate { get; set; }

        [XmlAttribute("visible")]
        public string Visible { get; set; }

        [XmlAttribute("format")]
        public string Format { get; set; }

        /// <summary>
        /// True for Aggregate codes 1, 2 or 8; a missing or non-numeric Aggregate gives false for
        /// both flags.
        /// </summary>
        public bool IsSum =>
            int.TryParse(Aggregate, out var num) &&
            (num == 1 || num == 2 || num == 8);

        /// <summary>
        /// Code 0 marks a column as grouped.
        /// </summary>
        public bool IsGroup => int.TryParse(Aggregate, out var num) && num == 0;
    }
}
