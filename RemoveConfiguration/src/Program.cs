/*
 * Looks up an installed product's folder in the machine-wide Uninstall registry entries and, if
 * that folder exists, starts ControlPointConfiguration.exe from its ControlPointFeatures subfolder
 * with the -u argument and the runas verb. Main gets the path from GetControlPointInstallLocation,
 * which asks FindCPUninstallKey for InstallLocation under the native Uninstall key, then under
 * Wow6432Node. Lookup errors become null; a missing path or folder, or any exception in Main, is
 * reported on the console before waiting for a key.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace RemoveConfiguration
{
	internal class Program
	{
        /// <summary>
        /// Each product code names a subkey under the Uninstall keys.
        /// </summary>
        public const string BELVOVAN_PRODUCT_CODE = "{431058DA-6E09-4C5C-A06C-BDCAFC3F0D57}";
        public const string BRABEFEN_PRODUCT_CODE = "{4D0E9BCC-3347-42AB-8495-5B2906239424}";

        private static void Main(string[] args)
		{
			try
			{
				// Called with the default argument, so only the BRABEFEN_PRODUCT_CODE entry is
				// searched.
				string installPath = GetControlPointInstallLocation();
				if (installPath != null)
				{
					if (Directory.Exists(installPath))
					{
						// Adds a separator only when the stored path lacks a trailing backslash,
						// so both C:\App\ and C:\App give C:\App\ControlPointFeatures.
						string newWorkingDirectory = installPath.EndsWith("\\") ? installPath + "ControlPointFeatures" : installPath + "\\ControlPointFeatures";
						string newFile = "ControlPointConfiguration.exe";

						//create Install Config Program
						ProcessStartInfo startInfo = new ProcessStartInfo();
						startInfo.FileName = newFile;
						startInfo.Arguments = "-u";
						startInfo.WorkingDirectory = newWorkingDirectory;
						Process install = new Process();
						startInfo.Verb = "runas";
						install.StartInfo = startInfo;
						// Main does not wait for the started process and ends once Start returns.
						install.Start();
					}
					else
						InstallDirectoryNotFound();
				}
				else
					InstallDirectoryNotFound();
			}
			catch (Exception ex)
			{
				Console.Write("Error happens during call to Configuration Wizard: " + Environment.NewLine + ex.ToString());
				Console.Write(Environment.NewLine + "Please press the key to continue.");
				Console.ReadKey();
			}
		}

		private static void InstallDirectoryNotFound()
		{
			Console.Write("Error happens during call to Configuration Wizard: Installation Directory Not Found.");
			Console.Write(Environment.NewLine + "Please press the key to continue.");
			Console.ReadKey();
		}


        public static string GetControlPointInstallLocation(bool belvovanCP = false)
        {
            try
            {
                string product_code = belvovanCP ? BELVOVAN_PRODUCT_CODE : BRABEFEN_PRODUCT_CODE;

                string _32InstallationKeyString = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
                string _64InstallationKeyString = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

                String InstallLoc = string.Empty;

                
                // An empty InstallLocation counts as not found, so the Wow6432Node key is tried
                // too, and its result is returned as is, even if null.
                if (string.IsNullOrEmpty(InstallLoc = FindCPUninstallKey(_32InstallationKeyString, product_code)))
                {
                    InstallLoc = FindCPUninstallKey(_64InstallationKeyString, product_code);
                }

                return InstallLoc;

                
            }

            catch (Exception)
            {
               
            }
            return null;
        }

        public static string FindCPUninstallKey(string regKeyString, string productCode)
        {
            try
            {
                // A missing key gives null, and any exception, such as denied access, is swallowed
                // and also gives null.
                using (RegistryKey reg_key = Registry.LocalMachine.OpenSubKey(regKeyString + productCode))
                {
                    if (reg_key != null)
                    {
                        Object value = reg_key.GetValue("InstallLocation");

                        if (value != null)
                            return value.ToString();
                    }
                }

            }
            catch
            {
            }

            return null;
        }


    }
}
