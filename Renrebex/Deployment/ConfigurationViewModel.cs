using System;
using System.Collections.Generic;
using System.Linq;
using Renrebex.Studio.Platform;

namespace Renrebex.Deployment
{
  public class ConfigurationViewModel : ViewModelBase
  {
    public ConfigurationViewModel(Configuration configuration)
    {
      Configuration = configuration;
    }

    public Configuration Configuration { get; private set; }

    private bool isSelected;
    public bool IsSelected
    {
      get { return isSelected; }
      set
      {
        isSelected = value;
        OnPropertyChanged("IsSelected");
        // A value set is defaulted to the first one only if none was chosen yet, so an earlier
        // choice survives deselecting and reselecting.
        if (isSelected && string.IsNullOrEmpty(selectedValueSet) && Configuration.ValueSetNames.Count() > 0)
          SelectedValueSet = Configuration.ValueSetNames.FirstOrDefault();
        // Raised on every set, deselection included, so listeners rebuild the merged values either
        // way.
        OnPropertyChanged("SelectedValueSetProperties");
      }
    }

    private string selectedValueSet = string.Empty;
    public string SelectedValueSet
    {
      get { return selectedValueSet; }
      set 
      { 
        selectedValueSet = value;
        OnPropertyChanged("SelectedValueSet");
        OnPropertyChanged("SelectedValueSetProperties");
      }
    }

    /// <summary>
    /// Empty, never null, unless this configuration is selected and the chosen name is one of its
    /// value sets.
    /// </summary>
    public Dictionary<string, string> SelectedValueSetProperties
    {
      get 
      {
        if (Configuration.ValueSetNames.Contains(SelectedValueSet) && IsSelected)
          return Configuration.GetValueSetProperties(SelectedValueSet);
        else
          return new Dictionary<string, string>();
      }
    }
  }
}
