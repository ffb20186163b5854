using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renrebex.Studio.Platform;

using log4net;
using System.Reflection;

namespace Renrebex.Deployment
{
  public class PackagesDirectory : ViewModelBase
  {
    private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    public event EventHandler<EventArgs> OnOperatorChanged;
    public event EventHandler<EventArgs> OnDataflowChanged;

    private readonly string _directoryPath;
    private bool isExpanded;

    private IList<DeploymentPackage> _deploymentPackages;
    public IList<DeploymentPackage> DeploymentPackages
    {
      get
      {
        // Built on first read and cached. Later folder changes are never seen, and because
        // GetPackageList never returns null, the change notice fires once.
        if (_deploymentPackages == null)
        {
          _deploymentPackages = GetPackageList();
          if (null != _deploymentPackages)
          {
            OnPropertyChanged("DeploymentPackages");
          }
        }

        return _deploymentPackages;
      }
    }

    public string DirectoryPath
    {
      get
      {
        return _directoryPath;
      }
    }

    /// <summary>
    /// Gets the name.
    /// </summary>
    /// <value>The name.</value>
    public string Name { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this instance is workspace directory, of the form 'workspace/dpp'.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is workspace directory; otherwise, <c>false</c>.
    /// </value>
    public bool IsWorkspaceDirectory { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this instance exists in file system.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance exists; otherwise, <c>false</c>.
    /// </value>
    public bool Exists { get; private set; }

    /// <summary>
    /// Gets the project name.
    /// </summary>
    /// <value>The name of the project.</value>
    public string ProjectName { get; private set; }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is expanded.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is expanded; otherwise, <c>false</c>.
    /// </value>
    public bool IsExpanded
    {
      get { return isExpanded; }
      set
      {
        isExpanded = value;
        OnPropertyChanged("IsExpanded");
      }
    }

    public PackagesDirectory(string path)
    {
      _directoryPath = path;
      var directory = new DirectoryInfo(_directoryPath);
      this.Name = directory.Name;
      this.IsWorkspaceDirectory =
          this.Name.Equals("dpp", StringComparison.InvariantCultureIgnoreCase) &&
          (File.Exists(Path.Combine(directory.Parent.FullName, "ArtifactContainer.mfx")) || !directory.Exists);

      // Example: "C:\work\Sales\dpp" gives "Sales Deployments".
      this.ProjectName = IsWorkspaceDirectory ? string.Format("{0} Deployments", directory.Parent.Name) : string.Empty;
      // Captured once at construction and never updated.
      this.Exists = directory.Exists;
    }

    private IList<DeploymentPackage> GetPackageList()
    {
      if (Directory.Exists(DirectoryPath))
      {
        List<DeploymentPackage> deploymentPackages = new List<DeploymentPackage>();

        foreach (var folder in Directory.GetDirectories(DirectoryPath))
        {
          // Only subfolders holding FolderArtifactDescriptor.xml count as packages; all others are
          // skipped without logging.
          if (File.Exists(Path.Combine(folder, "FolderArtifactDescriptor.xml")))
          {
            var deploymentPackage = new DeploymentPackage(folder);
            deploymentPackages.Add(deploymentPackage);
            // Direct casts: a sender of any other type throws InvalidCastException here.
            deploymentPackage.OnOperatorChanged += (op, ea) => { RaiseOnOperatorChanged((OperatorBase)op); };
            deploymentPackage.OnDataflowChanged += (op, ea) => { RaiseOnDataflowChanged((Dataflow)op); };
          }
        }

        Logger.DebugFormat("Found {0} packages inside folder \"{1}\"", deploymentPackages.Count, _directoryPath);
        return deploymentPackages;
      }
      else
      {
        return new List<DeploymentPackage>();
      }
    }

    private void RaiseOnOperatorChanged(OperatorBase operatorBase)
    {
      // Copied to a local so an unsubscribe between the check and the call cannot leave it null.
      var onOperatorChanged = OnOperatorChanged;
      if (null != onOperatorChanged)
      {
        // The operator, not this directory, is passed as sender.
        onOperatorChanged(operatorBase, new EventArgs());
      }
    }

    private void RaiseOnDataflowChanged(Dataflow dataflow)
    {
      var onDataflowChanged = OnDataflowChanged;
      if (null != onDataflowChanged)
      {
        onDataflowChanged(dataflow, new EventArgs());
      }
    }
  }
}
