/*
 * Shapes the exported report XML for XmlSerializer: a table holds group and row elements, and a
 * group can nest further groups and rows to any depth. Each row carries fields, whose element text
 * is the value, and a primary list of keys that the converter turns into the row's guid.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FenroNia.Specifications
{
    [System.Serializable]
    public class Table
    {
        [XmlAttribute("tableId")]
        public string TableId { get; set; }

        [XmlElement("group")]
        public List<Group> Groups { get; set; }

        [XmlElement("row")]
        public List<Row> Rows { get; set; }
    }

    [System.Serializable]
    public class Group
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
                        
        [XmlAttribute("caption")]
        public string Caption { get; set; }
        
        [XmlAttribute("value")]
        public string Value { get; set; }

        [XmlElement("group")]
        public List<Group> Groups { get; set; }

        [XmlElement("row")]
        public List<Row> Rows { get; set; }
    }

    [System.Serializable]
    public class Row
    {
        [XmlArray("primary")]
        [XmlArrayItem("key")]
        public List<Key> Primary { get; set; }

        [XmlElement("field")]
        public List<Field> Fields { get; set; }
    }
    
    [System.Serializable]
    public class Field
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
               
        [XmlAttribute("caption")]
        public string Caption { get; set; }
        
        [XmlAttribute("readOnly")]
        public string ReadOnly { get; set; }

        /// <summary>
        /// The element text, not an attribute, is the cell value written to CSV and 5d rows.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }
    
    [System.Serializable]
    public class Key
    {
        [XmlAttribute("object")]
        public string ObjectHandle { get; set; }
        
        /// <summary>
        /// Appended to the handle only when it parses as a positive integer.
        /// </summary>
        [XmlAttribute("element")]
        public string ElementId { get; set; }
    }
}
