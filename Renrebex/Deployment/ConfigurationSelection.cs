using System.IO;

namespace Renrebex.Deployment
{
  /// <summary>
  /// Ties one parameter value to the configuration and value set it came from.
  /// </summary>
  public class ParameterValueReference
  {
    public ParameterValueReference(string name, string value, string configurationName, string valueSetName)
    {
      Name = name;
      Value = value;
      ConfigurationName = configurationName;
      ValueSetName = valueSetName;
    }

    public string Name { get; private set; }
    public string Value { get; private set; }
    public string ConfigurationName { get; private set; }
    public string ValueSetName { get; private set; }

    /// <summary>
    /// Yields only the value, so anything that displays this object shows the bare value.
    /// </summary>
    public override string ToString()
    {
      return Value;
    }
  }

  public class ConfigurationSelection
  {
    public ConfigurationSelection(string projectName, string configurationFileName, string valueSetName)
    {
      ConfigurationFileName = configurationFileName;
      // Only the last extension is dropped: "a.b.cfg.xml" gives "a.b.cfg".
      ConfigurationName = Path.GetFileNameWithoutExtension(configurationFileName);
      ValueSetName = valueSetName;
      ProjectName = projectName;
    }

    public string ConfigurationFileName { get; private set; }
    public string ConfigurationName { get; private set; }
    public string ValueSetName { get; private set; }
    public string ProjectName { get; private set; }

  }
}
