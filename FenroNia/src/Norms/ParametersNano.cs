/*
 * Root PARAMETERS element whose repeated PARAMETER children deserialize into a list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FenroNia.Norms
{
    [Serializable]
    [XmlRoot("PARAMETERS")]
    public class ParametersNano
    {
        [XmlElement("PARAMETER")]
        public List<ParameterNanoDto> Parameters { get; set; }
    }
}
