using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Renrebex.Studio.Platform;

namespace Renrebex.Deployment.ExecutionHistory
{
    /// <summary>
    /// The history window's executions; delete hands the entry to the subscriber.
    /// </summary>
    public class ExecutionHistoryWindowViewModel : ViewModelBase
    {
        public event Action<DataflowExecution> OnRecordDelete;

        public ExecutionHistoryWindowViewModel(IList<DataflowExecution> executions)
        {
            // A copy of the given list: removing an entry here leaves the caller's list alone, and
            // OnRecordDelete is how the owner learns of it.
            this.Executions = new ObservableCollection<DataflowExecution>(executions);
            this.Delete = new DynamicCommand(
                x =>
                {
                    var execution = x as DataflowExecution;
                    if (execution == null)
                    {
                        return;
                    }

                    // Removed from the view before the subscriber is told. Remove compares by
                    // reference, since DataflowExecution does not override Equals.
                    this.Executions.Remove(execution);
                    var handler = this.OnRecordDelete;
                    if (handler != null)
                    {
                        handler(execution);
                    }
                },
                x => true);
        }

        public ObservableCollection<DataflowExecution> Executions { get; private set; }

        public ICommand Delete { get; private set; }
    }
}
