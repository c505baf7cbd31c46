using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Gektor.Common5d.Costs
{
    public enum CostType
    {
        Number,
        Text
    }

    public enum CostsUpdateMode
    {
        /// <summary>
        /// The costs of the matched elements are replaced.
        /// </summary>
        Replace,

        /// <summary>
        /// The incoming costs are joined with the stored ones.
        /// </summary>
        Union,

        /// <summary>
        /// All costs in the model are removed before the import.
        /// </summary>
        Clean
    }

    /// <summary>
    /// The estimate costs of a model, as the estimating program exports them.
    /// </summary>
    [Serializable]
    [XmlRoot("Constructions")]
    public class Constructions
    {
        [XmlElement("Construction")]
        public List<Construction> ConstructionsList { get; set; } = new List<Construction>();
    }

    /// <summary>
    /// The costs of one model element; Id is the element's handle.
    /// </summary>
    [Serializable]
    public class Construction
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlElement("Cost")]
        public List<Cost> Costs { get; set; } = new List<Cost>();

        /// <summary>
        /// The costs of the left side, with those of the right side whose names it lacks.
        /// </summary>
        public static Construction operator +(Construction left, Construction right)
        {
            var names = left.Costs.Select(c => c.Name).ToHashSet();
            return new Construction
            {
                Id = left.Id,
                Costs = left.Costs.Concat(right.Costs.Where(c => !names.Contains(c.Name))).ToList()
            };
        }
    }

    [Serializable]
    public class Cost
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string DisplayName { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

        [XmlAttribute]
        public CostType Type { get; set; }

        /// <summary>
        /// The value as a number, with a point or a comma as the decimal separator; 0 when it is
        /// not a number.
        /// </summary>
        public double GetDoubleValue()
        {
            var text = (Value ?? string.Empty).Replace(" ", string.Empty).Replace(',', '.');
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }
    }

    /// <summary>
    /// A summary value with the number of costs it was made from.
    /// </summary>
    public class CostInfoCounter<T>
    {
        public CostInfoCounter(T value, int count)
        {
            Value = value;
            Count = count;
        }

        public T Value { get; set; }

        public int Count { get; set; }
    }
}
