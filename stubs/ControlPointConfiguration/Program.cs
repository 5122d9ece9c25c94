// Stand-in for the installed ControlPoint configuration tool, an outside program: it reports the
// switches it was started with and the settings of its own .exe.config.
using System;
using System.Configuration;

namespace ControlPointConfiguration
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("ControlPoint configuration stand-in started with: {0}", string.Join(" ", args));
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                Console.WriteLine("{0}={1}", key, ConfigurationManager.AppSettings[key]);
            }
        }
    }
}
