/*
 * Runs the bootstrapper end to end on Mono and checks what it prints. Some tests launch a built
 * program as a child process through Run and read its standard output. Others call Commander
 * members in process and read the console text captured by the constructor's Console.SetOut. Each
 * test gets a fresh temporary current folder and a cleared HKLM\SOFTWARE. Tests that need an
 * installed product first run install-controlpoint.sh. Test parallelization is turned off for the
 * assembly because every test shares the process current directory, the registry and Console.Out.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ConsoleBootstrapper;
using ConsoleBootstrapper.ViewModel;
using ControlPointBootStrapper;
using ExecutionUtil;
using ExecutionUtil.Execute;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test runs in a new current folder with an empty registry, against the stand-ins of
    /// stubs/; MONO_IOMAP and MONO_REGISTRY_PATH come from the README's test command.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// RemoveConfiguration is started with this as its working folder, and
        /// DeployCPConfigurationReportsMissingTool deletes the tool's exe from it.
        /// </summary>
        private const string Features = "C:/Program Files/Brabefen/ControlPoint/ControlPointFeatures";
        /// <summary>
        /// Product-code subkeys are appended to these two roots to hold InstallLocation values; the
        /// test at 263 shows that the native root is preferred over the Wow6432Node one.
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string Uninstall64Bit = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// ReadGuideCommand is expected to unpack the guide to this path, which the guide tests
        /// inspect.
        /// </summary>
        private static readonly string Guide = Path.Combine(Path.GetTempPath(), "ControlPoint Installation and Upgrade Guide.pdf");
        private static readonly DirectoryInfo Output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Climbs from the test binaries to the repository root: for Root/tests/bin/Debug/net48,
        /// the parents are Debug, bin, tests and then Root.
        /// </summary>
        private static readonly string Root = Output.Parent.Parent.Parent.Parent.FullName;
        private readonly StringWriter console = new StringWriter();
        /// <summary>
        /// Kept before the constructor redirects Console.Out, so that Dispose can put it back.
        /// </summary>
        private readonly TextWriter standardOutput = Console.Out;

        public JobTests()
        {
            // A new GUID folder per test keeps files such as source.config and target.config from
            // one test out of another.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Passing false means no exception is thrown when SOFTWARE is already absent, as it is
            // on a first run.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            // Output from in-process commands lands here, and tests read it with
            // console.ToString().
            Console.SetOut(console);
        }

        public void Dispose()
        {
            Console.SetOut(standardOutput);
        }

        /// <summary>
        /// Runs a built program, named after its project folder, with mono, as a user starts it,
        /// and returns what it printed.
        /// </summary>
        private static string Run(string project, string arguments, string folder = ".", string registryPath = null)
        {
            // For example, Root/ConsoleBootstrapper/bin/Debug/net48/ConsoleBootstrapper.exe, where
            // the configuration folder name is taken from the test's own output path.
            string program = Path.Combine(Root, project, "bin", Output.Parent.Name, "net48", project + ".exe");
            // The program path is quoted so that a root containing spaces stays one argument,
            // while the arguments are passed through as given.
            var startInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", program, arguments))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = folder
            };
            // RegistryErrorIsReportedAndBootstrapperGoesOn passes a path under /dev/null. That
            // path cannot be a folder, so the child's registry access fails.
            if (registryPath != null)
            {
                startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;
            }
            using (Process process = Process.Start(startInfo))
            {
                // Closing input means any read the child makes from standard input gets end of
                // stream instead of blocking the test.
                process.StandardInput.Close();
                // ReadToEnd returns only once the child closes its output, so the whole printed
                // text is returned.
                return process.StandardOutput.ReadToEnd();
            }
        }

        /// <summary>
        /// Queues a worker's event posts and runs them in order on the test's thread once it calls
        /// Run, as a window's dispatcher does, until the worker has completed.
        /// </summary>
        private class DispatcherContext : SynchronizationContext
        {
            /// <summary>
            /// Posts come from the worker thread and are taken off on the thread that calls Run.
            /// </summary>
            private readonly BlockingCollection<Action> posts = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                // Nothing runs here; the callback waits in the queue until Run takes it.
                posts.Add(() => callback(state));
            }

            public override void OperationCompleted()
            {
                // BackgroundWorker's AsyncOperation calls this after posting its completion event,
                // so Run drains that last post and then returns. Without it, Run would block
                // forever.
                posts.CompleteAdding();
            }

            public void Run()
            {
                // GetConsumingEnumerable waits for new posts and ends only once adding is complete
                // and the queue is empty.
                foreach (Action post in posts.GetConsumingEnumerable())
                {
                    post();
                }
            }
        }

        private static void InstallControlPoint()
        {
            // WaitForExit makes sure the script has finished before the test goes on.
            Process.Start(new ProcessStartInfo("sh", string.Format("\"{0}\"", Path.Combine(Root, "stubs", "install-controlpoint.sh"))) { UseShellExecute = false }).WaitForExit();
        }

        private static void SetInstallLocation(string key, string installLocation)
        {
            // CreateSubKey also creates any missing parent keys and opens the key for writing.
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
            {
                registryKey.SetValue("InstallLocation", installLocation);
            }
        }

        [Fact]
        public void InstallRunsInstallerThenToolWithCopiedSettings()
        {
            InstallControlPoint();
            string text = Run("ConsoleBootstrapper", "");
            int installer = text.IndexOf("installer stand-in started with: /silent /log");
            // The range check fails if the installer line is missing (index -1), if the tool line
            // started with no arguments is missing (upper bound -1), or if the tool line comes
            // first.
            Assert.InRange(installer, 0, text.IndexOf("configuration stand-in started with: \n"));
            // The configuration tool prints its own settings, so this key in the output shows they
            // were copied into its config.
            Assert.Contains("XCSQLUserLogin=", text);
        }

        [Fact]
        public void RepairRunsOnlyToolWithCopiedSettings()
        {
            InstallControlPoint();
            string text = Run("ConsoleBootstrapper", "-r");
            Assert.Contains("configuration stand-in started with: -r", text);
            Assert.Contains("XCSQLUserLogin=", text);
            Assert.DoesNotContain("installer stand-in", text);
        }

        [Fact]
        public void UninstallRunsToolThenInstallerWithRemove()
        {
            InstallControlPoint();
            string text = Run("ConsoleBootstrapper", "-u");
            int tool = text.IndexOf("configuration stand-in started with: -u");
            // For uninstall the order is reversed: the tool runs before the installer.
            Assert.InRange(tool, 0, text.IndexOf("installer stand-in started with: /silent /log"));
            // The .* matches the log switch's value between /log and the remove switches.
            Assert.Matches("installer stand-in started with: /silent /log.* /remove /SILENT_MODE=1", text);
        }

        [Fact]
        public void RemoveConfigurationStartsToolWithUninstallSwitch()
        {
            InstallControlPoint();
            Assert.Contains("configuration stand-in started with: -u", Run("RemoveConfiguration", "", Features));
        }

        [Fact]
        public void ReadGuideUnpacksGuideToTempFolderAndOpensIt()
        {
            // Deleting first makes sure the check reads a newly unpacked file and not one left by
            // an earlier run.
            File.Delete(Guide);
            new MainConsole().Commander.ReadGuideCommand.Execute(null);
            // Every PDF file starts with the %PDF header.
            Assert.StartsWith("%PDF", File.ReadAllText(Guide));
            // Mono here hands a document to no viewer, so the open ends in the missing reader message.
            Assert.Contains("Please ensure that you have Adobe Reader installed", console.ToString());
        }

        [Fact]
        public void InstallCPRunsInstallerWithGivenArguments()
        {
            // The command's parameter becomes the installer's argument string.
            new MainConsole().Commander.InstallCPCommand.Execute("/given");
            Assert.Contains("installer stand-in started with: /given", console.ToString());

            // Out of silent mode, unpacking to a full path reports 100 before the launch does.
            var context = new DispatcherContext();
            // BackgroundWorker captures the current context when it starts, so its progress and
            // completion events are posted to this queue.
            SynchronizationContext.SetSynchronizationContext(context);
            var handler = new BackgroundWorkerHandler(ConsoleMessageble.Instance);
            handler.SetupBackgroundWorker("ControlPoint.exe", true, false, new ConsoleProgress(), MainConsole.HideConsole, "/async", null, Path.GetFullPath("ControlPoint.exe"));
            // This returns while the work goes on. context.Run then runs the queued events on this
            // thread until the worker completes, so the check at 207 sees the launch output.
            handler.RunBackgroundWorker(false);
            context.Run();
            Assert.Contains("installer stand-in started with: /async", console.ToString());
        }

        [Fact]
        public void DeployCPConfigurationRunsInstalledTool()
        {
            InstallControlPoint();
            new MainConsole().Commander.DeployCPConfigurationCommand.Execute("-r");
            Assert.Contains("configuration stand-in started with: -r", console.ToString());
        }

        [Fact]
        public void SharePointIsFoundByItsAssemblyFoldersKey()
        {
            // A new MainConsole is built after the key is created, so the second check does not
            // depend on anything the first instance computed.
            Assert.False(new MainConsole().Commander.ExistsSharePointInstalled);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\AssemblyFolders\SharePoint").Close();
            Assert.True(new MainConsole().Commander.ExistsSharePointInstalled);
        }

        [Fact]
        public void RegistryErrorIsReportedAndBootstrapperGoesOn()
        {
            // The registry error is printed, and the bootstrapper still goes on to report that
            // nothing is installed.
            string text = Run("ConsoleBootstrapper", "-r", registryPath: "/dev/null/registry");
            Assert.Contains("Error: An error occurred while verifying SharePoint installation in the machine.", text);
            Assert.Contains("You must install ControlPoint before running the ControlPoint Configuration Wizard.", text);
        }

        [Fact]
        public void NotInstalledIsReported()
        {
            // The not-installed case is checked both out of process and in process.
            Assert.Contains("Installation Directory Not Found.", Run("RemoveConfiguration", ""));
            new MainConsole().Commander.DeployCPConfigurationCommand.Execute(null);
            Assert.Contains("You must install ControlPoint before running", console.ToString());
        }

        [Fact]
        public void MissingSettingIsEmptiedAndExistingOneUpdated()
        {
            File.WriteAllText("source.config", "<configuration><appSettings><add key=\"Email\" value=\"new\" /></appSettings></configuration>");
            File.WriteAllText("target.config", "<configuration><appSettings><add key=\"Email\" value=\"old\" /><add key=\"SQLUserLogin\" value=\"old\" /></appSettings></configuration>");
            var source = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.GetFullPath("source.config") }, ConfigurationUserLevel.None);
            var copier = new ConfigurationSettingsCopier(source, Path.GetFullPath("target.config"), ConsoleMessageble.Instance);
            copier.CopySetting("Email");
            // SQLUserLogin exists only in the target, so copying it empties the target value and
            // prints a message instead of failing.
            copier.CopySetting("SQLUserLogin");
            // The target is reopened from disk, which shows that the copier saved the file and did
            // not only change it in memory.
            var target = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.GetFullPath("target.config") }, ConfigurationUserLevel.None);
            Assert.Equal("new", target.AppSettings.Settings["Email"].Value);
            Assert.Equal("", target.AppSettings.Settings["SQLUserLogin"].Value);
            Assert.Contains("SettingKey 'SQLUserLogin' does not exists in source configuration", console.ToString());
        }

        [Fact]
        public void InstallLocationPrefersNativeViewAndReadsBelvovanOnRequest()
        {
            SetInstallLocation(Uninstall + Constants.BRABEFEN_PRODUCT_CODE, "native");
            SetInstallLocation(Uninstall64Bit + Constants.BRABEFEN_PRODUCT_CODE, "wow");
            SetInstallLocation(Uninstall64Bit + Constants.BELVOVAN_PRODUCT_CODE, "belvovan");
            Assert.Equal("native", Commander.GetControlPointInstallLocation());
            // Passing true switches the lookup to the Belvovan product code under Wow6432Node.
            Assert.Equal("belvovan", Commander.GetControlPointInstallLocation(true));
        }

        [Fact]
        public void ToolIsFoundUnderWow6432NodeLocationWithTrailingBackslash()
        {
            InstallControlPoint();
            // This clears the registry, so after the next line only the Wow6432Node location
            // exists for both lookups.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE");
            // The trailing backslash checks that the tool path is still built correctly when the
            // location ends with a separator.
            SetInstallLocation(Uninstall64Bit + Constants.BRABEFEN_PRODUCT_CODE, Path.GetFullPath("C:/Program Files/Brabefen/ControlPoint") + "\\");
            new MainConsole().Commander.DeployCPConfigurationCommand.Execute("-r");
            Assert.Contains("configuration stand-in started with: -r", console.ToString());
            Assert.Contains("configuration stand-in started with: -u", Run("RemoveConfiguration", "", Features));
        }

        [Fact]
        public void ReadGuideIsSkippedWhileTempCopyIsInUse()
        {
            // The file is held open with FileMode.Create, which leaves it empty while the command
            // runs.
            using (new FileStream(Guide, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                new MainConsole().Commander.ReadGuideCommand.Execute(null);
            }
            // A length of zero shows that the command did not write the guide while the file was
            // in use.
            Assert.Equal(0, new FileInfo(Guide).Length);
        }

        [Fact]
        public void InstallerRunsWithoutLogWhenLogFolderCannotBeMade()
        {
            // A plain file where the log folder goes; Mono makes that folder under its literal name.
            Process.Start(new ProcessStartInfo("touch", @"c:\\ControlPointInstallLogs") { UseShellExecute = false }).WaitForExit();
            new MainConsole().Commander.LaunchSilentCPInstaller("");
            // The newline right after /silent shows that no /log switch followed.
            Assert.Contains("installer stand-in started with: /silent\n", console.ToString());
        }

        [Fact]
        public void DeployCPConfigurationReportsMissingTool()
        {
            InstallControlPoint();
            // The product stays registered as installed, but its tool exe is gone, so the command
            // must report the missing file.
            File.Delete(Features + "/ControlPointConfiguration.exe");
            new MainConsole().Commander.DeployCPConfigurationCommand.Execute(null);
            Assert.Contains("ControlPointConfiguration.exe' file not found", console.ToString());
        }
    }
}
