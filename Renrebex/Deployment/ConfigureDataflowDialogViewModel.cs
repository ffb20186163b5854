using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Renrebex.Studio.Platform;

namespace Renrebex.Deployment
{
    /// <summary>
    /// The configure dialog's data; no WPF types, so that it runs under Mono.
    /// </summary>
    public class ConfigureDataflowDialogViewModel : ViewModelBase
    {
        public ConfigureDataflowDialogViewModel(Dataflow dataflow, Action<bool?> onAccept)
        {
            this.Configurations = Utils.LoadConfigurations(dataflow.ConfigurationsDirectory);
            this.Configurations.SetConfigurationSelections(dataflow.SelectedConfigurationsParameter);

            var steps = dataflow.ParameterizableProperties
                .GroupBy(p => p.Step)
                .Select(s => new DataflowStepViewModel(s.Key, s.GroupBy(p => p.Operator).Select(o => CreateOperator(s.Key, o))))
                .ToList();
            this.Dataflows = new List<DataflowItemViewModel> { new DataflowItemViewModel(dataflow.DataflowName, steps) };

            this.Accept = new DynamicCommand(x => onAccept(true), x => true);
            this.Cancel = new DynamicCommand(x => onAccept(false), x => true);
        }

        public ConfigurationViewModelCollection Configurations { get; private set; }

        public IEnumerable<DataflowItemViewModel> Dataflows { get; private set; }

        public ICommand Accept { get; private set; }

        public ICommand Cancel { get; private set; }

        private static OperatorViewModel CreateOperator(string step, IGrouping<string, Dataflow.ParameterizableProperty> properties)
        {
            var result = new OperatorViewModel(properties.Key, step);
            foreach (var property in properties)
            {
                result.ParameterizableProperties.Add(new ParameterizablePropertyViewModel(property));
            }
            return result;
        }
    }

    public class DataflowItemViewModel
    {
        public DataflowItemViewModel(string name, IEnumerable<DataflowStepViewModel> steps)
        {
            this.Name = name;
            this.Steps = steps;
        }

        public string Name { get; private set; }

        public IEnumerable<DataflowStepViewModel> Steps { get; private set; }
    }

    public class DataflowStepViewModel
    {
        public DataflowStepViewModel(string name, IEnumerable<OperatorViewModel> operators)
        {
            this.Name = name;
            this.Operators = operators.ToList();
        }

        public string Name { get; private set; }

        public IEnumerable<OperatorViewModel> Operators { get; private set; }
    }
}
