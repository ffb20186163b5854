/*
 * Drives a tree of package folders and their dataflows, letting the user add, remove and reorder
 * folders, pick a dataflow, run or parameterize it, and view run history. Folder paths load from
 * application settings at construction, and each add, remove or move is written back through
 * PackagePathUtils. Every command property builds a new DynamicCommand on each read, so selection
 * changes raise notifications for the dependent commands to make bindings fetch fresh ones and
 * re-check whether they can run.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Renrebex.Deployment.ExecutionHistory;
using Renrebex.Deployment.Properties;
using Renrebex.Studio.Platform;

#endregion

namespace Renrebex.Deployment
{
    public class DeploymentDataflowSelectionViewModel : ViewModelBase
    {
        /// <summary>
        /// Any tree node can be stored here; SelectedDataflow and GetCurrentPackageIndex use
        /// as-casts, so a node of another type reads as null or -1.
        /// </summary>
        private object selectedItem;

        public DeploymentDataflowSelectionViewModel(ApplicationMode appMode)
        {
            ApplicationMode = appMode;

            PackagesDirectoryCollection = new ObservableCollection<PackagesDirectory>();
            // Attached before the saved folders are added below, so each loaded folder also gets
            // its change events hooked and is expanded.
            PackagesDirectoryCollection.CollectionChanged += PackagesDirectoryCollection_CollectionChanged;

            // When the flag is set, the stored settings are upgraded once, then the flag is
            // cleared and saved so later starts skip this step.
            if (Renrebex.Deployment.Properties.Settings.Default.UpgradeRequired)
            {
                Renrebex.Deployment.Properties.Settings.Default.Upgrade();
                Renrebex.Deployment.Properties.Settings.Default.UpgradeRequired = false;
                Renrebex.Deployment.Properties.Settings.Default.Save();
            }

            if (Renrebex.Deployment.Properties.Settings.Default.RecentPackageList != null)
            {	
                // A copy is taken, so later changes made to the recent list through
                // PackagePathUtils are not seen here; with no saved list the property stays null.
                RecentPackagePaths = new List<string>(Renrebex.Deployment.Properties.Settings.Default.RecentPackageList.Cast<string>());
            }

            if (Renrebex.Deployment.Properties.Settings.Default.PackageList != null)
            {
                foreach (string path in Renrebex.Deployment.Properties.Settings.Default.PackageList)
                {
                    PackagesDirectoryCollection.Add(new PackagesDirectory(path));
                }
            }
        }

        public ApplicationMode ApplicationMode { get; private set; }

        public Dataflow SelectedDataflow
        {
            get
            {
                // Null whenever the selection is not a Dataflow, e.g. when a folder node is
                // selected.
                return this.SelectedItem as Dataflow;
            }
        }

        public object SelectedItem
        {
            get
            { return selectedItem; }
            set
            {
                // The notifications below cover each property and command whose value or
                // CanExecute depends on the selection; a new selection-dependent command needs its
                // name added here.
                selectedItem = value;
                OnPropertyChanged("SelectedItem");
                OnPropertyChanged("SelectedDataflow");
                OnPropertyChanged("Accept");

                OnPropertyChanged("ExecuteDataflow");
                OnPropertyChanged("ParameterizeDataflow");
                OnPropertyChanged("RemovePath");
                this.FireMoveCommandPropertyChanges();
            }
        }

        public ObservableCollection<PackagesDirectory> PackagesDirectoryCollection { get; private set; }

        public IEnumerable<string> RecentPackagePaths { get; private set; }

        public bool IsPackagesDirectoryCollectionEmpty
        {
            // Raised from the CollectionChanged handler, since the count itself raises no property
            // change here.
            get { return PackagesDirectoryCollection.Count == 0; }
        }

        public bool SupportsDataflowExecution
        {
            get
            {
                return this.ApplicationMode == ApplicationMode.Standalone;
            }
        }

        public ICommand Accept
        {
            get
            {
                // Enabled when a dataflow is selected and has at least one write operator; in
                // standalone mode any selected dataflow qualifies. Running it calls
                // OnAccept(true).
                return new DynamicCommand(
                    x =>
                    {
                        OnAccept(true);
                    },
                    x => this.SelectedDataflow != null && (this.SelectedDataflow.WriteOperators.Count > 0 || this.ApplicationMode == ApplicationMode.Standalone));
            }
        }

        public ICommand AddPath
        {
            get
            {
                return new DynamicCommand(
                    x =>
                    {
                        // The parameter's string form is used as given, so a duplicate is only
                        // found when it matches an existing DirectoryPath exactly, including
                        // letter case.
                        string path = x.ToString();

                        var pathCheck = this.PackagesDirectoryCollection.FirstOrDefault(pd => pd.DirectoryPath == path);
                        if (pathCheck != null)
                        {
                            MessageBox.Show("The folder location has already been added.", "Add Folder", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }                        
                        
                        // Checked after the duplicate test, so a listed folder that no longer
                        // exists still reports as already added.
                        if (!Directory.Exists(path))
                        {
                            MessageBox.Show("The folder location cannot be found.", "Add Folder", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // Triggers the CollectionChanged handler, which hooks events, expands the
                        // node and raises IsPackagesDirectoryCollectionEmpty.
                        PackagesDirectoryCollection.Add(new PackagesDirectory(path));

                        if (!PackagePathUtils.ContainsPackagePath(path))
                        {
                            PackagePathUtils.AddPackagePath(path);
                        }

                        // Only new entries reach the recent list; a path already in it is not
                        // moved to the front, since AddRecentPackagePath is the call that
                        // reorders.
                        if (!PackagePathUtils.ContainsRecentPackagePath(path))
                        {
                            PackagePathUtils.AddRecentPackagePath(path);
                        }

                        // A new last folder changes whether the selected folder can move down.
                        FireMoveCommandPropertyChanges();
                    },
                    x => true);
            }
        }

        public ICommand RemovePath
        {
            get
            {
                return new DynamicCommand(
                    x =>
                    {
                        // Only a selected folder can be removed; with a dataflow selected the
                        // CanExecute below disables the command.
                        var packageDirectory = this.SelectedItem as PackagesDirectory;
                        if (packageDirectory != null)
                        {
                            PackagesDirectoryCollection.Remove(packageDirectory);

                            // Only the saved package list is updated; the path stays in the recent
                            // list.
                            if (PackagePathUtils.ContainsPackagePath(packageDirectory.DirectoryPath))
                            {
                                PackagePathUtils.RemovePackagePath(packageDirectory.DirectoryPath);
                            }
                        }
                    },
                    x => this.SelectedItem is PackagesDirectory);
            }
        }

        public ICommand MoveUp
        {
            get
            {
                return new DynamicCommand(x => this.MovePackagePath(-1), x => this.CanMovePackagePath(-1));
            }
        }

        public ICommand MoveDown
        {
            get
            {
                return new DynamicCommand(x => this.MovePackagePath(1), x => this.CanMovePackagePath(1));
            }
        }

        public ICommand ExecuteDataflow
        {
            get
            {
                return new DynamicCommand(
                    x =>
                    {
                        // Execute can report failure as false or by throwing; both end in an error
                        // box, the former showing the dataflow's LastError.
                        if (this.SelectedDataflow != null)
                        {
                            try
                            {
                                var isSuccess = this.SelectedDataflow.Execute();

                                if (isSuccess)
                                {
                                    MessageBox.Show("The dataflow run succeeded", "Dataflow Run", MessageBoxButton.OK, MessageBoxImage.None);
                                }
                                else
                                {
                                    MessageBox.Show(string.Format("The dataflow run failed: {0}", this.SelectedDataflow.LastError), "Dataflow Run", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            }
                            catch (Exception exception)
                            {
                                MessageBox.Show(string.Format("An error occurred running the dataflow: {0}", exception.Message), "Dataflow Run", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    },
                    x => this.SelectedDataflow != null);
            }
        }

        public ICommand ParameterizeDataflow
        {
            get
            {
                return new DynamicCommand(
                    x =>
                    {
                        if (this.SelectedDataflow != null)
                        {
                            // Declared before assignment so the lambda can capture the window and
                            // set its DialogResult, which closes the window opened by ShowDialog.
                            ConfigureDataflowWindow cdw = null;
                            cdw = new ConfigureDataflowWindow(new ConfigureDataflowDialogViewModel(this.SelectedDataflow, result => { cdw.DialogResult = result; }));
                            cdw.ShowDialog();

                            // The dataflow changes only when the dialog returned true; false or no
                            // result leaves it as is.
                            if (cdw.DialogResult.GetValueOrDefault() && cdw.DialogResult.HasValue)
                            {
                                // UseParameterization is set from the dialog's state before the
                                // selection string is applied.
                                this.SelectedDataflow.UseParameterization = this.ParameterizationExists(cdw.ViewModel);
                                this.SelectedDataflow.UpdateParameterization(cdw.ViewModel.Configurations.GetConfigurationSelectionString());
                            }
                        }
                    },
                    x => this.SelectedDataflow != null && (this.SelectedDataflow.WriteOperators.Count > 0 || this.ApplicationMode == ApplicationMode.Standalone));
            }
        }

        private bool ParameterizationExists(ConfigureDataflowDialogViewModel viewModel)
        {
            // A selected configuration is enough; otherwise every parameterizable property of
            // every operator in every step is searched, e.g. one property set to "x" gives true,
            // all null or empty gives false.
            var hasConfiguration = viewModel.Configurations.Any(x => x.IsSelected);
            if (hasConfiguration)
                return true;

            var hasParameterization = viewModel.Dataflows.SelectMany(x => x.Steps)
                                                     .SelectMany(x => x.Operators)
                                                     .SelectMany(x => x.ParameterizableProperties)
                                                     .Any(x => !string.IsNullOrEmpty(x.Value));

            return hasParameterization;
        }

        public ICommand ShowHistory
        {
            get
            {
                return new DynamicCommand(
                    x =>
                    {
                        // A fresh logger rereads the history file each time the window opens.
                        DataflowExecutionLogger executionLogger = new DataflowExecutionLogger();
                        bool success = executionLogger.Load();
                        if (success)
                        {
                            ExecutionHistoryWindow executionWindow = new ExecutionHistoryWindow(new ExecutionHistoryWindowViewModel(executionLogger.DataflowExecutions));
                            // Each deletion removes the record if present and rewrites the whole
                            // history file, so the file follows the window after every delete.
                            executionWindow.ViewModel.OnRecordDelete +=
                                deletedItem =>
                                {
                                    if (executionLogger.DataflowExecutions.Contains(deletedItem))
                                    {
                                        executionLogger.DataflowExecutions.Remove(deletedItem);
                                    }
                                    executionLogger.Save();
                                };
                            executionWindow.ShowDialog();
                        }
                        else
                        {
                            // Load returns false only on IO or security errors.
                            MessageBox.Show("Failed to load history.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    },
                    x => true);
            }
        }

        public ICommand EditParameterizationFile
        {
            get
            {
                return new DynamicCommand(
                    x =>
                    {

                    },
                    x => true);
            }
        }

        public ICommand ShowAbout
        {
            get
            {
                return new DynamicCommand(
                    x =>
                    {
                        AboutDialog about = new AboutDialog();
                        about.ShowDialog();
                    },
                    x => true);
            }
        }

        public ICommand ShowHelp
        {
            get
            {
                return new DynamicCommand(
                    url =>
                    {
                        try
                        {
                            // The file is the install base path for the selected dataflow plus
                            // usr/man plus the command parameter, e.g. "index.html" gives
                            // base/usr/man/index.html, opened by the shell only if it exists; any
                            // exception here is caught and nothing is shown.
                            string path = Utils.GetInstallBasePath(this.SelectedDataflow);
                            path = Path.Combine(path, "usr", "man");
                            path = Path.Combine(path, url.ToString());

                            if (File.Exists(path))
                            {
                                Process.Start(path);
                            }
                        }
                        catch 
                        { 

                        }
                    },
                    x => true);
            }
        }

        /// <summary>
        /// Called when Accept executes; the dialog subclass overrides it to record and forward the
        /// result.
        /// </summary>
        protected virtual void OnAccept(Nullable<bool> result)
        { }

        /// <summary>
        /// The Add branch also runs for folders loaded in the constructor; a Move from
        /// MovePackagePath falls into neither branch but still raises the emptiness notification.
        /// </summary>
        private void PackagesDirectoryCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (PackagesDirectory item in e.NewItems)
                {
                    item.OnDataflowChanged += _packagesDirectory_OnDataflowChanged;
                    item.OnOperatorChanged += _packagesDirectory_OnOperatorChanged;
                    item.IsExpanded = true;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (PackagesDirectory item in e.OldItems)
                {
                    item.OnDataflowChanged -= _packagesDirectory_OnDataflowChanged;
                    item.OnOperatorChanged -= _packagesDirectory_OnOperatorChanged;
                }
            }
            OnPropertyChanged("IsPackagesDirectoryCollectionEmpty");
        }

        /// <summary>
        /// sender must be a Dataflow, or the cast throws.
        /// </summary>
        private void _packagesDirectory_OnDataflowChanged(object sender, EventArgs e)
        {
            // The tree is reloaded only when the user answers Yes.
            if (MessageBox.Show(string.Format("Dataflow \"{0}\" has been changed. Do you want to reload the tree?", ((Dataflow)sender).DataflowName), "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // Both lists are copied before iterating, and every deployment package in every folder
            // is refreshed, not only the changed dataflow's.
            this.PackagesDirectoryCollection.ToList().ForEach(pd => { pd.DeploymentPackages.ToList().ForEach(dp => { dp.Refresh(); }); });
        }

        private void _packagesDirectory_OnOperatorChanged(object sender, EventArgs e)
        {
            MessageBox.Show(string.Format("Operator \"{0}\" has been changed. Do you want to reload the tree?", ((OperatorBase)sender).Name), "Question", MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        /// <summary>
        /// Any offset other than 1 is checked as a move up. With three folders and index 2
        /// selected: down tests 3 &lt; 3, false; up tests 1 &gt;= 0, true.
        /// </summary>
        private bool CanMovePackagePath(int offset)
        {
            int pos = this.GetCurrentPackageIndex();
            if (pos == -1)
            {
                return false;
            }
            return offset == 1 ? (pos + offset) < this.PackagesDirectoryCollection.Count : (pos + offset) >= 0;
        }

        /// <summary>
        /// -1 when nothing is selected, the selection is not a folder, or the folder is not in the
        /// collection.
        /// </summary>
        private int GetCurrentPackageIndex()
        {
            int pos = -1;

            var item = this.SelectedItem as PackagesDirectory;
            if (item != null)
            {
                pos = this.PackagesDirectoryCollection.IndexOf(item);
            }

            return pos;
        }

        private void MovePackagePath(int offset)
        {
            int pos = this.GetCurrentPackageIndex();
            if (pos == -1)
            {
                return;
            }

            // E.g. index 2 with offset -1 moves that folder to 1 and the one from 1 to 2; the new
            // order is then saved in full.
            this.PackagesDirectoryCollection.Move(pos, pos + offset);

            // Save the changes to the project package list
            PackagePathUtils.SetPackagePaths(this.PackagesDirectoryCollection.Select(pd => pd.DirectoryPath));

            // Fire the changes to refresh the canexecute
            this.FireMoveCommandPropertyChanges();
        }

        /// <summary>
        /// Raised separately because adds and moves change the index bounds without changing the
        /// selection.
        /// </summary>
        private void FireMoveCommandPropertyChanges()
        {
            this.OnPropertyChanged("MoveUp");
            this.OnPropertyChanged("MoveDown");
        }
    }
}
