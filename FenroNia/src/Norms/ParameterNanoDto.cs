/*
 * XML shape of one parameter: type, precision and read-only flag as integer attributes, and NAME
 * and COMMENT as child elements.
 */
using System;
using System.Xml.Serialization;

namespace FenroNia.Norms
{
    [Serializable]
    public class ParameterNanoDto
    {
        [XmlAttribute("type")]
        public int Type { get; set; }

        [XmlAttribute("precision")]
        public int Precision { get; set; }

        [XmlAttribute("readonly")]
        public int ReadOnly { get; set; }

        [XmlElement("NAME")]
        public string Name { get; set; }

        [XmlElement("COMMENT")]
        public string Comment { get; set; }
    }
}
