/*
 * Exposes three commands (guide, installer, configuration) whose handlers each pass a file name to
 * BackgroundWorkerHandler. The call order is Cleanup for temp-folder copies, then
 * SetupBackgroundWorker, then RunBackgroundWorker, because Run uses the worker that Setup last
 * stored. The silent entry points build argument strings and then go through the same launch
 * methods. Registry lookups detect SharePoint and find ControlPoint's install folder through the
 * Uninstall keys. The silentMode flag picks both the direct progress path and synchronous running.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;

namespace ExecutionUtil.Execute
{
    /// <summary>
    /// View model for the launcher. The constructor stores itself and the message sink in statics,
    /// so the most recently created instance wins.
    /// </summary>
    public class Commander : INotifyPropertyChanged
    {
        private ICommand readGuideCommand;
        private ICommand installCPCommand;
        private ICommand deployCPConfigurationCommand;
        private bool existsSharePointInstalled;
        private static readonly object lockObject = new object();
        /// <summary>
        /// Static so that the static GetControlPointInstallLocation can report errors through it;
        /// the constructor assigns it.
        /// </summary>
        private static IMessageable messageable;
        private bool silentMode;
        public Action<bool> showMainAction;
        static Commander instance;
        private IProgressFactory progressFactory;

        /// <summary>
        /// Each Commander makes its own handler, but the handler keeps its worker in a static
        /// field, so all handlers share the last job set up.
        /// </summary>
        public BackgroundWorkerHandler BackgroundWorkerHandler { get; set; }

        public Commander(IMessageable messageableArg, IProgressFactory progressFactory, bool silentMode, Action<bool> showMain)
        {
            this.BackgroundWorkerHandler = new BackgroundWorkerHandler(messageableArg);
            messageable = messageableArg;
            // SharePoint is checked once at construction; the value changes later only through the
            // property setter.
            existsSharePointInstalled = IsSharePointInstalled();
            this.silentMode = silentMode;
            showMainAction = showMain;
            instance = this;
            this.progressFactory = progressFactory;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChangedEvent(string propertyName)
        {
            // PropertyChanged is null when nothing is subscribed, so the event is raised only when
            // there are listeners.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public ICommand ReadGuideCommand
        {
            get
            {
                // Created on first read, so a binding gets the same command on every get; the
                // setter can replace it, and the new value is then returned as is.
                if (readGuideCommand == null)
                {
                    readGuideCommand = new DelegateCommand(LoadReadGuide);
                }
                return readGuideCommand;
            }
            set
            {
                readGuideCommand = value;
            }
        }

        public ICommand InstallCPCommand
        {
            get
            {
                if (installCPCommand == null)
                {
                    installCPCommand = new DelegateCommand(LaunchCPInstaller);
                }
                return installCPCommand;
            }
            set
            {
                installCPCommand = value;
            }
        }

        public ICommand DeployCPConfigurationCommand
        {
            get
            {
                if (deployCPConfigurationCommand == null)
                {
                    deployCPConfigurationCommand = new DelegateCommand(LaunchControlPointConfiguration);
                }
                return deployCPConfigurationCommand;
            } 
            set
            {
                deployCPConfigurationCommand = value;
            }
        }

        public bool ExistsSharePointInstalled
        {
            get
            {
                return existsSharePointInstalled;
            }
            set
            {
                existsSharePointInstalled = value;
                // Only the setter raises the notification; the constructor writes the field
                // directly, so the initial value reaches bindings only when they first read it.
                OnPropertyChangedEvent("ExistsSharePointInstalled");
            }
        }

        /// <summary>
        /// The guide is written to the temp folder and opened from there.
        /// </summary>
        public void LoadReadGuide(object parameter)
        {
            string fileName = "ControlPoint Installation and Upgrade Guide.pdf";
            try
            {
                // A false result means an earlier copy in the temp folder is still held open; the
                // launch is skipped and no message is shown.
                if (BackgroundWorkerHandler.Cleanup(fileName))
                {
                    // isSetupLaunch is false, so the main window is not brought back when the job
                    // completes. The null full path sends the embedded PDF to the temp folder.
                    BackgroundWorkerHandler.SetupBackgroundWorker(fileName, false, silentMode, progressFactory.CreateProgress(), showMainAction, null, null, null, true, false);
                    // silentMode is passed as syncExecution, so only silent runs execute on this
                    // thread, where their exceptions can reach the catch blocks below.
                    BackgroundWorkerHandler.RunBackgroundWorker(silentMode);
                }
            }
            catch (Win32Exception)
            {
                messageable.ShowErrorMessage("There was a problem while trying to open this document. Please ensure that you have Adobe Reader installed before trying again.");
            }
            catch (Exception e)
            {
                messageable.ShowErrorMessage("Exception : " + e.Message);
            }
        }

        /// <summary>
        /// Falls back to plain /silent if the log folder cannot be created. A "-u" anywhere in args
        /// adds the remove switches.
        /// </summary>
        public void LaunchSilentCPInstaller(string args)
        {
            // The folder in /log must match CreateLogDirectory's path.
            string silentInstallArgs = "/silent /log\"c:\\ControlPointInstallLogs\"";
            try
            {
                this.CreateLogDirectory();
            }
            catch(Exception)
            {
                messageable.ShowErrorMessage("Log directory was not created for silent mode");
                // The /log switch is dropped, so the installer runs without a log folder.
                silentInstallArgs = "/silent";
            }
            
            // Contains is a substring test, so "-u" inside a longer token such as "-uninstall"
            // also matches. For example, "-s -u" with the folder created gives /silent
            // /log"c:\ControlPointInstallLogs" /remove /SILENT_MODE=1.
            if (args.Contains("-u"))
            {
                silentInstallArgs = silentInstallArgs + " /remove /SILENT_MODE=1";
            }
            messageable.ShowInfoMessage(string.Format("Launching ControlPoint installer in silent mode with arguments: '{0}'", silentInstallArgs));
            // The string travels as object; the "as string" cast in LaunchCPInstaller keeps it,
            // since it is a string.
            LaunchCPInstaller(silentInstallArgs);
        }

        private void CreateLogDirectory()
        {
            // The same folder appears in the /log switch built by LaunchSilentCPInstaller.
            DirectoryInfo folder = new DirectoryInfo(@"c:\ControlPointInstallLogs");
            
            try
            {
                if (!folder.Exists)
                {
                    folder.Create();
                }
            }
            catch(Exception e)
            {
                messageable.ShowErrorMessage(string.Format("Exception raised if there was a problem creating the directory for Installer logs \n {0} \n {1}", e.Message, e.StackTrace));
                messageable.ShowErrorMessage("Installing in silent mode without logger file");
                // Rethrowing lets LaunchSilentCPInstaller drop the /log switch.
                throw e;
            }            
        }        

        /// <summary>
        /// Arguments come through as object because of DelegateCommand. Anything that is not a
        /// string becomes null arguments.
        /// </summary>
        public void LaunchCPInstaller(object arguments)
        {
            // Unpacked to the temp folder, which is the location Cleanup checks first.
            string fileName = @"ControlPoint.exe";
            try
            {
                if (BackgroundWorkerHandler.Cleanup(fileName))
                {
                    // isSetupLaunch is true, so in async mode the completion handler calls
                    // showMain(true) and restores the main window after it was hidden at 100
                    // percent.
                    BackgroundWorkerHandler.SetupBackgroundWorker(fileName, true, silentMode, progressFactory.CreateProgress(), showMainAction, arguments as string, null, null, true, false);
                    BackgroundWorkerHandler.RunBackgroundWorker(silentMode);
                }
            }
            catch (Exception e)
            {
                messageable.ShowErrorMessage(string.Format("Exception raised: {0} \n {1} ", e.Message, e.StackTrace));
            }
        }

        public void LaunchSilentControlPointConfiguration(string arguments)
        {
            // Only logs, then uses the normal path with the string passed as the object argument.
            messageable.ShowInfoMessage("Launching ControlPoint Configuration in SilentMode");
            this.LaunchControlPointConfiguration(arguments);
        }

        public void LaunchControlPointConfiguration(object arguments)
        {
            // Called with the default flag, so the lookup uses the BRABEFEN product code.
            string installLocation = GetControlPointInstallLocation();

            if(string.IsNullOrEmpty(installLocation))
            {
                messageable.ShowInfoMessage("You must install ControlPoint before running the ControlPoint Configuration Wizard. Please 'Install ControlPoint' first.");
                return;
            }
            // Normalises the trailing backslash, so "C:\App" and "C:\App\" both give
            // "C:\App\ControlPointFeatures\".
            installLocation = installLocation.EndsWith(@"\") ? installLocation + @"ControlPointFeatures\" : installLocation + @"\ControlPointFeatures\";
            // No Cleanup call here, because the file is run from the install folder and not copied
            // to the temp folder. If it is missing there, the work throws FileNotFoundException.
            string fileName = "ControlPointConfiguration.exe";
            try
            {
                // embeddedResource false runs the installed file from installLocation instead of
                // unpacking it.
                BackgroundWorkerHandler.SetupBackgroundWorker(fileName, true, silentMode, progressFactory.CreateProgress(), showMainAction, arguments as string, installLocation, null, false);
                BackgroundWorkerHandler.RunBackgroundWorker(silentMode);
            }
            catch (Exception e)
            {
                messageable.ShowErrorMessage(string.Format("Exception raised: {0} \n {1} ", e.Message, e.StackTrace));
            }
        }

        private bool IsSharePointInstalled()
        {
            try
            {
                // A pointer size of 8 bytes means a 64-bit process, which then reads the
                // Wow6432Node view. A 32-bit process reads the plain path.
                bool is64Os = IntPtr.Size == 8;

                // For example, a 64-bit process builds SOFTWARE\Wow6432Node\Microsoft\, and the
                // next line appends .NETFramework\AssemblyFolders\SharePoint.
                string regKeyConfig = string.Format(@"SOFTWARE\{0}Microsoft\", is64Os ? "Wow6432Node\\" : "");

                string registrySharePointLocationKey = string.Format(@"{0}.NETFramework\AssemblyFolders\SharePoint", regKeyConfig);

                using (RegistryKey sharePointLocationKey = Registry.LocalMachine.OpenSubKey(registrySharePointLocationKey))
                {
                    // Only the key's existence counts; none of its values is read.
                    if (sharePointLocationKey != null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                messageable.ShowErrorMessage(string.Format("An error occurred while verifying SharePoint installation in the machine. Error : '{0}'", e.Message));
            }
            return false;
        }

        /// <summary>
        /// Checks the native Uninstall key first, then Wow6432Node. Returns null when not found or
        /// on error.
        /// </summary>
        public static string GetControlPointInstallLocation(bool belvovanCP = false)
        {
            try
            {
                // The flag picks which product code is matched against the Uninstall subkey names.
                string productCP = belvovanCP? Constants.BELVOVAN_PRODUCT_CODE : Constants.BRABEFEN_PRODUCT_CODE;

                string regUninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
                string regUninstallKey64Bit = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

                string installLocation = string.Empty;                

                // The assignment inside the condition keeps the native-view result. The
                // Wow6432Node view is tried when that result is null or an empty string, and its
                // result is returned even if it is null.
                if (String.IsNullOrEmpty(installLocation = FindCPUninstallKey(regUninstallKey, productCP)))
                {
                    installLocation = FindCPUninstallKey(regUninstallKey64Bit, productCP);
                }

                return installLocation;

            }
            catch (Exception e)
            {
                messageable.ShowErrorMessage(string.Format("An error occurred while verifying SharePoint installation in the machine. Error : '{0}'", e.Message));
            }
            return null;
        }

        /// <summary>
        /// Any failure, including a missing key, returns null silently.
        /// </summary>
        public static string FindCPUninstallKey(string regKeyString, string productCode)
        {
            try
            {
                using (var uninstallKey = Registry.LocalMachine.OpenSubKey(regKeyString))
                {
                    // search Uninstall key for product code
                    var subKeyNames = uninstallKey.GetSubKeyNames();
                    foreach (var subKeyName in subKeyNames)
                    {
                        // The ToUpper comparison makes the match case-insensitive. The subkey path
                        // is made by plain concatenation, so regKeyString must end with a
                        // backslash, as both callers' strings do.
                        if (subKeyName != null && subKeyName.ToUpper() == productCode.ToUpper())
                        {
                            using (var productKey = Registry.LocalMachine.OpenSubKey(regKeyString + subKeyName))
                            {
                                // A matching subkey with no InstallLocation value does not end the
                                // search; the loop goes on, and null is returned if no other
                                // subkey matches.
                                object installLocation = productKey.GetValue("InstallLocation");
                                if (installLocation != null)
                                {
                                    return installLocation.ToString();
                                }
                            }
                        }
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
