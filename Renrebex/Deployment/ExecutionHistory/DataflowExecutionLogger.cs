/*
 * Keeps a per-user history of dataflow runs in an XML file under the user's application data
 * folder. Load replaces the in-memory list with the file's contents, Add records or updates a run
 * in memory only, and Save writes the full list back, so callers must call Save after Add or after
 * editing DataflowExecutions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Serialization;

namespace Renrebex.Deployment.ExecutionHistory
{
    public class DataflowExecutionLogger
    {
        /// <summary>
        /// Fixed at construction; each instance reads and writes this one file.
        /// </summary>
        private readonly string _filePath;
        private readonly List<DataflowExecution> _dataflowExecutions = new List<DataflowExecution>();

        public DataflowExecutionLogger()
        {
            _filePath = Path.Combine(Utils.GetUserAppDataPath(), "brivaTroExecutions.xml");
        }

        /// <summary>
        /// The live list is returned, so callers' removals change what Save writes.
        /// </summary>
        public IList<DataflowExecution> DataflowExecutions
        {
            get { return _dataflowExecutions; }
        }

        public bool Load()
        {
            var serializer = new XmlSerializer(typeof(List<DataflowExecution>), new [] { typeof(DataflowExecution) });

            try
            {
                //create a new file if it doesn't exist
                bool fileInitialized = File.Exists(_filePath);

                // OpenOrCreate turns a missing file into an empty one; the earlier File.Exists
                // result decides whether to deserialize, since an empty file cannot be parsed.
                using (Stream reader = new FileStream(_filePath, FileMode.OpenOrCreate))
                using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    var loadedExecutions = fileInitialized ? (List<DataflowExecution>)serializer.Deserialize(xmlReader) : new List<DataflowExecution>();
                    // Cleared only after deserializing succeeds, so a failed read leaves the
                    // previous contents in place.
                    _dataflowExecutions.Clear();
                    _dataflowExecutions.AddRange(loadedExecutions);
                }

                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (SecurityException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                //ignore if the execution file has been manually edited
                return true;
            }
        }

        public bool Save()
        {
            var serializer = new XmlSerializer(typeof(List<DataflowExecution>), new [] { typeof(DataflowExecution) });

            try
            {
                // FileMode.Create truncates an existing file, so the file holds exactly the
                // current list.
                using (Stream writer = new FileStream(_filePath, FileMode.Create))
                {
                    serializer.Serialize(writer, _dataflowExecutions);
                }

                return true;
            }
            catch(Exception exception)
            {
                // IO and security failures give false; any other exception goes to the caller.
                if (exception is IOException || exception is SecurityException)
                {
                    return false;
                }

                throw;
            }
        }

        public void Add(string dataflowName, string packagePath, string projectName, string projectVersion, bool success, bool parameterizationUsed)
        {
            // A run is identified by name, package path, project name and version; running the
            // same dataflow twice from the same package and project keeps one entry whose date,
            // success and parameterization flags reflect the later run.
            DataflowExecution execution = _dataflowExecutions.FirstOrDefault(d => d.DataflowName == dataflowName && 
                                                                                  d.PackagePath == packagePath && 
                                                                                  d.ProjectName == projectName && 
                                                                                  d.ProjectVersion == projectVersion);
            if (execution != null)
            {
                execution.ExecutionDate = DateTime.Now;
                execution.Success = success;
                execution.ParameterizationUsed = parameterizationUsed;
            }
            else
            {
                _dataflowExecutions.Add(new DataflowExecution
                                    {
                                        DataflowName = dataflowName,
                                        ProjectName = projectName,
                                        ProjectVersion = projectVersion,
                                        ExecutionDate = System.DateTime.Now,
                                        PackagePath = packagePath,
                                        Success = success,
                                        ParameterizationUsed = parameterizationUsed
                                    });
            }
        }
    }
}
