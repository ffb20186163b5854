using System;

namespace Renrebex.Deployment.ExecutionHistory
{
    /// <summary>
    /// One entry of the run history, as serialized by DataflowExecutionLogger.
    /// </summary>
    public class DataflowExecution
    {
        public string DataflowName { get; set; }

        public string PackagePath { get; set; }

        public string ProjectName { get; set; }

        public string ProjectVersion { get; set; }

        public DateTime ExecutionDate { get; set; }

        public bool Success { get; set; }

        public bool ParameterizationUsed { get; set; }
    }
}
