namespace Renrebex.Deployment
{
    /// <summary>
    /// A write operator of a dataflow, read from its operator file.
    /// </summary>
    public class OperatorBase
    {
        public string Name { get; set; }

        public string Step { get; set; }

        public string FileName { get; set; }

        public string FullName
        {
            get { return Utils.GetQualifiedOperatorName(Step, Name); }
        }
    }
}
