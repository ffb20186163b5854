/*
 * Holds an operator's name, the name of its step and a list of parameterizable property view
 * models. The list starts empty, and callers can change its contents but not replace it.
 */
using System.Collections.Generic;

namespace Renrebex.Deployment
{
    public class OperatorViewModel
    {
        public OperatorViewModel(string name, string stepName)
        {
            this.Name = name;
            this.StepName = stepName;
            this.ParameterizableProperties = new List<ParameterizablePropertyViewModel>();
        }

        public string Name { get; private set; }
        public string StepName { get; private set; }

        public IList<ParameterizablePropertyViewModel> ParameterizableProperties { get; private set; }
    }
}
