/*
 * Locates the service's config file by a fixed name inside a given folder, opens it once in the
 * constructor and keeps its appSettings. The getters read from those settings by key, and a
 * missing key throws ConfigurationErrorsException naming it.
 */
using System.Configuration;
using System.Globalization;
using System.IO;

namespace SC.Common
{
    /// <summary>
    /// Reads the communication settings from the management server's config file in a folder.
    /// </summary>
    public class ServiceConfigFileHelper
    {
        private const string CONFIG_FILE = "SC.Server.WindowsService.exe.config";
        private readonly KeyValueConfigurationCollection _settings;

        /// <summary>
        /// Opens the config file in the folder; a missing file throws FileNotFoundException.
        /// </summary>
        public ServiceConfigFileHelper(string folder)
        {
            string configPath = Path.Combine(folder, CONFIG_FILE);
            if (!File.Exists(configPath))
                throw new FileNotFoundException("The server's config file was not found.", configPath);

            ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = configPath };
            _settings = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;
        }

        public string GetClientCommAddress()
        {
            return GetSetting("ClientCommAddress");
        }

        public int GetClientCommPort()
        {
            // Parsed with the invariant culture, so "8530" gives 8530 on any system locale; an
            // empty or non-numeric value throws FormatException, and one beyond int range throws
            // OverflowException.
            return int.Parse(GetSetting("ClientCommPort"), CultureInfo.InvariantCulture);
        }

        public int GetAdminPort()
        {
            return int.Parse(GetSetting("AdminPort"), CultureInfo.InvariantCulture);
        }

        private string GetSetting(string key)
        {
            // The collection's indexer gives null for an absent key, which is turned into the
            // named error below.
            KeyValueConfigurationElement setting = _settings[key];
            if (setting == null)
                throw new ConfigurationErrorsException(string.Format("The setting \"{0}\" is missing.", key));
            return setting.Value;
        }
    }
}
