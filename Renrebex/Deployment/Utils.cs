using System;
using System.IO;
using Microsoft.Win32;

namespace Renrebex.Deployment
{
    public static class Utils
    {
        /// <summary>
        /// The name under which an operator of a step is known, e.g. "Step1.WriteSales".
        /// </summary>
        public static string GetQualifiedOperatorName(string step, string operatorName)
        {
            return string.Format("{0}.{1}", step, operatorName);
        }

        /// <summary>
        /// The user's application data folder of this product; it is created when missing.
        /// </summary>
        public static string GetUserAppDataPath()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    RegistryConstants.RenrebexSoftware, "brivaTro");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// One view model for each configuration file in the folder; none when the folder is missing.
        /// </summary>
        public static ConfigurationViewModelCollection LoadConfigurations(DirectoryInfo directory)
        {
            var configurations = new ConfigurationViewModelCollection();
            if (directory.Exists)
            {
                foreach (var file in directory.GetFiles())
                {
                    configurations.Add(new ConfigurationViewModel(new Configuration(file.FullName)));
                }
            }

            return configurations;
        }

        /// <summary>
        /// The engine's install folder: the dataflow's EnginePath when it has one, else the folder
        /// registered under HKLM\Software\renrebex-software\studio, else null.
        /// </summary>
        public static string GetInstallBasePath(Dataflow dataflow)
        {
            if (dataflow != null && !string.IsNullOrEmpty(dataflow.EnginePathOverride))
            {
                return dataflow.EnginePathOverride;
            }

            using (var key = Registry.LocalMachine.OpenSubKey(Path.Combine(RegistryConstants.RegistryValueNameSoftware, RegistryConstants.RenrebexSoftware, RegistryConstants.Studio)))
            {
                return key == null ? null : key.GetValue(null) as string;
            }
        }
    }
}
