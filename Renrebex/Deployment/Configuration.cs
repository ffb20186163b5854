using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace Renrebex.Deployment
{
  public class Configuration
  {
    Dictionary<string, Dictionary<string, string>> configurationDictionary = new Dictionary<string, Dictionary<string, string>>();
    public Configuration(string xmlPath)
    {
      FileInfo file = new FileInfo(xmlPath);
      if (!file.Exists)
        throw new FileNotFoundException("The configuration could not be found", xmlPath);

      Name = file.Name;
      int firstSplit = Name.IndexOf('.');
      int secondSplit = -1;
      if (firstSplit != -1)
        secondSplit = Name.IndexOf('.', firstSplit + 1);

      ProjectName = secondSplit != -1 ? Name.Substring(0, secondSplit) : string.Empty;

      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;
      doc.Load(xmlPath);
      var valueSets = doc.SelectNodes("//valueSets/valueSet");
      foreach (XmlNode valueSet in valueSets)
      {
        var name = valueSet.Attributes["id"].Value;
        var dictionary = new Dictionary<string,string>();
        foreach (XmlNode parameter in valueSet.SelectNodes("*"))
        {
          var key = parameter.Attributes["parameter"].Value;
          var value = parameter.InnerText;
          dictionary[key] = value;
        }
        configurationDictionary[name] = dictionary;
      }
    }

    public string Name { get; private set; }
    public string ProjectName { get; private set; }

    public IEnumerable<string> ValueSetNames { get { return configurationDictionary.Keys; } }
    public Dictionary<string, string> GetValueSetProperties(string name)
    {
      return configurationDictionary[name];
    }
  }
}
