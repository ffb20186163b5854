using System;
using System.Collections.Generic;

namespace Renrebex.Deployment
{
  public class SelectedConfigurationInfo : List<ConfigurationSelection>
  {
    public SelectedConfigurationInfo()
    {
    }

    public SelectedConfigurationInfo(Dictionary<string, string> dictionary)
    {
      // Keys are ignored; each value is parsed as one parameter.
      foreach (var kvp in dictionary)
        AddConfiguration(kvp.Value);
    }

    public SelectedConfigurationInfo(string configurationParameterValue)
    {
      AddConfiguration(configurationParameterValue);
    }

    /// <summary>
    /// Example: file "a.xml" with set "Prod" gives " --configuration a.xml[Prod]" or
    /// "Configuration=a.xml[Prod];". Entries are concatenated in list order.
    /// </summary>
    static string etaskParameterFormat = " --configuration {0}[{1}]";
    static string connectorParameterFormat = "Configuration={0}[{1}];";

    public string GetETaskParameterString()
    {
      return BuildParameterString(etaskParameterFormat);
    }

    public string GetConnectorParameterString()
    {
      return BuildParameterString(connectorParameterFormat);
    }

    public bool IsEmpty()
    {
      return this.Count == 0;
    }

    private string BuildParameterString(string format)
    {
      var builder = string.Empty;
      foreach (var selected in this)
        builder += string.Format(format, selected.ConfigurationFileName, selected.ValueSetName);
      return builder;
    }

    private void AddConfiguration(string configurationParameterValue)
    {
      // Needs exactly five parts: "p.q.cfg.xml[Prod]" gives project "p.q", file "p.q.cfg.xml" and
      // set "Prod". Any other count is dropped silently.
      var splits = configurationParameterValue.Split(new[] { '.', '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
      if (splits.Length != 5)
        return;
      var configurationFileName = string.Format("{0}.{1}", splits[0], splits[1]);
      Add(
        new ConfigurationSelection(configurationFileName, string.Format("{0}.{1}.{2}", configurationFileName, splits[2], splits[3]), splits[4]));
    }
  }
}
