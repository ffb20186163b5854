using System;
using System.Collections.Generic;
using System.IO;
using Renrebex.Studio.Platform;

namespace Renrebex.Deployment
{
    /// <summary>
    /// A deployment package folder and the dataflows in it: one for each sub-folder named
    /// "project...version...dataflow" that holds its .rpx.
    /// </summary>
    public class DeploymentPackage : ViewModelBase
    {
        private const string DataflowNamePartsSep = "...";

        public event EventHandler<EventArgs> OnOperatorChanged;

        public event EventHandler<EventArgs> OnDataflowChanged;

        private IList<Dataflow> _dataflows;

        public DeploymentPackage(string packagePath)
        {
            PackagePath = packagePath;
            Name = new DirectoryInfo(packagePath).Name;
        }

        public string PackagePath { get; private set; }

        public string Name { get; private set; }

        public IList<Dataflow> Dataflows
        {
            // Loaded on first read and kept; later reads return the same list until Refresh
            // replaces it.
            get { return _dataflows ?? (_dataflows = LoadDataflows()); }
        }

        /// <summary>
        /// Drops the loaded dataflows and reads the folder again.
        /// </summary>
        public void Refresh()
        {
            if (_dataflows != null)
            {
                // The old dataflows are disposed before the folder is read again.
                foreach (var dataflow in _dataflows)
                {
                    dataflow.Dispose();
                }
            }

            _dataflows = LoadDataflows();
            // Raised only after the new list is in place, so bindings that refresh read the
            // reloaded dataflows.
            OnPropertyChanged("Dataflows");
        }

        private IList<Dataflow> LoadDataflows()
        {
            var dataflows = new List<Dataflow>();
            foreach (var folder in Directory.GetDirectories(PackagePath))
            {
                var name = Path.GetFileName(folder);
                // Exactly two "..." separators give three parts, e.g. "Sales...2...Load". A
                // matching folder without a .rpx of the same name is skipped.
                if (name.Split(new[] { DataflowNamePartsSep }, StringSplitOptions.None).Length == 3 &&
                    File.Exists(Path.Combine(folder, name + ".rpx")))
                {
                    var dataflow = new Dataflow(PackagePath, folder);
                    // The handler reads the event when it is raised, so subscribers added after
                    // loading still receive it.
                    dataflow.OnOperatorChanged += (op, ea) => { if (OnOperatorChanged != null) OnOperatorChanged(op, ea); };
                    dataflow.OnDataflowChanged += (df, ea) => { if (OnDataflowChanged != null) OnDataflowChanged(df, ea); };
                    dataflows.Add(dataflow);
                }
            }

            return dataflows;
        }
    }
}
