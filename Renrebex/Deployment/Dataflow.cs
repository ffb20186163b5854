/*
 * Wraps one deployed dataflow package folder and runs it through external engine tools. A dataflow
 * is identified by project name, version and dataflow name, joined with "..." into a folder name
 * and file stem under PackagePath, and every derived path comes from that. Execute prepares a
 * child-process environment once, can run the parameterizer to expand a config value set into a
 * substitution file, then launches etask and records the outcome in the execution history.
 * Parameterizable properties and write operators are read lazily from the .rpx and its operator
 * files and cached. File watchers reload these caches, and Dispose releases the watchers;
 * eflowsubst regenerates the substitution file whenever it is missing or being refreshed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Renrebex.Deployment.ExecutionHistory;
using Renrebex.Studio.Platform;
using log4net;
namespace Renrebex.Deployment
{
    /// <summary>
    /// Holds the identity given to a constructor plus caches (_envVars, _operators,
    /// _parameterizableProperties) that fill on first use. Subclasses hook in through ExecuteSetup,
    /// LoadOperatorFromFile and UpdateOperator.
    /// </summary>
    public class Dataflow : ViewModelBase, IDisposable
    {
        #region ParameterizableProperty

        /// <summary>
        /// One operator property that the substitution file marks as parameterizable, parsed from
        /// its propId. Value and DefaultValue come from that file, and ParameterName is filled in
        /// afterwards from the operator files.
        /// </summary>
        public class ParameterizableProperty
        {
            /// <summary>
            /// Operator, Step and Name are the three '@'-separated pieces of the propId after
            /// "[Operator]", and GetParameterKey joins them back into the same key.
            /// </summary>
            public string Operator { get; set; }

            public string Step { get; set; }

            public string Name { get; set; }

            public string Type { get; set; }

            public string Value { get; set; }

            public string DefaultValue { get; set; }

            /// <summary>
            /// Holds the '@'-split allowedmultivalue list for type "multi" and an empty array for
            /// every other type.
            /// </summary>
            public IEnumerable<string> AllowedValues { get; set; }

            public bool IsParameterized
            {
                // A property counts as parameterized only once SetParameterNames has copied a
                // non-empty parametername onto it.
                get { return !string.IsNullOrEmpty(this.ParameterName); }
            }

            public string ParameterName { get; set; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised through RaiseOnOperatorChanged with the changed operator as sender; only this
        /// class and its subclasses can raise it.
        /// </summary>
        public event EventHandler<EventArgs> OnOperatorChanged;

        /// <summary>
        /// Raised after the .rpx watcher has reloaded both caches, with this dataflow as sender.
        /// </summary>
        public event EventHandler<EventArgs> OnDataflowChanged;

        #endregion Events

        #region Constants

        /// <summary>
        /// Joins project name, version and dataflow name into the folder name and file stem, e.g.
        /// "Sales", "1.0" and "Load" become "Sales...1.0...Load".
        /// </summary>
        private const string DataflowNamePartsSep = "...";

        /// <summary>
        /// {0} is a full propId key as built by GetParameterKey; the query selects the value child
        /// of that ParameterizedProperty.
        /// </summary>
        private const string ParameterValueXPath = "//ParameterizedProperty[@propId=\"{0}\"]/value";

        #endregion Constants

        #region Private fields

        /// <summary>
        /// One watcher per write operator file that yielded an operator; rebuilt on each
        /// GetQvOperators call and released by Dispose.
        /// </summary>
        private readonly IList<FileWatcher<OperatorBase>> _operatorWatchers = new List<FileWatcher<OperatorBase>>();

        /// <summary>
        /// Cache behind WriteOperators; null until the first read, and replaced by the .rpx
        /// watcher.
        /// </summary>
        private IList<OperatorBase> _operators;

        /// <summary>
        /// Environment copied into every child process. It is built once by
        /// InitializeEnvironmentVariables and afterwards only added to, so ExtraEnvVars merged by
        /// one Execute call stay in it for later calls.
        /// </summary>
        private Dictionary<string, string> _envVars;

        /// <summary>
        /// Cache behind ParameterizableProperties. GetStringParameterization reads this field
        /// directly and finds nothing while it is still null.
        /// </summary>
        private IList<ParameterizableProperty> _parameterizableProperties;

        /// <summary>
        /// Watches the .rpx file; it is created by GetQvOperators, so no watching happens before
        /// WriteOperators is first read.
        /// </summary>
        private FileWatcher<Dataflow> _dataflowWatcher;

        private bool useParameterization;

        private bool promptForOverrides;

        private ConfigurationViewModelCollection configurations;

        /// <summary>
        /// Set only by the dictionary constructor, when the QEUC entry equals a fixed key;
        /// subclasses can read it.
        /// </summary>
        protected bool qeuc = false;

        protected string usrLibPath = string.Empty;

        /// <summary>
        /// Decides whether Execute passes the substitution file to etask. Execute also switches it
        /// on itself after a successful parameterizer run.
        /// </summary>
        public bool UseParameterization
        {
            get { return this.useParameterization; }
            set
            {
                this.useParameterization = value;
                this.OnPropertyChanged("UseParameterization");
            }
        }

        public bool PromptForOverrides
        {
            get { return this.promptForOverrides; }
            set
            {
                // Both setters raise a change notification on every set, even when the value does
                // not change.
                this.promptForOverrides = value;
                this.OnPropertyChanged("PromptForOverrides");
            }
        }

        #endregion

        #region Public properties

        public string PackagePath { get; private set; }

        public string ProjectName { get; private set; }

        public string ProjectVersion { get; private set; }

        public string DataflowName { get; private set; }

        /// <summary>
        /// Reset at the start of Execute, then set to a short message or to the captured error text
        /// on failure.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Holds the parameterizer output, or the last lines of the etask messages log when etask
        /// fails.
        /// </summary>
        public string Last20Errors { get; private set; }

        public string EnginePathOverride { get; private set; }

        /// <summary>
        /// Appended unquoted after --steps, so it must already be in the form etask expects.
        /// </summary>
        public string StepsToExecute { get; private set; }

        /// <summary>
        /// Each entry becomes a --parameter argument, and GetParameterValue looks here first.
        /// </summary>
        public Dictionary<string, string> OverrideParameters { get; private set; }

        public Dictionary<string, string> OverrideEncryptedParameters { get; private set; }

        public string LogOutputDirectory { get; private set; }

        /// <summary>
        /// Set together with ValueSetName; when it is non-null, Execute runs the parameterizer
        /// before etask.
        /// </summary>
        public string ConfigFilePath { get; private set; }

        public string ValueSetName { get; private set; }

        /// <summary>
        /// Each pair is added to the parameterizer command as -p "key" "value".
        /// </summary>
        public Dictionary<string, string> ParamValueOverrides { get; private set; }

        public string ParamStateFilePath { get; private set; }

        /// <summary>
        /// Merged into the child-process environment by Execute, overriding same-named entries such
        /// as PATH.
        /// </summary>
        public Dictionary<string, string> ExtraEnvVars { get; private set; }

        /// <summary>
        /// Filled by Execute from the substitution file, mapping propId to value for operator
        /// properties with a non-empty value. It stays null when the substitution file is not used.
        /// </summary>
        public Dictionary<string, string> OperatorProperties { get; private set; }

        /// <summary>
        /// True only when the last launched process exited with code 0. A parameterizer failure
        /// leaves it false, and etask is then not started.
        /// </summary>
        public bool Succeeded { get; private set; }
        
        public IList<OperatorBase> WriteOperators
        {
            // Loaded on first read; the load through GetQvOperators also starts the file watchers.
            get { return _operators ?? (_operators = this.GetQvOperators()); }
        }

        public DateTime LastUpdateDate
        {
            get
            {
                // Times are UTC, and DateTime.MinValue marks a missing .rpx, so callers can
                // compare dates without a separate existence check.
                if (!File.Exists(RpxFileFullPath))
                {
                    return DateTime.MinValue;
                }

                return File.GetLastWriteTimeUtc(RpxFileFullPath);
            }
        }

        public IList<ParameterizableProperty> ParameterizableProperties
        {
            get
            {
                // The first read may run eflowsubst to create the substitution file, and throws if
                // that fails.
                return _parameterizableProperties ??
                       (_parameterizableProperties = this.LoadParameterizableProperties());
            }
        }

        public bool IsParameterizationFileExists
        {
            // Checks the same path that ParameterizationFileFullPath builds.
            get { return File.Exists(Path.Combine(PackagePath, DataflowFullName, ParameterizationFileName)); }
        }

        public DateTime ParameterizationFileLastUpdateDate
        {
            get
            {
                if (!IsParameterizationFileExists)
                {
                    return DateTime.MinValue;
                }

                return File.GetLastWriteTimeUtc(ParameterizationFileFullPath);
            }
        }

        private string ParameterizationFileName
        {
            // E.g. "Sales...1.0...Load.rpx-sub.xml", which eflowsubst writes into the dataflow
            // folder.
            get { return DataflowFullName + ".rpx-sub.xml"; }
        }

        private string ParameterizationFileFullPath
        {
            get { return Path.Combine(PackagePath, DataflowFullName, ParameterizationFileName); }
        }

        private string ConfigurationSelectionsFileName
        {
            get { return DataflowFullName + ".rpx-configs.txt"; }
        }

        private string ConfigurationSelectionsFileFullPath
        {
            get { return Path.Combine(PackagePath, DataflowFullName, ConfigurationSelectionsFileName); }
        }

        public DirectoryInfo ConfigurationsDirectory
        {
            // Builds a new DirectoryInfo for <PackagePath>\configurations on every read.
            get { return new DirectoryInfo(Path.Combine(PackagePath, "configurations")); }
        }

        public ConfigurationViewModelCollection Configurations
        {
            get
            {
                // Loaded once from ConfigurationsDirectory and then kept for the life of the
                // instance.
                if (configurations == null)
                {
                    configurations = Utils.LoadConfigurations(ConfigurationsDirectory);
                }

                return configurations;
            }
        }

        private string ExpandedParamPropertyFileName
        {
            // Output file of the parameterizer (-o). When a config file is used, etask is given
            // this name instead of the plain substitution file.
            get { return DataflowFullName + ".rpx-sub-exp.xml"; }
        }

        private string ExpandedParamPropertyFileFullPath
        {
            get { return Path.Combine(PackagePath, DataflowFullName, ExpandedParamPropertyFileName); }
        }

        private string DataflowDirectory
        {
            get { return Path.Combine(PackagePath, DataflowFullName); }
        }

        private string RpxFileFullPath
        {
            // E.g. <PackagePath>\Sales...1.0...Load\Sales...1.0...Load.rpx.
            get { return Path.Combine(PackagePath, DataflowFullName, DataflowFullName + ".rpx"); }
        }

        private string DataflowFullName
        {
            get
            {
                // Rebuilt from the three name parts on every read.
                return ProjectName + DataflowNamePartsSep + ProjectVersion + DataflowNamePartsSep + DataflowName;
            }
        }

        /// <summary>
        /// Set from the Configuration entry or by UpdateParameterization. When it is non-empty, its
        /// etask arguments are appended and GetParameterValue falls back to it.
        /// </summary>
        public SelectedConfigurationInfo SelectedConfigurationsParameter { get; private set; }

        /// <summary>
        /// This read-only property inspects the system and determines if the current process is 
        /// being automated (e.g. by a third party program).
        /// </summary>
        public bool IsAutomated
        {
            // Walks two levels up the process tree. A missing parent or grandparent gives false, a
            // grandparent other than explorer gives true, and any failure while inspecting
            // processes is treated as automated.
            get
            {
                bool result = false;
                try
                {
                    var parent = ParentProcessUtils.GetParentProcess();
                    if (parent != null)
                    {
                        var grandparent = ParentProcessUtils.GetParentProcess(parent.Handle);
                        if (grandparent != null)
                        {
                            if (!grandparent.ProcessName.Equals("explorer", StringComparison.InvariantCultureIgnoreCase))
                            {
                                result = true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    result = true;
                }
                return result;
            }
        }

        #endregion

        #region ctor

        public Dataflow(string packagePath, string dataflowPath)
        {
            // Only the last folder name is used. It must split on "..." into at least three parts,
            // e.g. "Sales...1.0...Load", or the index access throws; nothing on disk is checked.
            var dataflowFile = new DirectoryInfo(dataflowPath);
            string dataflowDirName = dataflowFile.Name;
            var dataflowNameParts = dataflowDirName.Split(new[] { DataflowNamePartsSep }, StringSplitOptions.None);
            this.PackagePath = packagePath;
            this.ProjectName = dataflowNameParts[0];
            this.ProjectVersion = dataflowNameParts[1];
            this.DataflowName = dataflowNameParts[2];
        }

        /// <summary>
        /// Takes the parts as given and checks nothing; a missing folder only shows up when a file
        /// is read.
        /// </summary>
        public Dataflow(string packagePath, string projectName, string projectVersion, string dataflowName)
        {
            this.PackagePath = packagePath;
            this.ProjectName = projectName;
            this.ProjectVersion = projectVersion;
            this.DataflowName = dataflowName;
        }

        /// <summary>
        /// Builds a dataflow from command-line style parameters. The first five keys are required,
        /// and every value is cast straight to its expected type, so a wrong type throws
        /// InvalidCastException. The package folder, the derived dataflow folder and the .rpx file
        /// are checked last.
        /// </summary>
        public Dataflow(IDictionary<string, object> parameters)
        {
            object value;
            if (parameters.TryGetValue("PackagePath", out value))
            {
                this.PackagePath = (string)value;
            }
            else
            {
                throw new ApplicationException("Missing PackagePath.");
            }

            if (parameters.TryGetValue("ProjectName", out value))
            {
                this.ProjectName = (string)value;
            }
            else
            {
                throw new ApplicationException("Missing ProjectName.");
            }

            if (parameters.TryGetValue("ProjectVersion", out value))
            {
                this.ProjectVersion = (string)value;
            }
            else
            {
                throw new ApplicationException("Missing ProjectVersion.");
            }

            if (parameters.TryGetValue("DataflowName", out value))
            {
                this.DataflowName = (string)value;
            }
            else
            {
                throw new ApplicationException("Missing Dataflow.");
            }

            if (parameters.TryGetValue("UseParameterization", out value))
            {
                // Only "true" in any letter case enables it; any other text, such as "yes", leaves
                // it off.
                this.UseParameterization = ((string)value).ToLower() == "true";
            }
            else
            {
                throw new ApplicationException("Missing UseParameterization.");
            }

            if (parameters.TryGetValue("Configuration", out value))
            {
                // Configuration, Parameter, EncryptedParameter, ParamValue and EnvValue must
                // already be Dictionary<string, string> instances.
                this.SelectedConfigurationsParameter = new SelectedConfigurationInfo((Dictionary<string, string>)value);
            }

            if (parameters.TryGetValue("EnginePath", out value))
            {
                this.EnginePathOverride = (string)value;
            }

            if (parameters.TryGetValue("DataflowSteps", out value))
            {
                this.StepsToExecute = (string)value;
            }

            if (parameters.TryGetValue("Parameter", out value))
            {
                this.OverrideParameters = (Dictionary<string, string>)value;
            }

            if (parameters.TryGetValue("EncryptedParameter", out value))
            {
                this.OverrideEncryptedParameters = (Dictionary<string, string>)value;
            }

            if (parameters.TryGetValue("LogOutputDirectory", out value))
            {
                this.LogOutputDirectory = (string)value;
            }

            // An empty or non-matching QEUC value leaves qeuc false and raises no error.
            object objVal = string.Empty;
            string qeuckey;
            if (parameters.TryGetValue("QEUC", out objVal))
            {
                qeuckey = (string)objVal;
                if (!string.IsNullOrEmpty(qeuckey) && qeuckey.Equals("DE523652-6422-4BDD-97CA-C01D6A3C9F55"))
                {
                    this.qeuc = true;
                }
            }

            // Config and ValueSet must come together: either one alone throws, and a Config path
            // to a missing file also throws.
            object config, valueSet;
            if (parameters.TryGetValue("Config", out config))
            {
                if (parameters.TryGetValue("ValueSet", out valueSet))
                {
                    this.ConfigFilePath = (string)config;
                    this.ValueSetName   = (string)valueSet;
                    if (!File.Exists(ConfigFilePath))
                    {
                        throw new ApplicationException(
                            string.Format("Invalid Config file path: {0}", ConfigFilePath));
                    }
                }
                else
                {
                    throw new ApplicationException(
                        string.Format(
                            "Config file option specified without ValueSet specification"));
                }
            }
            else if (parameters.TryGetValue("ValueSet", out valueSet))
            {
                throw new ApplicationException(
                    string.Format(
                        "ValueSet option specified without Config file specification"));
            }

            if (parameters.TryGetValue("ParamState", out value))
            {
                this.ParamStateFilePath = (string)value;
            }

            if (parameters.TryGetValue("ParamValue", out value))
            {
                this.ParamValueOverrides = (Dictionary<string, string>)value;
            }

            if (parameters.TryGetValue("EnvValue", out value))
            {
                this.ExtraEnvVars = (Dictionary<string, string>)value;
            }
            
            // Existence checks run only after every option is read, so option errors are reported
            // before path errors.
            if (!Directory.Exists(this.PackagePath))
            {
                throw new ApplicationException(string.Format("Invalid PackagePath: {0}", this.PackagePath));
            }

            // Same folder that DataflowDirectory builds, rebuilt here from the parts.
            var dataflowDirPath = Path.Combine(this.PackagePath, this.ProjectName + DataflowNamePartsSep + this.ProjectVersion + DataflowNamePartsSep + this.DataflowName);
            if (!Directory.Exists(dataflowDirPath))
            {
                throw new ApplicationException(
                    string.Format(
                        "Path derived from ProjectName, ProjectVersion, and DataflowName is invalid: {0}",
                        dataflowDirPath));
            }

            var dataflow = Path.Combine(dataflowDirPath,
                                        this.ProjectName + DataflowNamePartsSep + this.ProjectVersion +
                                        DataflowNamePartsSep + this.DataflowName + ".rpx");
            if (!File.Exists(dataflow))
            {
                throw new ApplicationException(string.Format("Missing dataflow rpx: {0}", dataflow));
            }
        }

        #endregion ctor

        #region Public methods

        /// <summary>
        /// Execute dataflow
        /// </summary>
        public bool Execute()
        {
            // Clears the results of a previous run; _envVars is built only on the first call.
            LastError = null;
            OperatorProperties = null;
            InitializeEnvironmentVariables();

            var dquote = "\"";
            // The external folder is the working directory of both tools and the default log
            // folder. It must exist, while the log folder is created on demand.
            var workingDir = Path.Combine(PackagePath, "external");
            var logOutputDir = !string.IsNullOrEmpty(LogOutputDirectory) ? LogOutputDirectory : workingDir;
            // E.g. DataflowName "Load" gives Load.statistics.log and Load.messages.log in the log
            // folder.
            var statsFile = Path.Combine(logOutputDir, DataflowName + ".statistics.log");
            var logFile = Path.Combine(logOutputDir, DataflowName + ".messages.log");

            // Base etask arguments: dataflow name, package folder, project, version and statistics
            // log. Later steps append to this string.
            var etaskParams = string.Format(@"-x ""{0}"" -D ""{1}"" -p ""{2}"" -V ""{3}"" -l ""{4}""", this.DataflowName, PackagePath, this.ProjectName, this.ProjectVersion, statsFile );
            if (!Directory.Exists(logOutputDir))
            {
                System.IO.Directory.CreateDirectory(logOutputDir);
            }

            if (!Directory.Exists(workingDir))
            {
                throw new DirectoryNotFoundException("Working directory not found");
            }

            // Defaults to the plain substitution file name, and is replaced by the expanded file
            // name after a successful parameterizer run.
            var parameterizationFile = this.ParameterizationFileName;
            if (this.ExtraEnvVars != null)
            {
                // Writes into the cached _envVars, so these values persist for later child
                // processes of this instance.
                foreach (KeyValuePair<string, string> extraEnvVar in this.ExtraEnvVars)
                {
                    _envVars[extraEnvVar.Key] = extraEnvVar.Value;
                }
            }

            // With a Config file, the parameterizer expands the chosen value set into
            // ExpandedParamPropertyFileFullPath before etask runs.
            if (this.ConfigFilePath != null)
            {
                //Parameterizer execution
                string parameterizerParam =
                    string.Format(
                        @"""{0}"" -c ""{1}"" -s ""{2}"" -e ""{3}"" -o ""{4}""",
                        Path.Combine(_envVars["EXP_HOME"], @"datascript\renrebex\parameterizer.eds"),
                        this.ConfigFilePath,
                        this.ValueSetName,
                        ParameterizationFileFullPath,
                        ExpandedParamPropertyFileFullPath
                    );

                // E.g. the pair Dir -> C:\x appends -p "Dir" "C:\x" to the parameterizer
                // arguments.
                if (this.ParamValueOverrides != null)
                {
                    foreach (KeyValuePair<string, string> paramValueOverride in this.ParamValueOverrides)
                    {
                        parameterizerParam += string.Format(@" -p ""{0}"" ""{1}""", paramValueOverride.Key, paramValueOverride.Value);
                    }
                }

                //eflowsubst execution
                if (!this.IsParameterizationFileExists)
                {
                    // The parameterizer reads the substitution file through -e, so that file must
                    // exist first. LastError is set before the call so that the thrown exception
                    // carries the message.
                    LastError = "Substitution file generation error.";
                    if (!this.ExecuteEflowSubst())
                    {
                        throw new Exception(LastError);
                    }
                }

                Logger.DebugFormat("Starting parameterizer. Parameters: {0}", parameterizerParam);
                // Runs datascript.exe from the engine's bin folder, with the parameterizer script
                // as its first argument.
                var parameterizerStartInfo = new ProcessStartInfo(Path.Combine(_envVars["EXP_HOME"], @"bin\datascript.exe"))
                {
                    Arguments = parameterizerParam,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = workingDir,
                    UseShellExecute = false,
                };

                // Copies the whole prepared environment over the inherited one, including the
                // rebuilt PATH.
                foreach (KeyValuePair<string, string> envVar in _envVars)
                {
                    parameterizerStartInfo.EnvironmentVariables[envVar.Key] = envVar.Value;
                }

                Process parameterizerProcess = null;
                // Reset before launch, so a failed start leaves it false.
                this.Succeeded = false;
                var processingErrorString = "";
                try
                {
                    parameterizerProcess = Process.Start(parameterizerStartInfo);
                    // Both streams are redirected and read together before waiting, so that neither
                    // fills up; the output that reaches Last20Errors holds stdout followed by
                    // stderr, joined by a single space.
                    var standardError = parameterizerProcess.StandardError.ReadToEndAsync();
                    processingErrorString = parameterizerProcess.StandardOutput.ReadToEnd();
                    processingErrorString = processingErrorString + " " + standardError.Result;
                    // Polls every 200 ms until the process exits; Refresh only updates the cached
                    // process data.
                    do
                    {
                        if (!parameterizerProcess.HasExited)
                        {
                            parameterizerProcess.Refresh();
                        }
                    } while (!parameterizerProcess.WaitForExit(200));
                }
                catch (Exception ex)
                {
                    LastError = "Substitution file generation error.";
                    Logger.Error(LastError, ex);
                    throw;
                }
                finally
                {
                    if (parameterizerProcess != null)
                    {
                        // ExitCode is read in finally, after the loop has seen the exit. If
                        // Process.Start throws, the process stays null and this block is skipped.
                        this.Succeeded = parameterizerProcess.ExitCode == 0;
                        Logger.DebugFormat("Parameterizer exited with the code: {0}", parameterizerProcess.ExitCode);
                        parameterizerProcess.Close();
                        Last20Errors = processingErrorString;
                    }
                }
                
                // On failure Execute returns false without running etask, and LastError holds the
                // captured parameterizer output.
                if (!this.Succeeded)
                {
                    LastError = this.Last20Errors;
                    return this.Succeeded;
                }

                parameterizationFile = this.ExpandedParamPropertyFileName;

                // Forces the substitution file into the etask call even if the caller had turned
                // parameterization off.
                this.UseParameterization = true;
            }
            {
                // The existence check is on the plain substitution file, while the file loaded is
                // the one chosen above, which may be the expanded file.
                if (IsParameterizationFileExists && this.UseParameterization)
                {
                    etaskParams += string.Format(@" -S ""{0}""", parameterizationFile);
                    
                    this.OperatorProperties = new Dictionary<string, string>();
                    var xmlDoc = new XmlDocument { XmlResolver = null };
                    xmlDoc.Load(Path.Combine(PackagePath, this.DataflowFullName, parameterizationFile));
                    // Only operator properties are collected, keyed by their full propId. Empty
                    // values are skipped, and a repeated propId makes Add throw.
                    XmlNodeList selectList = xmlDoc.SelectNodes("//ParameterizedProperty[starts-with(@propId, \"[Operator]\")]/value");
                    if (selectList != null && selectList.Count > 0)
                    {
                        foreach (XmlNode node in selectList)
                        {
                            if (!string.IsNullOrEmpty(node.InnerText))
                            {
                                OperatorProperties.Add(node.ParentNode.Attributes["propId"].Value, node.InnerText);
                            }
                        }
                    }
                }

                // GetETaskParameterString is appended directly, so it has to supply its own
                // leading space.
                if (SelectedConfigurationsParameter != null && !SelectedConfigurationsParameter.IsEmpty())
                {
                    etaskParams += SelectedConfigurationsParameter.GetETaskParameterString();
                }
                
                if (!String.IsNullOrEmpty(StepsToExecute))
                {
                    etaskParams += " --steps " + StepsToExecute;
                }
                
                if (OverrideParameters != null)
                {
                    foreach (var parameter in OverrideParameters)
                    {
                        // Values containing a space are wrapped in double quotes and others are
                        // not: Dir="C:\My Data" versus Dir=C:\x, and an empty value gives Dir=.
                        etaskParams += String.Format(" --parameter {0}={2}{1}{2}", parameter.Key, parameter.Value, (String.IsNullOrEmpty(parameter.Value) ? string.Empty : (parameter.Value.Contains(' ') ? dquote : string.Empty)));
                    }
                }

                if (OverrideEncryptedParameters != null)
                {
                    foreach (var parameter in OverrideEncryptedParameters)
                    {
                        etaskParams += String.Format(" --encryptedParameter {0}={2}{1}{2}", parameter.Key, parameter.Value, (String.IsNullOrEmpty(parameter.Value) ? string.Empty : (parameter.Value.Contains(' ') ? dquote : string.Empty)));
                    }
                }
                
                // Subclass hook that runs after all arguments are built and before etask starts.
                ExecuteSetup();

                Logger.DebugFormat("Starting etask. Parameters: {0}", etaskParams);
                // Only standard error is redirected; standard output goes to the inherited stream.
                var etaskStartInfo = new ProcessStartInfo(Path.Combine(_envVars["EXP_HOME"], @"bin\etask.exe"))
                {
                    Arguments = etaskParams,
                    RedirectStandardOutput = false,
                    RedirectStandardError  = true,
                    CreateNoWindow         = true,
                    WorkingDirectory       = workingDir,
                    UseShellExecute        = false,
                };
                
                foreach (KeyValuePair<string, string> envVar in _envVars)
                {
                    etaskStartInfo.EnvironmentVariables[envVar.Key] = envVar.Value;
                }

                Process etaskProcess = null;
                this.Succeeded = false;
                var processInErrorState = false;

                try
                {
                    etaskProcess = Process.Start(etaskStartInfo);

                    // Reads standard error to the end before waiting, so this blocks until etask
                    // closes that stream. The text is then written to the messages log, replacing
                    // any earlier one.
                    String etaskOutput = etaskProcess.StandardError.ReadToEnd();
                    
                    do
                    {
                        if (!etaskProcess.HasExited)
                        {
                            etaskProcess.Refresh();
                        }
                    } while (!etaskProcess.WaitForExit(1000));
                    
                    // The messages log is written only when the process ran to completion without
                    // an exception.
                    using (var writer = new StreamWriter(logFile)) {
                        writer.Write(etaskOutput);
                    }
                }
                catch (Exception ex)
                {
                    LastError = "Exception occurred while executing etask.";
                    Logger.Error(LastError, ex);
                    // Marks that an exception is already propagating, so a history-log failure
                    // below does not replace it.
                    processInErrorState = true;
                    throw;
                }
                finally
                {
                    if (etaskProcess != null)
                    {
                        this.Succeeded = etaskProcess.ExitCode == 0;
                        Logger.DebugFormat("Etask exited with the code: {0}", etaskProcess.ExitCode);
                        etaskProcess.Close();

                        // On failure the last 20 lines of the messages log become Last20Errors,
                        // kept in a 20-slot ring buffer indexed by i % 20.
                        if (!this.Succeeded && System.IO.File.Exists(logFile)) {
                            using (var reader = new StreamReader(File.OpenRead(logFile))) {
                                var lastLines = new string[20];
                                int i         = 0;
                                string line;
                                while ((line = reader.ReadLine()) != null) {
                                    lastLines[i % 20] = line;
                                    i++;
                                }
                                if (i > 0) {
                                    var lines      = new StringBuilder();
                                    var currentIdx = i - 1;
                                    if (i > 20) {
                                        lines.Append(String.Format("[ ^^^  {0} log lines precede the following log lines (see '{1}' for full log)  ^^^]\n",
                                            i - 20, logFile));
                                        for (var j = i % 20; j < 20; j++) {
                                            lines.Append(lastLines[j] + "\n");
                                        }
                                        // When i is a multiple of 20, the first loop already
                                        // covered every slot and currentIdx becomes -1, so the
                                        // next loop adds nothing.
                                        currentIdx = (i % 20) - 1;
                                    }
                                    // With 20 lines or fewer, slots 0 to i - 1 are already in
                                    // order.
                                    for (var j = 0; j <= currentIdx; j++) {
                                        lines.Append(lastLines[j] + "\n");
                                    }
                                    
                                    Last20Errors = lines.ToString();
                                }
                            }
                        }

                        // Each etask run that started is recorded in the execution history, with
                        // its outcome and parameterization flag.
                        var dataflowLogger = new DataflowExecutionLogger();
                        if (dataflowLogger.Load()) { 
                            dataflowLogger.Add(DataflowName, PackagePath, ProjectName, ProjectVersion, this.Succeeded, this.UseParameterization); 
                            dataflowLogger.Save(); 
                        } else {
                           Logger.Error("Failed to initialize a dataflow log.");
                           // A history failure throws only when no etask exception is already
                           // propagating.
                           if (!processInErrorState)
                           {
                               throw new Exception("Failed to initialize dataflow log");
                           }
                        }
                    }
                }

                if (!this.Succeeded)
                {
                    // If the messages log was missing, Last20Errors still holds whatever an
                    // earlier step left there.
                    LastError = Last20Errors;
                }

                return this.Succeeded;
            }
        }

        /// <summary>
        /// Empty hook that Execute calls just before etask starts.
        /// </summary>
        protected virtual void ExecuteSetup() { }

        public void UpdateParameterization(SelectedConfigurationInfo sci)
        {
            // Stores the selection, then rebuilds the substitution file, carrying over only the
            // cached properties whose value was changed.
            SelectedConfigurationsParameter = sci;
            UpdateSubstitutionFile();
        }

        public void UpdateSubstitutionFile(bool preserveExistingValues = false)
        {
            // Makes sure a file exists to read values from before it is regenerated. The values
            // are captured before regeneration: from the file as it stands when
            // preserveExistingValues is true, otherwise only cached properties whose Value differs
            // from DefaultValue.
            if (!IsParameterizationFileExists && !ExecuteEflowSubst())
            {
                throw new Exception("Substitution file generation error.");
            }

            IEnumerable<KeyValuePair<string, string>> stringParameterization = null;
            // get string parameterization.
            if (preserveExistingValues)
            {
                var parameterizables = LoadParameterizableProperties();
                stringParameterization = parameterizables.Select(pp => 
                    new KeyValuePair<string, string>(GetParameterKey(pp), pp.Value));
            }
            else
            {
                stringParameterization = GetStringParameterization();
            }

            // Runs even when the call above has just created the file, so eflowsubst can run twice
            // in one call.
            if (!ExecuteEflowSubst())
            {
                throw new Exception("Substitution file generation error.");
            }

            // Apply string parameterization to refreshed properties.
            var xmlDoc = new XmlDocument { XmlResolver = null };
            xmlDoc.Load(ParameterizationFileFullPath);
            // Keys missing from the regenerated file are skipped without error; only the value
            // node of each found key is written.
            foreach (var pair in stringParameterization)
            {
                var parameterNode = xmlDoc.SelectSingleNode(string.Format(ParameterValueXPath, pair.Key));
                if (parameterNode != null)
                {
                    parameterNode.InnerText = pair.Value;
                }
            }
            // The cached _parameterizableProperties list is not refreshed here.
            xmlDoc.Save(ParameterizationFileFullPath);
        }

        #endregion Public methods

        #region Protected methods

        /// <summary>
        /// Loads ParameterizedProperty "id" attribute and parameter names into PropertyItems list
        /// </summary>
        /// <param name="properties">properties collection</param>
        private void LoadParameterizedProperties(List<ParameterizableProperty> properties)
        {
            // Reads every operator file listed in the .rpx and copies each param's parametername
            // onto the matching property. A failing operator file is logged and skipped; a failing
            // .rpx stops the scan with a warning.
            var document = new XmlDocument { XmlResolver = null };
            var fileToBeSearched = new List<string>();

            try
            {
                using (var fs = new FileStream(RpxFileFullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    document.Load(fs);
                }

                XmlNodeList operatorFileNodeList = document.SelectNodes("//operatorRef/operatorFile");
                if (operatorFileNodeList != null && operatorFileNodeList.Count > 0)
                {
                    fileToBeSearched.AddRange(operatorFileNodeList.Cast<XmlNode>().Select(fileNode => Path.Combine(DataflowDirectory, fileNode.InnerText)));
                }

                foreach (var file in fileToBeSearched)
                {
                    try
                    {
                        var xmlDoc = new XmlDocument { XmlResolver = null };
                        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            xmlDoc.Load(fs);
                        }

                        // Expects a page element with an operator child. A missing one throws
                        // NullReferenceException, which is caught below for this file only.
                        var xmlNode = xmlDoc.SelectSingleNode("//page");
                        var node = xmlNode.SelectSingleNode("operator");

                        // Both operator_params and connect_params entries marked
                        // parameterized="true" are matched.
                        XmlNodeList nodeList = node.SelectNodes("operator_params/param[@parameterized = \"true\"]");
                        SetParameterNames(node, xmlNode, properties, nodeList);

                        nodeList = node.SelectNodes("connect_params/param[@parameterized = \"true\"]");
                        SetParameterNames(node, xmlNode, properties, nodeList);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Exception occured while loading operators list.", ex);
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.Warn("Exception occured while loading operators list.", ex);
            }
            catch (XmlException ex)
            {
                Logger.Warn("Failed to load XML file while loading operators list.", ex);
            }
            catch (IOException ex)
            {
                Logger.Warn("Exception occured while loading operators list.", ex);
            }
        }

        /// <summary>
        /// This method looks for parameterized properties and assigns parameter names to the property items
        /// </summary>
        /// <param name="operatorNode">operator node</param>
        /// <param name="stepNode">step node</param>
        /// <param name="properties">properties collection</param>
        /// <param name="nodes">nodes list to be read</param>
        private void SetParameterNames(XmlNode operatorNode, XmlNode stepNode, List<ParameterizableProperty> properties, XmlNodeList nodes)
        {
            // Matches on the operator's userlabel, the page's name, and a property Name equal to
            // the param key or ending in "." plus the key, e.g. key "total" matches
            // "WriteCustom.total". Only the first match is updated, and params with no match are
            // ignored.
            if (nodes == null || nodes.Count == 0)
            {
                return;
            }

            foreach (XmlNode fileNode in nodes)
            {
                // A missing attribute throws NullReferenceException, which the caller logs for the
                // whole operator file.
                var operatorName = operatorNode.Attributes["userlabel"].Value;
                var stepName = stepNode.Attributes["name"].Value;
                var propertyName = fileNode.Attributes["key"].Value;

                var item = properties.FirstOrDefault(pp => pp.Operator == operatorName && pp.Step == stepName && (pp.Name == propertyName || pp.Name.EndsWith("." + propertyName)));

                if (item != null)
                {
                    item.ParameterName = fileNode.Attributes["parametername"].Value;
                }
            }
        }

        /// <summary>
        /// Get node's ParameterizedProperty nodes and return list of them.
        /// </summary>
        /// <returns>ParameterizedProperty nodes</returns>
        private IList<ParameterizableProperty> LoadParameterizableProperties()
        {
            // Builds the list from the substitution file, generating it first if it is absent;
            // each defaultValue under an "[Operator]" propId yields one property. A bad entry is
            // logged and skipped; a load failure is logged and leaves the list empty, and
            // parameter names are still looked up afterwards.
            List<ParameterizableProperty> properties = new List<ParameterizableProperty>();

            if (!IsParameterizationFileExists && !ExecuteEflowSubst())
            {
                throw new Exception("Substitution file generation error.");
            }

            var xmlDoc = new XmlDocument { XmlResolver = null };
            try
            {
                xmlDoc.Load(ParameterizationFileFullPath);

                XmlNodeList selectList = xmlDoc.SelectNodes("//ParameterizedProperty[starts-with(@propId, \"[Operator]\")]/defaultValue");

                if (selectList != null && selectList.Count > 0)
                {
                    foreach (XmlNode node in selectList)
                    {
                        try
                        {
                            // propId syntax: "[Operator]S2@RowGenerator@WriteCustom.total"
                            var regex = new Regex(@"\[Operator\](?<step>[^@]+)@(?<operator>[^@]+)@(?<name>.+)",
                                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
                            // A propId that does not match the pattern gives empty Step, Operator
                            // and Name rather than an error.
                            var match = regex.Match(node.ParentNode.Attributes["propId"].Value);
                            var type = node.ParentNode.Attributes["type"].Value;

                            // Type "encryptedstring" reads the encryptedValue element and other
                            // types read value; a missing element throws and drops this property.
                            // For "multi", an allowedmultivalue of "A@B@C" gives three allowed
                            // values.
                            properties.Add(new ParameterizableProperty
                            {
                                Operator = match.Groups["operator"].Value,
                                Step = match.Groups["step"].Value,
                                Name = match.Groups["name"].Value,
                                Type = type,
                                Value = (type == "encryptedstring") ? node.ParentNode["encryptedValue"].InnerText : node.ParentNode["value"].InnerText,
                                DefaultValue = node.InnerText,
                                AllowedValues = (type == "multi") ? node.ParentNode.Attributes["allowedmultivalue"].Value.Split('@') : new string[] { }
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(string.Format("An error occurred reading the operator property: {0}{1}{1}Error Message: {2}", node.InnerText, Environment.NewLine, ex.Message));
                        }
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.Warn("Exception occured while loading parameterizable properties list.", ex);
            }
            catch (XmlException ex)
            {
                Logger.Warn("Failed to load XML file while loading parameterizable properties list.", ex);
            }

            LoadParameterizedProperties(properties);
            
            return properties;
        }

        /// <summary>
        /// Get parameterization that includes only changed properties.
        /// </summary>
        /// <returns>Dictionary with [Property fullname] -> value pairs.</returns>
        private IDictionary<string, string> GetStringParameterization()
        {
            // An unloaded cache yields an empty dictionary, and duplicate keys would make Add
            // throw.
            IDictionary<string, string> changedProperties = new Dictionary<string, string>();

            if (_parameterizableProperties != null)
            {
                foreach (var propertyItem in _parameterizableProperties.Where(p => p.Value != p.DefaultValue))
                {
                    string fullName = GetParameterKey(propertyItem);
                    changedProperties.Add(fullName, propertyItem.Value);
                }
            }

            return changedProperties;
        }

        private string GetParameterKey(ParameterizableProperty property)
        {
            return string.Format("[Operator]{0}@{1}@{2}",
                                        property.Step,
                                        property.Operator,
                                        property.Name);
        }

        private bool ExecuteEflowSubst()
        {
            // Runs eflowsubst.exe in the dataflow folder on the .rpx, which writes the
            // substitution file there. It returns true only for exit code 0, and a failure to
            // start the process throws instead of returning false.
            this.InitializeEnvironmentVariables();

            // Same stem that DataflowFullName builds.
            var dataflow = ProjectName + DataflowNamePartsSep + ProjectVersion + DataflowNamePartsSep + DataflowName;
            var workingDir = DataflowDirectory;
            
            string eflowsubstParams = string.Format(@"-x ""{0}""", dataflow + ".rpx");
            Logger.DebugFormat("Starting eflowsubst. Parameters: {0}", eflowsubstParams);
            var eflowsubstStartInfo = new ProcessStartInfo(Path.Combine(_envVars["EXP_HOME"], @"bin\eflowsubst.exe"))
            {
                Arguments = eflowsubstParams,
                RedirectStandardOutput = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
                WorkingDirectory = workingDir,
                UseShellExecute = false,
            };

            foreach (KeyValuePair<string, string> envVar in _envVars)
            {
                eflowsubstStartInfo.EnvironmentVariables[envVar.Key] = envVar.Value;
            }

            var process = Process.Start(eflowsubstStartInfo);
            // Blocks until eflowsubst exits; its redirected standard error is read and dropped, so
            // that it never fills up.
            process.StandardError.ReadToEnd();
            // Polls once a second until the process exits; Refresh only updates the cached process
            // data.
            do
            {
                if (!process.HasExited)
                {
                    process.Refresh();
                }
            } while (!process.WaitForExit(1000));

            var result = process.ExitCode == 0;
            Logger.DebugFormat("Eflowsubst exited with the code: {0}", process.ExitCode);
            process.Close();

            return result;
        }
        
        private void InitializeEnvironmentVariables()
        {
            // Runs once per instance. Later calls, including those from ExecuteEflowSubst, reuse
            // the dictionary along with any entries Execute has merged in.
            if (_envVars != null) return;

            // The inherited EXP_HOME is used only to filter PATH below; the child's EXP_HOME is
            // replaced by the install base path.
            var expHome = Environment.GetEnvironmentVariable("EXP_HOME");
            string qvBinPath = null;

            // Throws when no install base path is found.
            var installRunningVersion = Utils.GetInstallBasePath(this);
            if (string.IsNullOrEmpty(installRunningVersion))
            {
                var message = string.Format("QlikView Renrebex Engine installation not found. The registry path was not found: HKLM/{0}/{1}/{2}", RegistryConstants.RegistryValueNameSoftware, RegistryConstants.RenrebexSoftware, RegistryConstants.Studio);
                Logger.Error(message);
                throw new Exception(message);
            }

            // When an EnginePath override is given, the resolved base path must be an existing
            // directory.
            if (!string.IsNullOrEmpty(EnginePathOverride)
                && !Directory.Exists(installRunningVersion))
                    throw new DirectoryNotFoundException(string.Format("The EnginePath value is not valid: '{0}'", installRunningVersion));

            var path = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process);
            
            var pathBuilder = new StringBuilder();
            if (!string.IsNullOrEmpty(path))
            {
                string[] paths = path.Split(Path.PathSeparator);
                foreach (var pathRow in paths)
                {
                    // Keeps a PATH entry unless EXP_HOME is set and the entry starts with it. E.g.
                    // with EXP_HOME C:\E and PATH C:\E\bin;C:\Windows, only C:\Windows is kept.
                    if (!(string.IsNullOrEmpty(expHome) || !pathRow.StartsWith(expHome)))
					{
                        continue;
					}

                    if (pathBuilder.Length > 0) pathBuilder.Append(';');
                    pathBuilder.Append(pathRow);
                }
            }

            // Install folders come first, in this order: usr\lib, lib, usr\local\bin, usr\bin,
            // bin, Studio and Repository\bin, followed by the filtered inherited PATH.
            var sb = new StringBuilder();
            var repoBinPath = Path.Combine("Repository", "bin");
            var usrPath = Path.Combine(installRunningVersion, "usr");
            usrLibPath = Path.Combine(usrPath, "lib");
            sb.Append(usrLibPath);
            sb.Append(";");
            sb.Append(Path.Combine(installRunningVersion, "lib"));
            sb.Append(";");
            sb.Append(Path.Combine(Path.Combine(usrPath, "local"), "bin"));
            sb.Append(";");
            sb.Append(Path.Combine(usrPath, "bin"));
            sb.Append(";");
            sb.Append(Path.Combine(installRunningVersion, "bin"));
            sb.Append(";");
            sb.Append(Path.Combine(installRunningVersion, "Studio"));
            sb.Append(";");
            sb.Append(Path.Combine(installRunningVersion, repoBinPath));
            sb.Append(";");
            sb.Append(pathBuilder);
            
            // Each child process receives these entries on top of its inherited environment, plus
            // any ExtraEnvVars merged later.
            _envVars                  = new Dictionary<string, string>();               
            _envVars["PATH"]          = sb.ToString();      
            _envVars["EXP_STUDIO_RUNNING_VERSION"] = qvBinPath;
            _envVars["EXP_HOME"]      = installRunningVersion;
        }

        /// <summary>
        /// Get all qlikview operators from current dataflow
        /// </summary>
        /// <returns>list of qlikview operators</returns>
        private IList<OperatorBase> GetQvOperators()
        {
            // Rebuilds the write operator list. It reads the .rpx for operatorRef entries of type
            // out-datascript, loads each through LoadOperatorFromFile, and watches every file that
            // yields an operator. Load errors are logged, and whatever was found so far is
            // returned.
            IList<OperatorBase> QVoperators = new List<OperatorBase>();
            // The watchers of an earlier call are replaced below.
            Dispose();
            // Dispose does not empty the list, so it is cleared here before the new watchers are
            // added.
            _operatorWatchers.Clear();

            var document = new XmlDocument { XmlResolver = null };
            var fileToBeSearched = new List<string>();

            try
            {
                using (var fs = new FileStream(RpxFileFullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    document.Load(fs);
                }

                // search for "out-datascript" with type DataScript(RowWriter), it can be QlikView operator.
                XmlNodeList operatorFileNodeList = document.SelectNodes("//operatorRef[@optype=\"out-datascript\"]/operatorFile");
                if (operatorFileNodeList != null && operatorFileNodeList.Count > 0)
                {
					fileToBeSearched.AddRange(operatorFileNodeList.Cast<XmlNode>().Select(fileNode => Path.Combine(DataflowDirectory, fileNode.InnerText)));
                }

                foreach (var file in fileToBeSearched)
                {
                    var operatorBase = this.LoadOperatorFromFile(file);
                    if (operatorBase != null)
                    {
                        QVoperators.Add(operatorBase);
                        // When an operator file changes, it is reloaded, and UpdateOperator
                        // receives the new copy and the watched instance.
                        _operatorWatchers.Add(new FileWatcher<OperatorBase>(file, operatorBase, q =>
                        {
                            OperatorBase updatedOperator = this.LoadOperatorFromFile(q.FileName);
                            this.UpdateOperator(updatedOperator, q);
                        }));
                    }
                }

                // A change to the .rpx reloads both cached lists and raises OnDataflowChanged.
                _dataflowWatcher = new FileWatcher<Dataflow>(RpxFileFullPath, this, d =>
                    {
                        // This callback replaces every watcher, its own included, by going back
                        // through GetQvOperators.
                        this._parameterizableProperties = this.LoadParameterizableProperties();
                        this._operators = this.GetQvOperators();
                        this.RaiseOnDataflowChanged(this);
                    });
            }
            catch (NullReferenceException ex)
            {
                Logger.Warn("Exception occured while loading operators list.", ex);
            }
            catch (XmlException ex)
            {
                Logger.Warn("Failed to load XML file while loading operators list.", ex);
            }
            catch (IOException ex)
            {
                Logger.Warn("Exception occured while loading operators list.", ex);
            }

            return QVoperators;
        }

        /// <summary>
        /// Update the target operator with the source operator properties
        /// </summary>
        /// <param name="sourceOperator"> The source of expected data</param>
        /// <param name="targetOperator"> The target operator to be updated</param>
        protected virtual void UpdateOperator(OperatorBase sourceOperator, OperatorBase targetOperator)
        { 
        }

        /// <summary>
        /// For common operators, this method retrieves operator properties like appName, qvwFilePath, and folder path
        /// </summary>
        /// <param name="fileName">rulefile xml absolute path</param>
        /// <returns>QlikView operator base class instance, or null in this base implementation</returns>
        protected virtual OperatorBase LoadOperatorFromFile(String fileName)
        {
            // This base version parses the file and looks up the first matching operator's
            // connection folder, rule and code text, but builds no operator; overrides supply the
            // result. Parse and I/O errors are logged.
            var document = new XmlDocument { XmlResolver = null };
            try
            {
                using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    document.Load(fs);
                }

                // DataScript(RowWriter) operator (which is execution target) will have a "resolverKey" attribute starting with "extension:WriteCustom:Renrebex.Domain.Artifact.Custom.CustomOperatorDescriptor:renrebex_QlikViewLibrary:" and containing ":WriteQlikView".
                XmlNodeList operatorNodeList = document.SelectNodes("//operator[starts-with(@resolverKey, \"extension:WriteCustom:Renrebex.Domain.Artifact.Custom.CustomOperatorDescriptor:renrebex_QlikViewLibrary:\") and contains(@resolverKey, \":WriteQlikView\")]");
                
                if (operatorNodeList != null && operatorNodeList.Count > 0)
                {
                    string connectionParameterName;
                    var connectFolderPath = GetConnectionFolderPath(document, out connectionParameterName);
                    // With no resolvable folder, the operator's fileName attribute is used alone;
                    // an empty folder leaves it unchanged under Path.Combine.
                    var operatorFilePath = connectFolderPath != null ? Path.Combine(connectFolderPath, operatorNodeList[0].Attributes["fileName"].Value) : operatorNodeList[0].Attributes["fileName"].Value;

                    var pageNode = document.SelectNodes("//page");
                    
                    XmlNodeList ruleInstanceNodeList = operatorNodeList[0].SelectNodes("descendant::ruleinstances/ruleinstance");
                    if (ruleInstanceNodeList.Count > 0)
                    {
                        // The first ruleinstance's ruleref selects the rule by name, and the first
                        // code child of that rule is read.
                        string ruleRef = ruleInstanceNodeList[0].Attributes["ruleref"].Value;
                        XmlNodeList ruleNodeList = document.SelectNodes("//rules/rule[@name=\"" + ruleRef + "\"]");
                        if (ruleNodeList.Count > 0)
                        {
                            XmlNodeList codeNodeList = ruleNodeList[0].SelectNodes("code");
                            var totalRowCountPropertyName = codeNodeList.Count > 0 ? codeNodeList[0].InnerText : "";
                        }
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.Warn(string.Format("Exception occured while loading operator from an OPX file: \"{0}\"", fileName), ex);
            }
            catch (XmlException ex)
            {
                Logger.Warn(string.Format("Failed to load operator from OPX file: \"{0}\"", fileName), ex);
            }
            catch (IOException ex)
            {
                Logger.Warn(string.Format("Exception occured while loading operator from an OPX file: \"{0}\"", fileName), ex);
            }

            return null;
        }

        /// <summary>
        /// Obtains QlikView application file directory path.
        /// </summary>
        /// <param name="doc">document to find path</param>
        /// <returns>QlikView application file directory path or empty string if connection directory path not found.</returns>
        protected string GetConnectionFolderPath(XmlDocument doc, out string parameterName)
        {
            // Only a single connect_params Path param is used; zero or several give an empty
            // string. A literal value attribute wins; otherwise a parameterized entry is resolved
            // through GetParameterValue, which returns null when neither source has the name.
            string connectFolderPath = string.Empty;
            parameterName = string.Empty;
            XmlNodeList connectParamsNodeList = doc.SelectNodes("//connect_params/param[@key=\"Path\"]");
            if (connectParamsNodeList.Count == 1)
            {
                XmlNode pathNode = connectParamsNodeList[0];
                var valueAttr = pathNode.Attributes["value"];
                if (valueAttr != null)
                {
                    connectFolderPath = valueAttr.Value;
                }
                else if (pathNode.Attributes["parameterized"] != null &&
                    pathNode.Attributes["parameterized"].Value.Equals("true", StringComparison.InvariantCultureIgnoreCase) &&
                    pathNode.Attributes["parametername"] != null)
                {
                    parameterName = pathNode.Attributes["parametername"].Value;
                    connectFolderPath = GetParameterValue(parameterName);
                }
            }

            return connectFolderPath;
        }

        protected string GetParameterValue(string parameterName)
        {
            // Command-line overrides win over the selected configuration, which is consulted only
            // when the selection is non-empty.
            string result = null;
            if (this.OverrideParameters != null && this.OverrideParameters.ContainsKey(parameterName))
            {
                result = this.OverrideParameters[parameterName];
            }
            else if (this.SelectedConfigurationsParameter != null && !this.SelectedConfigurationsParameter.IsEmpty())
            {
                result = GetValueFromSelectedConfiguration(parameterName);
            }

            return result;
        }

        protected string GetValueFromSelectedConfiguration(string parameterName)
        {
            if (SelectedConfigurationsParameter == null) return null;
            string result = null;
            // Looks the name up in the selected value set of the configurations loaded from
            // ConfigurationsDirectory; SelectedConfigurationsParameter itself is only checked for
            // null.
            if (Configurations.SelectedValueSetProperties.ContainsKey(parameterName))
            {
                result = Configurations.SelectedValueSetProperties[parameterName].Value;
            }  
 
            return result;
        }

        protected void RaiseOnOperatorChanged(OperatorBase operatorBase)
        {
            if (OnOperatorChanged != null)
            {
                // The sender is the operator, not this dataflow.
                OnOperatorChanged(operatorBase, new EventArgs());
            }
        }

        private void RaiseOnDataflowChanged(Dataflow dataflow)
        {
            if (OnDataflowChanged != null)
            {
                OnDataflowChanged(dataflow, new EventArgs());
            }
        }

        #endregion

        #region IDisposable members

        public void Dispose()
        {
            // Disposes every operator watcher and the .rpx watcher but keeps the references;
            // GetQvOperators calls this before rebuilding them.
            foreach (var watcher in _operatorWatchers)
            {
                watcher.Dispose();
            }

            if (_dataflowWatcher != null)
            {
                _dataflowWatcher.Dispose();
            }
        }

        #endregion IDisposable members

        /// <summary>
        /// One static logger named ConnectorLogger, shared by every instance and subclass.
        /// </summary>
        protected static readonly ILog Logger = LogManager.GetLogger("ConnectorLogger");
    }
}
