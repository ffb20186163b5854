using Renrebex.Studio.Platform;

namespace Renrebex.Deployment
{
    /// <summary>
    /// Value passes through to the dataflow's own property, read by UpdateSubstitutionFile.
    /// </summary>
    public class ParameterizablePropertyViewModel : ViewModelBase
    {
        /// <summary>
        /// Edits to Value go straight to this property object, which UpdateSubstitutionFile reads.
        /// </summary>
        private readonly Dataflow.ParameterizableProperty property;

        public ParameterizablePropertyViewModel(Dataflow.ParameterizableProperty property)
        {
            this.property = property;
        }

        public string Name
        {
            get { return this.property.Name; }
        }

        public string ParameterName
        {
            get { return this.property.ParameterName; }
        }

        public string DefaultValue
        {
            get { return this.property.DefaultValue; }
        }

        public string Value
        {
            get { return this.property.Value; }
            set
            {
                this.property.Value = value;
                // Only Value raises change notifications. Name, ParameterName and DefaultValue are
                // read through, so changes made elsewhere do not refresh the view.
                this.OnPropertyChanged("Value");
            }
        }
    }
}
