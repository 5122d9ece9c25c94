/*
 * Picks uninstall, repair or install work in MainConsole by looking for switches in the joined
 * argument text, and hands that text and this program's own configuration to the chosen method.
 */
using System.Configuration;

namespace ConsoleBootstrapper
{
    internal class Program
    {
        /// <summary>
        /// "-u" uninstalls and "-r" repairs; anything else installs. The arguments are handed on
        /// unchanged.
        /// </summary>
        private static void Main(string[] args)
        {
            string arguments = string.Join(" ", args);
            // ConfigurationUserLevel.None opens the application-wide .exe.config, not a per-user
            // file.
            Configuration sourceConfiguration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            MainConsole mainConsole = new MainConsole();

            // The match is a substring test on the joined text, and uninstall is tested first, so
            // "-r -u" uninstalls.
            if (arguments.Contains("-u"))
            {
                mainConsole.RunUninstallCommands(arguments, sourceConfiguration);
            }
            else if (arguments.Contains("-r"))
            {
                mainConsole.RunRepairCommands(arguments, sourceConfiguration);
            }
            else
            {
                mainConsole.RunInstallCommands(arguments, sourceConfiguration);
            }
        }
    }
}
