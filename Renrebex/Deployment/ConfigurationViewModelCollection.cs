using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace Renrebex.Deployment
{
  public class ConfigurationViewModelCollection : List<ConfigurationViewModel>
  {
    public event EventHandler OnConfigurationValuesChange = null;

    /// <summary>
    /// Hides List.Add instead of overriding it, so items added through a List reference, AddRange
    /// or Insert are never hooked and never trigger a reload.
    /// </summary>
    public new void Add(ConfigurationViewModel vm)
    {
      base.Add(vm);
      vm.PropertyChanged += new PropertyChangedEventHandler(vm_PropertyChanged);
    }

    Dictionary<string, ParameterValueReference> selectedValueSetProperties = new Dictionary<string, ParameterValueReference>();

    public Dictionary<string, ParameterValueReference> SelectedValueSetProperties
    {
      get { return selectedValueSetProperties; }
    }

    /// <summary>
    /// Lists each selected configuration with its project and current value set, in list order.
    /// </summary>
    public SelectedConfigurationInfo GetConfigurationSelectionString()
    {
      var selectedConfigurationInfo = new SelectedConfigurationInfo();
      foreach (var configuration in this)
      {
        if (configuration.IsSelected)
          selectedConfigurationInfo.Add(
            new ConfigurationSelection(configuration.Configuration.ProjectName, configuration.Configuration.Name, configuration.SelectedValueSet));
      }
      return selectedConfigurationInfo;
    }

    public void SetConfigurationSelections(SelectedConfigurationInfo configurationSelection)
    {
      if (configurationSelection == null)
        return;

      foreach (var selection in configurationSelection)
      {
        // Compares Configuration.Name with ConfigurationFileName; selections with an unknown
        // configuration or value set are skipped.
        var vm = this.FirstOrDefault(v => v.Configuration.Name == selection.ConfigurationFileName);
        if (vm != null && vm.Configuration.ValueSetNames.Contains(selection.ValueSetName))
        {
          // Select first, because selecting may default the value set, which the next line then
          // overrides.
          vm.IsSelected = true;
          vm.SelectedValueSet = selection.ValueSetName;
        }
      }
    }

    void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      Trace.WriteLine(string.Format("PROPERTY CHANGE: {0}", e.PropertyName));
      if (e.PropertyName == "SelectedValueSetProperties")
      {
        var vm = sender as ConfigurationViewModel;
        // Events from view models no longer in the list are ignored.
        if (vm != null && Contains(vm))
          LoadSelectedValueSetProperties();
      }
    }

    void LoadSelectedValueSetProperties()
    {
      // Rebuilt from scratch on each change. On a duplicate key the first selected configuration
      // in list order wins, and later ones are only traced.
      selectedValueSetProperties.Clear();

      foreach (var vm in this)
      {
        if (vm.IsSelected)
        {
          foreach (var kvp in vm.SelectedValueSetProperties)
          {
            if (selectedValueSetProperties.ContainsKey(kvp.Key))
            {
              Trace.WriteLine(string.Format("The key '{0}' already exists in the set of selected values. It was added already by configuration '{1}' and attempted to be added by '{2}'",
                kvp.Key,
                selectedValueSetProperties[kvp.Key].ConfigurationName,
                vm.Configuration.Name
                ));
              continue;
            }

            selectedValueSetProperties.Add(kvp.Key, new ParameterValueReference(kvp.Key, kvp.Value, vm.Configuration.Name, vm.SelectedValueSet));
          }
        }
      }
      FireOnConfigurationValuesChange();
    }

    private void FireOnConfigurationValuesChange()
    {
      if (OnConfigurationValuesChange != null)
        OnConfigurationValuesChange(this, EventArgs.Empty);
    }
  }
}
