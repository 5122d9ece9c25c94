/*
 * Runs install, repair and uninstall from the console. Each run sequences Commander launches with
 * a copy of chosen appSettings into a config file at a fixed path. Install runs the installer
 * before the copy, so the copy opens the target file after installation. Repair copies and then
 * runs the configuration step. Uninstall copies, runs the configuration step, and only then runs
 * the installer. Every step uses the same args string, and all messages go to the console
 * singleton.
 */
using ExecutionUtil.Execute;
using ControlPointBootStrapper;
using ConsoleBootstrapper.ViewModel;
using System.Configuration;


namespace ConsoleBootstrapper
{
    public class MainConsole
    {
        private const string TargetConfigurationFullPath = @"C:\Program Files\Brabefen\ControlPoint\ControlPointFeatures\ControlPointConfiguration.exe.config";
        public Commander content;
        private ConfigurationSettingsCopier configurationSettingsCopier;

        public MainConsole()
        {
            // The Commander gets console messaging, a console progress factory, a true flag and
            // HideConsole as its callback.
            Commander = new Commander(ConsoleMessageble.Instance, new ConsoleProgressFactory(), true, HideConsole);
        }

        public void RunInstallCommands(string args, Configuration sourceConfiguration)
        {
            // The order matters: the settings copy opens the target config only after the
            // installer has run.
            Commander.LaunchSilentCPInstaller(args);
            CopyConfigurationSettings(sourceConfiguration);
            Commander.LaunchSilentControlPointConfiguration(args);
        }

        public void RunRepairCommands(string args, Configuration sourceConfiguration)
        {
            CopyConfigurationSettings(sourceConfiguration);
            Commander.LaunchSilentControlPointConfiguration(args);
        }

        public void RunUninstallCommands(string args, Configuration sourceConfiguration)
        {   
            CopyConfigurationSettings(sourceConfiguration);
            Commander.LaunchSilentControlPointConfiguration(args);
            // The installer runs last here, after the configuration step has used the copied
            // settings.
            Commander.LaunchSilentCPInstaller(args);
        }

        private void CopyConfigurationSettings(Configuration sourceConfiguration)
        {
            // A new copier on each call reopens the target file, so it sees whatever the preceding
            // step wrote.
            configurationSettingsCopier = new ConfigurationSettingsCopier(sourceConfiguration, TargetConfigurationFullPath, ConsoleMessageble.Instance);

            // Each key is copied and saved separately. A key absent from the source leaves an
            // empty value in the target, and one failing key does not stop the keys after it.
            configurationSettingsCopier.CopySetting("ApplicationPort");
            configurationSettingsCopier.CopySetting("ApplicationServiceAccount");
            configurationSettingsCopier.CopySetting("ServiceAccountPsw");
            configurationSettingsCopier.CopySetting("SiteCollectionAdministratorAccount");
            configurationSettingsCopier.CopySetting("CentralAdminServiceAccount");
            configurationSettingsCopier.CopySetting("Email");
            configurationSettingsCopier.CopySetting("SharePointContentDBServer");
            configurationSettingsCopier.CopySetting("ControlPointServiceDBServer");
            configurationSettingsCopier.CopySetting("SQLAuthentication");
            configurationSettingsCopier.CopySetting("IsSQLSysadminOrFarmAccount");
            configurationSettingsCopier.CopySetting("MultiFarmInstall");
            configurationSettingsCopier.CopySetting("ControlPointURL");
            configurationSettingsCopier.CopySetting("SecondaryLogin");
            configurationSettingsCopier.CopySetting("SQLUserLogin");
            configurationSettingsCopier.CopySetting("SharePointContentDBName");
            configurationSettingsCopier.CopySetting("CPSiteCollectionURL");
            configurationSettingsCopier.CopySetting("CPWebsiteURL");
            configurationSettingsCopier.CopySetting("XCSQLAuthentication");
            configurationSettingsCopier.CopySetting("XCSQLUserLogin");
        }

        public Commander Commander { get; set; }

        /// <summary>
        /// Passed to Commander as its callback; the flag is ignored.
        /// </summary>
        public static void HideConsole(bool show)
        {
        }
    }
}
