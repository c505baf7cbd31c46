using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Gektor.Common5d.Norms
{
    public enum DocumentStatus
    {
        Normal
    }

    /// <summary>
    /// The 5D norms document: the model's elements with their norms, the levels, the schedules and
    /// the estimate's metadata. It is written and read with XmlSerializer.
    /// </summary>
    [Serializable]
    public class Document
    {
        public string Id { get; set; }

        public DocumentStatus Status { get; set; }

        public string DateTime { get; set; }

        public string CreatingApplication { get; set; }

        public string FileName { get; set; }

        public string NormBase { get; set; }

        public string BaseDate { get; set; }

        public string PriceDate { get; set; }

        public List<string> Sections { get; set; }

        public List<Level> Levels { get; set; }

        public List<Element> Elements { get; set; } = new List<Element>();

        public List<Specifications.Specification> Specifications { get; set; }
    }

    /// <summary>
    /// The estimate's metadata kept in the drawing between exchanges.
    /// </summary>
    [Serializable]
    public class NormsMetaData
    {
        public string DocumentId { get; set; }

        public string NormBase { get; set; }

        public string BaseDate { get; set; }

        public string PriceDate { get; set; }

        public List<string> Sections { get; set; }
    }

    [Serializable]
    public class Level
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Unit { get; set; }
    }

    /// <summary>
    /// One model element. Its id is the object's handle, followed by "#" and the sub-element's id
    /// for a part of the object or an element inside a block.
    /// </summary>
    [Serializable]
    public class Element
    {
        public const string ESTIMATE_NO_PARAMETER_NAME = "Смета №";

        public string Id { get; set; }

        public string ParentId { get; set; }

        public string ParentType { get; set; }

        public string CategoryId { get; set; }

        public string CategoryName { get; set; }

        public string TypeName { get; set; }

        public string LevelId { get; set; }

        public bool IsIgnored { get; set; }

        public bool IsUpdated { get; set; }

        public List<Parameter> Parameters { get; set; }

        public List<Norm> Norms { get; set; } = new List<Norm>();

        public List<string> Colors { get; set; }

        [XmlIgnore]
        public bool HasNorms => Norms?.Any() == true;

        [XmlIgnore]
        public bool HasColors => Colors?.Any() == true;

        [XmlIgnore]
        public bool HasUserParams => Parameters?.Any(p => p.IsUserParameter) == true;

        /// <summary>
        /// The estimate number is the value of the user parameter "Смета №".
        /// </summary>
        [XmlIgnore]
        public string EstimateNo => Parameters?.FirstOrDefault(p => p.IsUserParameter && p.Name == ESTIMATE_NO_PARAMETER_NAME)?.Value;

        [XmlIgnore]
        public bool HasEstimateNo => !string.IsNullOrEmpty(EstimateNo);

        public void SetEstimateNo(string estimateNo)
        {
            Parameters ??= new List<Parameter>();
            Parameters.RemoveAll(p => p.IsUserParameter && p.Name == ESTIMATE_NO_PARAMETER_NAME);
            Parameters.Add(new Parameter
            {
                Name = ESTIMATE_NO_PARAMETER_NAME,
                Value = estimateNo,
                Type = "Text",
                Unit = string.Empty,
                IsUserParameter = true
            });
        }

        public void SetAsIgnoredElement()
        {
            IsIgnored = true;
        }
    }

    [Serializable]
    public class Parameter
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public string Type { get; set; }

        public string Unit { get; set; }

        /// <summary>
        /// Set for the parameters added in the estimate rather than read from the model.
        /// </summary>
        public bool IsUserParameter { get; set; }
    }

    [Serializable]
    public class Norm
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public string NormType { get; set; }

        public string Formula { get; set; }

        public string Volume { get; set; }

        public string Unit { get; set; }

        public List<Correction> Corrections { get; set; }

        public List<Resource> Resources { get; set; }

        [XmlIgnore]
        public bool? HasCorrection => Corrections?.Any();

        [XmlIgnore]
        public bool? HasResources => Resources?.Any();

        /// <summary>
        /// The corrections as "code name", separated by "; ".
        /// </summary>
        public string GetCorrectionString()
        {
            return Corrections == null
                ? string.Empty
                : string.Join("; ", Corrections.Select(c => string.IsNullOrEmpty(c.Name) ? c.Code : $"{c.Code} {c.Name}"));
        }
    }

    [Serializable]
    public class Correction
    {
        public string Code { get; set; }

        public string Name { get; set; }
    }

    [Serializable]
    public class Resource
    {
        public string Code { get; set; }

        public string BaseCode { get; set; }

        public string Name { get; set; }

        public string Unit { get; set; }

        public string Norm { get; set; }

        public string Fnorm { get; set; }

        public bool MustHaveCalculatedValue { get; set; }
    }
}
