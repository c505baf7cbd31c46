/*
 * Shows a cost summary keyed by string, binding the window to itself so the markup reads Costs,
 * and lets the user copy the summary as tab-separated text.
 */
namespace Nano5dAddIn.Views
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Gektor.Common5d.Costs;

    /// <summary>
    /// Логика взаимодействия для ShowCostsView.xaml
    /// </summary>
    public partial class ShowCostsView : Window
    {
        public ShowCostsView(
            System.Collections.Generic.Dictionary<string, CostInfoCounter<string>> costsSummary)
        {
            this.InitializeComponent();

            this.Costs = costsSummary;

            this.DataContext = this;
        }

        public System.Collections.Generic.Dictionary<string, CostInfoCounter<string>> Costs { get; }

        /// <summary>
        /// Stretches the last grid column over the space left by the other columns and a vertical
        /// scrollbar. Example: a list width of 600, a scrollbar of 17 and other columns of 200 and
        /// 150 give the last column 233.
        /// </summary>
        private void ListView_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            if (sender is ListView listView)
            {
                var totalWidth = listView.ActualWidth - SystemParameters.VerticalScrollBarWidth;
                if (listView.View is GridView gridView)
                {
                    var columnsCount = gridView.Columns.Count - 1;
                    for (var i = 0; i < columnsCount; i++)
                    {
                        totalWidth -= gridView.Columns[i].ActualWidth;
                    }

                    gridView.Columns[columnsCount].Width = totalWidth;
                }
            }
        }

        private void CopyClipButton_Click(object sender, RoutedEventArgs e)
        {
            // One line per entry: key, value and count separated by tabs.
            var textToCopy = string.Join(Environment.NewLine, this.Costs.Select(c => string.Format("{0}\t{1}\t{2}", c.Key, c.Value.Value, c.Value.Count)));

            Clipboard.SetData(DataFormats.UnicodeText, textToCopy);

            MessageBox.Show("Успешно скопировано", this.Title);
        }
    }
}
