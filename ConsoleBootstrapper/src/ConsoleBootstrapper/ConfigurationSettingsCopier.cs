/*
 * Copies single appSettings entries from a source configuration into a config file at a given
 * path. The constructor opens the target file once. Each CopySetting call reads the key from the
 * source, adds the key to the target or overwrites it there, and saves. Configuration errors
 * raised during a copy are printed through the messageable rather than thrown to the caller.
 */
using System.Configuration;
using System.Linq;
using ExecutionUtil;

namespace ConsoleBootstrapper
{
    public class ConfigurationSettingsCopier
    {
        private readonly Configuration sourceConfiguration;
        private readonly Configuration targetConfiguration;
        private readonly IMessageable messageable;

        public ConfigurationSettingsCopier(Configuration sourceConfiguration, string targetConfigFile, IMessageable messageable)
        {
            this.messageable = messageable;
            this.sourceConfiguration = sourceConfiguration;

            var map = new ExeConfigurationFileMap { ExeConfigFilename = targetConfigFile };
            // ConfigurationUserLevel.None opens the file at the mapped path as a plain exe config,
            // with no per-user layer.
            targetConfiguration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }

        public void CopySetting(string settingKey)
        {
            try
            {
                var sourceSettingCollection = sourceConfiguration.AppSettings.Settings;
                // A key missing from the source is still written to the target with an empty
                // value, after an info message. For example, if "Email" is absent from the source,
                // the target ends up with Email = "".
                var settingValue = string.Empty;
                if (sourceSettingCollection.AllKeys.Contains(settingKey))
                {
                    settingValue = sourceSettingCollection[settingKey].Value;
                }
                else
                {
                    messageable.ShowInfoMessage(string.Format("SettingKey '{0}' does not exists in source configuration", settingKey));
                }

                var targetSettingCollection = targetConfiguration.AppSettings.Settings;
                // Adding when the key is absent and overwriting when it is present keeps one entry
                // per key across repeated copies.
                if (!targetSettingCollection.AllKeys.Contains(settingKey))
                {
                    targetSettingCollection.Add(settingKey, settingValue);
                }
                else
                {
                    targetSettingCollection[settingKey].Value = settingValue;
                }

                // This saves once per copied key, writing only the changed properties.
                targetConfiguration.Save(ConfigurationSaveMode.Modified);
            }
            catch (ConfigurationErrorsException exception)
            {
                // Only ConfigurationErrorsException is caught here; any other exception type
                // reaches the caller.
                messageable.ShowErrorMessage(string.Format("Error writing app settings exception raised: '{0}' \n '{1}'", exception.Message, exception.StackTrace));
            }
        }
    }
}
