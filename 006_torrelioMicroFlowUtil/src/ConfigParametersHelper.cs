/*
 * Keeps one process-wide MicroFlowConfig read from ConfigParameters.xml and looks up parameter
 * values by name in it. The file sits in a Config folder one level above the executing assembly's
 * directory. FindValue loads it lazily on first use. A missing folder or file, or XML that fails
 * to deserialize, leaves the previous config in place, and lookups then return null.
 */
using torrelio.MicroFlow.Model.Config;
using torrelio.MicroFlow.Util;
using System;
using System.IO;
using System.Reflection;

namespace torrelio.MicroFlow.Util
{
    public class ConfigParametersHelper
    {
        private static object _lock = new object();
        
        private static ConfigParametersHelper _instance;
        
        /// <summary>
        /// Static, so every caller shares one config; it is replaced only by a successful
        /// deserialization.
        /// </summary>
        private static MicroFlowConfig _config;

        private ConfigParametersHelper() { }

        public static ConfigParametersHelper Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new ConfigParametersHelper();
                    }
                    return _instance;
                }
            }
        }
        
        public void UpdateConfigParameters()
        {
            var absoluteFileDirectory = FileDirectoryFiles();

            if (Directory.Exists(absoluteFileDirectory))
            {
                var filePath = Path.Combine(absoluteFileDirectory, "ConfigParameters.xml");
                if (File.Exists(filePath))
                {
                    try
                    {
                        // XmlDeserialize turns any failure into an XmlException, which is ignored
                        // here.
                        _config = File.ReadAllText(filePath).XmlDeserialize<MicroFlowConfig>();
                    }
                    catch (Exception) { /*Just ignore it */ }
                }
            }
        }

        private string FileDirectoryFiles()
        {
            // Example: an assembly in /app/bin gives the parent /app and the result /app/Config.
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var parentDirectory = Directory.GetParent(path).FullName;

            return Path.Combine(parentDirectory, "Config");
        }

        public string FindValue(string valueSearch)
        {
            // While no config has loaded, each call retries the file, so a file added later is
            // picked up without a restart.
            if(_config == null)
            {
                UpdateConfigParameters();
            }
            if (_config == null)
                return null;
            // Owners are searched in order and the first non-empty value wins. Within an owner
            // only the first entry with that name is checked, and if its value is empty the search
            // moves on to the next owner.
            foreach (var configPrm in _config.Owners)
            {
                if (configPrm.ConfigParameters != null)
                {
                    var value = configPrm.ConfigParameters.Find(x => x.Name == valueSearch);
                    if (value != null && !String.IsNullOrEmpty(value.Value))
                    {
                        return value.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Searches only the given owner and never loads the shared config; a null owner, no match
        /// or an empty value gives null.
        /// </summary>
        public string FindValue(Owner configPrm, string valueSearch)
        {
            if (configPrm != null && configPrm.ConfigParameters != null)
            {
                var value = configPrm.ConfigParameters.Find(x => x.Name == valueSearch);
                if (value != null && !String.IsNullOrEmpty(value.Value))
                {
                    return value.Value;
                }
            }
            return null;
        }
    }
}
