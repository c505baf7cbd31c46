/*
 * Gathers the failures of a costs import as element ids with messages in three lists and renders
 * them as text; HasErrors and ErrorReport read the same three lists, while NoCostsApplied is a
 * separate flag that neither of them looks at.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Gektor.Common5d.Costs.ErrorHandling
{
    public class CostErrorInfo
    {
        public string ID { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// What went wrong in a costs import, grouped by kind.
    /// </summary>
    public class CostErrorDetails
    {
        public List<CostErrorInfo> NotFoundElements { get; } = new List<CostErrorInfo>();

        public List<CostErrorInfo> ElementsWithoutCosts { get; } = new List<CostErrorInfo>();

        public List<CostErrorInfo> FailedToSetCostParams { get; } = new List<CostErrorInfo>();

        public bool NoCostsApplied { get; set; }

        public bool HasErrors => NotFoundElements.Any() || ElementsWithoutCosts.Any() || FailedToSetCostParams.Any();

        /// <summary>
        /// Each non-empty group under its heading, one element id a line, with its message.
        /// </summary>
        public string ErrorReport()
        {
            var sb = new StringBuilder();
            // Groups appear in this fixed order, and when all three lists are empty the report is
            // an empty string.
            AppendGroup(sb, "Элементы не найдены в модели:", NotFoundElements);
            AppendGroup(sb, "Элементы без сметных показателей (показатели удалены):", ElementsWithoutCosts);
            AppendGroup(sb, "Не удалось установить сметные показатели:", FailedToSetCostParams);
            return sb.ToString();
        }

        private static void AppendGroup(StringBuilder sb, string heading, List<CostErrorInfo> errors)
        {
            if (!errors.Any())
                return;
            sb.AppendLine(heading);
            foreach (var error in errors)
                sb.AppendLine(string.IsNullOrEmpty(error.ErrorMessage) ? error.ID : $"{error.ID}: {error.ErrorMessage}");
        }
    }
}
