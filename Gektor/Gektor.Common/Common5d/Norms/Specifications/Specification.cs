using System;
using System.Collections.Generic;

namespace Gektor.Common5d.Norms.Specifications
{
    /// <summary>
    /// A schedule carried in the 5D document: its columns, and rows whose values are joined with
    /// "¦" in column order.
    /// </summary>
    [Serializable]
    public class Specification
    {
        public string Name { get; set; }

        public List<Column> Columns { get; set; }

        public List<Row> Rows { get; set; }
    }

    [Serializable]
    public class Column
    {
        public string Number { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string Unit { get; set; }

        public string Width { get; set; }

        public string Group { get; set; }

        public string Sum { get; set; }

        public string Hidden { get; set; }

        public string Header { get; set; }
    }

    [Serializable]
    public class Row
    {
        public string Number { get; set; }

        public string Value { get; set; }
    }
}
