using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Renrebex.Deployment.ExecutionHistory
{
    /// <summary>
    /// The execution history, built in code.
    /// </summary>
    public class ExecutionHistoryWindow : Window
    {
        public ExecutionHistoryWindow(ExecutionHistoryWindowViewModel viewModel)
        {
            this.ViewModel = viewModel;
            this.DataContext = viewModel;
            this.Title = "Execution History";
            this.Width = 900;
            this.Height = 400;

            var grid = new GridView();
            AddColumn(grid, "Dataflow", "DataflowName");
            AddColumn(grid, "Project", "ProjectName");
            AddColumn(grid, "Version", "ProjectVersion");
            AddColumn(grid, "Package", "PackagePath");
            AddColumn(grid, "Date", "ExecutionDate");
            AddColumn(grid, "Success", "Success");
            AddColumn(grid, "Parameterization", "ParameterizationUsed");
            var list = new ListView { View = grid, SelectionMode = SelectionMode.Single };
            // Binding paths are plain strings; renaming Executions, Delete or a DataflowExecution
            // property breaks the binding without a compile error.
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Executions"));

            var delete = new Button { Content = "Delete", Width = 75, Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Right };
            delete.SetBinding(Button.CommandProperty, new Binding("Delete"));
            // The parameter is the list's selected item, null when nothing is selected, and the
            // command ignores null.
            delete.SetBinding(Button.CommandParameterProperty, new Binding("SelectedItem") { Source = list });

            var dock = new DockPanel();
            // The button is added before the list because a DockPanel's last child fills the space
            // that remains.
            DockPanel.SetDock(delete, Dock.Bottom);
            dock.Children.Add(delete);
            dock.Children.Add(list);
            this.Content = dock;
        }

        public ExecutionHistoryWindowViewModel ViewModel { get; private set; }

        private static void AddColumn(GridView grid, string header, string path)
        {
            grid.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding(path) });
        }
    }
}
