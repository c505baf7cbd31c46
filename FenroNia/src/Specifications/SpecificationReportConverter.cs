/*
 * Turns a deserialized specification report into either one CSV text or a list of Specification
 * objects, one per table that has a row with fields. Both paths take a table's columns from its
 * first row and write grouped rows depth first before the table's own rows. The 5d path also
 * matches each table to a profile dataset by caption to add group columns, sum and group flags and
 * a trailing Guid column, and builds each row value in that column order. CreateRow5d reads the
 * parametric id set from a static field, so rows can only be built after
 * SpecificationReportToSpecifications5d has stored it.
 */
using Gektor.Common5d.Norms.Specifications;
using FenroNia.Common;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FenroNia.Specifications
{
    public class SpecificationReportConverter
    {
        private const string CsvSeparator = ";";
        private const string Separator5d = "¦";
        private const char GuidSeparator = '#';

        /// <summary>
        /// Replaced on each call of SpecificationReportToSpecifications5d; being static, it holds
        /// the set from the latest call.
        /// </summary>
        private static HashSet<string> _parametricElementIds;

        /// <summary>
        /// Each table gives a header line of quoted captions, then its grouped rows, then its
        /// table-level rows; tables without a row with fields are left out. Group captions and
        /// values are not written, only row fields.
        /// </summary>
        public static string SpecificationReportToCsv(SpecificationReport spec)
        {
            if (spec?.Tables == null)
                return null;
            var csv = new StringBuilder();
            foreach (var table in spec.Tables)
            {
                var columns = GetColumnNames(table);
                if (!columns.Any())
                    continue;
                
                csv.AppendLine(string.Join(CsvSeparator, columns));
                
                if (table.Groups?.Any() == true)
                    foreach (var group in table.Groups)
                        AppendGroupCsv(ref csv, group);
                
                if (table.Rows?.Any() == true)
                    foreach (var row in table.Rows)
                        AppendRowCsv(ref csv, row);
            }

            // Runs once after all tables, so a caption such as "m²" comes out as "m2".
            csv = csv.Replace("²", "2").Replace("³", "3");
            
            return csv.ToString();
        }

        /// <summary>
        /// Tables whose first row has no fields are skipped, so the list can be shorter than
        /// Tables; null comes back when the report or its tables are null.
        /// </summary>
        public static List<Gektor.Common5d.Norms.Specifications.Specification> SpecificationReportToSpecifications5d(
            SpecificationReport spec, HashSet<string> parametricElementIds)
        {
            if (spec?.Tables == null)
                return null;
            // Must be stored before Get5dRows runs, because CreateRow5d reads it for every row.
            _parametricElementIds = parametricElementIds;

            var spec5ds = new List<Gektor.Common5d.Norms.Specifications.Specification>();

            // With no profile the list is empty, so every table gets no group columns and no sum
            // or group flags.
            var datasets = spec.ProfileInfo?.DatasetProfile?.Datasets ?? new List<Dataset>();

            foreach (var table in spec.Tables)
            {
                var dataset = datasets.FirstOrDefault(d => string.Equals(d.Table.Caption, table.TableId, System.StringComparison.InvariantCultureIgnoreCase));

                // With DisplayName "Walls" and matched caption "Doors" the name becomes "Walls
                // (Doors)"; unmatched tables keep the plain display name.
                var specName = spec.DisplayName;
                if (dataset?.Table != null)
                {
                    specName += " (" + dataset.Table.Caption + ")";
                }

                var spec5d = new Gektor.Common5d.Norms.Specifications.Specification
                {
                    Name = specName
                };

                // The same group fields feed both columns and rows, so each row's leading group
                // values line up with the leading group columns.
                var groupFields = dataset?.GetGroupFields();
                spec5d.Columns = Get5dColumns(table, dataset?.Table, groupFields);
                if (!spec5d.Columns.Any())
                    continue;
                spec5d.Rows = Get5dRows(table, groupFields);
                
                spec5ds.Add(spec5d);
            }
            
            return spec5ds;
        }

        public static bool IsValidSpecificationReport(SpecificationReport spec)
        {
            if (spec?.Tables == null)
                return false;
            // Uses the same first-row test that decides whether a table is converted.
            return spec.Tables.Any(t => GetColumnCount(t) > 0);
        }
        
        /// <summary>
        /// Sub-groups are written before this group's own rows, the same order CreateGroup5d uses.
        /// </summary>
        private static void AppendGroupCsv(ref StringBuilder sb, Group gr)
        {
            if (gr.Groups?.Any() == true)
                foreach (var subGroup in gr.Groups)
                    AppendGroupCsv(ref sb, subGroup);

            if (gr.Rows?.Any() == true)
                foreach (var row in gr.Rows)
                    AppendRowCsv(ref sb, row);
        }

        /// <summary>
        /// Returns this group's rows and its sub-groups' rows, each prefixed with the values of the
        /// groups on the path down to it. When group fields are given, this group's Value is
        /// appended even if its caption matches no field, which is only logged. rowIndex is shared
        /// by reference so numbering runs on across sibling groups.
        /// </summary>
        private static List<Gektor.Common5d.Norms.Specifications.Row> CreateGroup5d(
            Group gr, IReadOnlyList<ProfileField> groupFields, ref List<string> groupFieldValues, ref int rowIndex)
        {
            var rows5d = new List<Gektor.Common5d.Norms.Specifications.Row>();

            if (groupFields != null && groupFields.Any())
            {
                var field = groupFields.FirstOrDefault(f =>
                    string.Equals(f.Caption, gr.Caption, System.StringComparison.InvariantCultureIgnoreCase));
                if (field == null)
                    Log.Error("Something wrong in specification profiile: Group field " + gr.Caption + " not found");

                groupFieldValues.Add(gr.Value);
            }

            if (gr.Groups?.Any() == true)
                foreach (var group in gr.Groups)
                {
                    // Each sub-group works on its own copy of the path, so values it adds do not
                    // reach its siblings or this group's rows.
                    var subGrFldVals = new List<string>();
                    subGrFldVals.AddRange(groupFieldValues);
                    rows5d.AddRange(CreateGroup5d(group, groupFields, ref subGrFldVals, ref rowIndex));
                }

            if (gr.Rows?.Any() == true)
            {
                // With two group fields, a row one group deep has one path value; this is logged
                // and the row is still built with that single leading value.
                if (groupFields != null && groupFields.Count != groupFieldValues.Count)
                    Log.Error("Something wrong in specification profiile: Group fields count mismatch groups count.");
                foreach (var row in gr.Rows)
                    rows5d.Add(CreateRow5d(row, groupFieldValues, rowIndex++));
            }

            return rows5d;
        }

        private static void AppendRowCsv(ref StringBuilder sb, Row row)
        {
            // Rows with no fields add no line; a null value gives an empty quoted cell.
            if (row.Fields == null)
                return;
            // Values are wrapped in quotes, and embedded quotes are doubled.
            var str = row.Fields.Select(f => "\"" + f.Value?.Replace("\"", "\"\"") + "\"");
            if (str.Any())
                sb.AppendLine(string.Join(CsvSeparator, str));
        }

        /// <summary>
        /// Values are joined with '¦' as group path values, field values, then guid, matching the
        /// column order from Get5dColumns.
        /// </summary>
        private static Gektor.Common5d.Norms.Specifications.Row CreateRow5d(
            Row row, List<string> groupFieldValues, int rowIndex)
        {
            var rowValues = new List<string>();

            if (groupFieldValues != null && groupFieldValues.Any())
                rowValues.AddRange(groupFieldValues);

            var guid = PrimaryToGuid(row.Primary);
            // When the whole guid string is in the set, only the text before the first '#' is
            // kept: "A1#5" becomes "A1".
            if (_parametricElementIds.Contains(guid))
                guid = guid.Split(GuidSeparator).First();

            rowValues.AddRange(row.Fields.Select(f => f.Value));
            rowValues.Add(guid);

            return new Gektor.Common5d.Norms.Specifications.Row()
            {
                Number = rowIndex.ToString(),
                Value = string.Join(Separator5d, rowValues)
            };
        }

        /// <summary>
        /// Each key gives its object handle plus '#' and the element id when that id parses as a
        /// positive integer, and keys are joined by commas: (A1, "5") and (B2, "0") give "A1#5,B2".
        /// A null list gives an empty string.
        /// </summary>
        private static string PrimaryToGuid(List<Key> primary)
        {
            if (primary == null)
                return string.Empty;
            var keys = primary.Select(k =>
                k.ObjectHandle + (int.TryParse(k.ElementId, out var ei) && ei > 0
                    ? string.Format("{0}{1}", GuidSeparator, k.ElementId)
                    : string.Empty));
            return string.Join(",", keys);
        }

        private static int GetColumnCount(Table table)
        {
            var firstRow = GetFirstRow(table);
            if (firstRow?.Fields != null)
                return firstRow.Fields.Count;

            return 0;
        }

        private static List<string> GetColumnNames(Table table)
        {
            var firstRow = GetFirstRow(table);
            if (firstRow?.Fields != null)
                return firstRow.Fields.Select(f => "\"" + f.Caption + "\"").ToList();

            return new List<string>();
        }

        /// <summary>
        /// Columns are one hidden header column per group field, one per first-row field, then
        /// Guid, numbered from 1. Example: two group fields and three row fields give columns 1–2
        /// with Group "1" and "2", columns 3–5 for fields, and column 6 for Guid.
        /// </summary>
        private static List<Gektor.Common5d.Norms.Specifications.Column> Get5dColumns(
            Table table, ProfileTable profileTable, IReadOnlyList<ProfileField> groupFields)
        {
            var columns = new List<Gektor.Common5d.Norms.Specifications.Column>();

            var firstRow = GetFirstRow(table);
            if (firstRow?.Fields == null || !firstRow.Fields.Any())
                return columns;

            var groupNumber = 0;
            var columnNumber = 0;

            if (groupFields != null && groupFields.Any())
                foreach (var groupField in groupFields)
                {
                    columns.Add(new Gektor.Common5d.Norms.Specifications.Column
                    {
                        Number = (++columnNumber).ToString(),
                        Name = groupField.Caption,
                        Type = "Text",
                        Unit = string.Empty,
                        Width = "100",
                        Group = (++groupNumber).ToString(),
                        Hidden = "1",
                        Header = "1"
                    });
                }

            var tabFields = profileTable?.Fields;

            for (var i = 0; i < firstRow.Fields.Count; i++)
            {
                var field = firstRow.Fields[i];
                var columnName = field.Caption;
                var columnUnit = UnitUtils.GetUnitsFromName(field.Caption);
                var columnType = UnitUtils.ConvertStringToUnitType(columnUnit);

                var col = new Gektor.Common5d.Norms.Specifications.Column
                {
                    Number = (++columnNumber).ToString(),
                    Name = columnName,
                    Type = columnType,
                    Unit = columnUnit,
                    Width = string.Empty
                };

                // Flags come from the profile field with the same caption, ignoring case; a field
                // with no match gets neither Sum nor Group.
                var tabField =
                    tabFields?.FirstOrDefault(f =>
                        string.Equals(f.Caption, field.Caption, System.StringComparison.InvariantCultureIgnoreCase));
                if (tabField != null)
                {
                    if (tabField.IsSum)
                        col.Sum = "1";
                    if (tabField.IsGroup)
                        col.Group = (++groupNumber).ToString();
                }

                columns.Add(col);
            }

            columns.Add(new Gektor.Common5d.Norms.Specifications.Column
            {
                Number = (++columnNumber).ToString(),
                Name = "Guid",
                Type = "Guid",
                Width = "100"
            });
            return columns;
        }

        private static List<Gektor.Common5d.Norms.Specifications.Row> Get5dRows(
            Table table, IReadOnlyList<ProfileField> groupFields)
        {
            // Rows are numbered from 0 in output order: two groups with two and three rows give
            // "0" to "4", and the first table-level row gets "5".
            var rows = new List<Gektor.Common5d.Norms.Specifications.Row>();

            var rowIndex = 0;
            if (table.Groups?.Any() == true)
                foreach (var group in table.Groups)
                {
                    var groupFieldValues = new List<string>();
                    rows.AddRange(CreateGroup5d(group, groupFields, ref groupFieldValues, ref rowIndex));
                }

            // Table-level rows are numbered after all grouped rows and carry an empty value for
            // each group column.
            if (table.Rows?.Any() == true)
                foreach (var row in table.Rows)
                    rows.Add(CreateRow5d(row, groupFields?.Select(f => string.Empty).ToList(), rowIndex++));

            return rows;
        }

        /// <summary>
        /// Searches along first children only: the table's first row, else the first row reachable
        /// through its first group, so a row in a later group is not reached when the first group
        /// is empty.
        /// </summary>
        private static Row GetFirstRow(Table table)
        {
            var firstRow = table.Rows?.FirstOrDefault();
            if (firstRow != null)
                return firstRow;

            var firstGr = table.Groups?.FirstOrDefault();
            if (firstGr != null)
                return GetFirstRow(firstGr);

            return null;
        }

        private static Row GetFirstRow(Group gr)
        {
            var firstRow = gr.Rows?.FirstOrDefault();
            if (firstRow != null)
                return firstRow;

            var firstGr = gr.Groups?.FirstOrDefault();
            if (firstGr != null)
                return GetFirstRow(firstGr);

            return null;
        }
    }
}
