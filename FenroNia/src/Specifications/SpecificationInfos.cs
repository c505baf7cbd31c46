/*
 * Wraps a list of SpecificationInfo items serialized as an XML array named Specs.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FenroNia.Specifications
{
    [System.Serializable]
    public class SpecificationInfos
    {
        [XmlArray]
        public List<SpecificationInfo> Specs { get; set; }
    }
}
