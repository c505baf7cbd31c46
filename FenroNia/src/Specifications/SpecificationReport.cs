/*
 * Maps the "data_exported" XML root with its profilename attribute and table elements; DisplayName
 * and ProfileInfo are skipped by XmlSerializer and stay unset until assigned.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FenroNia.Specifications
{
    [XmlRoot("data_exported")]
    [System.Serializable]
    public class SpecificationReport
    {
        [XmlIgnore]
        public string DisplayName { get; set; }

        [XmlAttribute("profilename")]
        public string ProfileName { get; set; }

        [XmlElement("table")]
        public List<Table> Tables { get; set; }

        [XmlIgnore]
        public SpecificationReportProfile ProfileInfo { get; set; }
    }
}
