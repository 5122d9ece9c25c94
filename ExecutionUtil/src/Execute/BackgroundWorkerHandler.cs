/*
 * Runs one install job. SetupBackgroundWorker must be called first: it stores the job settings in
 * a BackgroundWorkerExt and wires its events. RunBackgroundWorker then runs the work, either on
 * the calling thread or through RunWorkerAsync. The work unpacks a manifest resource into the temp
 * folder or a given path, checks that the file exists and starts it: an .exe with redirected
 * output, and any other file through the shell. Progress goes straight to the IProgress in silent
 * mode, and otherwise through ProgressChanged, which closes the dialog at 100.
 */
using System;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Diagnostics;


namespace ExecutionUtil.Execute
{
    public class BackgroundWorkerHandler
    {
        /// <summary>
        /// Static, so every handler instance shares one worker, and each SetupBackgroundWorker call
        /// replaces it.
        /// </summary>
        static BackgroundWorkerExt backgroundWorkerExt;
        /// <summary>
        /// Set by SetupBackgroundWorker and set back to null once the dialog is closed, either at
        /// 100 percent or on completion.
        /// </summary>
        private IProgress progress;
        private Action<bool> showMainAction;
        private IMessageable messageable;

        public BackgroundWorkerHandler(IMessageable messageableArg)
        {
            messageable = messageableArg;
        }

        /// <summary>
        /// Deletes a file of that name from the temp folder. Any exception, such as another process
        /// holding the file open so that the FileShare.None open fails, makes it return false. A
        /// missing file returns true.
        /// </summary>
        public bool Cleanup(string installerFile)
        {
            try
            {
                string installerFilePath = Path.Combine(Path.GetTempPath(), installerFile);
                if (File.Exists(installerFilePath))
                {
                    var stream = File.Open(installerFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    stream.Close();
                    stream.Dispose();
                    File.Delete(installerFilePath);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A non-empty workingDirectory replaces fullFilePath with the two joined, e.g. "C:\Setup"
        /// and "a.exe" give "C:\Setup\a.exe". With neither set, the work uses the temp folder.
        /// </summary>
        public void SetupBackgroundWorker(string fileName, bool isSetupLaunch, bool silentMode, IProgress progressArg, 
                                            Action<bool> showMain, string arguments = null, string workingDirectory = null, 
                                            string fullFilePath = null, bool embeddedResource = true, 
                                            bool justUnpackEmbeddedResource = false)
        {
            backgroundWorkerExt = new BackgroundWorkerExt
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true,
                FileName = fileName,
                FullFilePath = fullFilePath,
                IsSetupLaunch = isSetupLaunch,
                SilentMode = silentMode,
                ShowMain = showMain,
                Arguments = arguments,
                EmbeddedResource = embeddedResource,
                JustUnpackEmbeddedResource = justUnpackEmbeddedResource
            };

            if (!string.IsNullOrEmpty(workingDirectory))
            {
                backgroundWorkerExt.WorkingDirectory = workingDirectory;
                backgroundWorkerExt.FullFilePath = Path.Combine(workingDirectory, fileName);
            }

            progress = progressArg;
            // Each call creates a fresh worker, so these subscriptions never pile up on one
            // instance.
            backgroundWorkerExt.DoWork += BackgroundWorkerExtDoWork;
            backgroundWorkerExt.ProgressChanged += BackgroundWorkerExtProgressChanged;
            backgroundWorkerExt.RunWorkerCompleted += BackgroundWorkerExtRunWorkerCompleted;
        }

        public void RunBackgroundWorker(bool syncExecution)
        {
            // The synchronous path calls the work directly, so RunWorkerCompleted is not raised,
            // exceptions reach the caller, and ShowMain(true) is never called for it.
            if (syncExecution)
            {
                progress.ShowProgress();
                BackgroundWorkerExtDoWork(backgroundWorkerExt);
            }
            else
            {
                backgroundWorkerExt.RunWorkerAsync("Do Install");
                progress.ShowProgress();
            }            
        }

        private void BackgroundWorkerExtDoWork(object sender, DoWorkEventArgs e)
        {
            // The returned string becomes the Result that RunWorkerCompleted traces.
            e.Result = BackgroundWorkerExtDoWork((BackgroundWorkerExt)sender);
        }

        private string BackgroundWorkerExtDoWork(BackgroundWorkerExt backgroundWorker)
        {
            int percent = 1;
            ReportProgress(backgroundWorker, percent);

            // FullFilePath wins, and otherwise the file goes to the temp folder under FileName.
            string path = backgroundWorker.FullFilePath ?? Path.Combine(Path.GetTempPath(), backgroundWorker.FileName);

            if (backgroundWorker.EmbeddedResource)
            {
                try
                {

                    // The resource name is the prefix plus FileName, e.g. "setup.msi" looks up
                    // "ExecutionUtil.Setups.setup.msi".
                    Stream installResource = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("ExecutionUtil.Setups.{0}", backgroundWorker.FileName));

                    if (installResource != null)
                    {
                        using (BinaryReader binaryReader = new BinaryReader(installResource))
                        {
                            using (FileStream fileStream = new FileStream(path, FileMode.Create))
                            {
                                using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
                                {
                                    // Reads the whole resource into memory in one call, and
                                    // FileMode.Create overwrites any existing file at the path.
                                    binaryWriter.Write(binaryReader.ReadBytes((int)installResource.Length));
                                }
                            }
                        }

                        installResource.Close();

                    }
                    else
                    {
                        // Thrown inside the try so the catch below shows the message before
                        // rethrowing.
                        throw new FileNotFoundException(string.Format("File name'{0}' was not embedded", backgroundWorker.FileName));
                    }

                    // With an explicit path the unpack step reports 100, which in non-silent mode
                    // already closes the dialog. Through the temp folder it reports 50, and the
                    // wait loop climbs from there.
                    percent = (backgroundWorker.FullFilePath == null) ? 50 : 100;
                }
                catch (FileNotFoundException fnfe)
                {
                    // Other exceptions, such as IO failures while writing, propagate without a
                    // message.
                    messageable.ShowErrorMessage(fnfe.Message + "\n" + fnfe.StackTrace);
                    throw;
                }
            }
            else
            {
                percent = 50;
            }

            ReportProgress(backgroundWorker, percent);

            // Also covers non-embedded files, whose path is used without unpacking.
            if (!File.Exists(path))
            {
                messageable.ShowErrorMessage(string.Format("'{0}' file not found", path));
                throw new FileNotFoundException(string.Format("'{0}' file not found", path));
            }

            // An unpack-only job stops here: the file is unpacked but not opened.
            if (backgroundWorker.JustUnpackEmbeddedResource) return string.Empty;

            bool isExe;
            Process process;
            // EndsWith is case-sensitive here, so "SETUP.EXE" takes the shell branch.
            if (backgroundWorker.FileName.EndsWith(".exe"))
            {
                isExe = true;

                process = new Process
                {
                    StartInfo =
                    {
                        WindowStyle = ProcessWindowStyle.Normal,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        Verb = "runas",
                        FileName = path,
                        Arguments = backgroundWorker.Arguments
                    }
                };

                if (!string.IsNullOrEmpty(backgroundWorker.WorkingDirectory))
                {
                    process.StartInfo.WorkingDirectory = backgroundWorker.WorkingDirectory;
                }


            }
            else
            {
                isExe = false;

                // With UseShellExecute true, nothing is redirected, as Start would throw.
                // LoadReadGuide catches Win32Exception separately for the case where no program
                // handles the file.
                process = new Process
                {
                    StartInfo =
                    {
                        WindowStyle = ProcessWindowStyle.Normal,
                        CreateNoWindow = true,
                        UseShellExecute = true,
                        FileName = path,
                        Arguments = backgroundWorker.Arguments
                    }
                };

                if (!string.IsNullOrEmpty(backgroundWorker.WorkingDirectory))
                {
                    process.StartInfo.WorkingDirectory = backgroundWorker.WorkingDirectory;
                }
            }

            // These handlers only receive data once BeginOutputReadLine and BeginErrorReadLine
            // run, which happens for .exe files only. The null Data that marks end of stream is
            // passed on unchanged.
            process.OutputDataReceived += (sender, args) => { messageable.ShowInfoMessage(args.Data); };
            process.ErrorDataReceived += (sender, args) => { messageable.ShowInfoMessage(args.Data); };

            process.Start();

            // Polls until the started process owns a main window or percent passes 99. Starting at
            // 50, it reports 51 through 99 and ends after at most 50 passes. Starting at 100, it
            // stops on the first pass without reporting.
            if (isExe)
            {
                int procId = process.Id;
                bool bExisteExe = false;

                do
                {
                    // Process ids are unique among running processes, so count is 0 or 1.
                    int count = Process.GetProcesses().Where(p => p.MainWindowHandle != IntPtr.Zero && p.Id == procId).Count();
                    if (count == 1)
                    {
                        bExisteExe = true;
                    }
                    percent = percent + 1;

                    if (percent < 100)
                    {
                        ReportProgress(backgroundWorker, percent);
                    }
                    else
                    {
                        bExisteExe = true;
                    }
                } while (!bExisteExe);
            }

            // In non-silent mode this report closes the dialog and hides the main window, unless
            // an earlier 100 already nulled the progress.
            ReportProgress(backgroundWorker, 100);

            if (isExe)
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            // Waits at most 600000 ms, which is 10 minutes. A longer install keeps running after
            // this returns; a process that has exited is waited on until its output is all read.
            if (process.WaitForExit(600000))
            {
                process.WaitForExit();
            }
            process.Dispose();

            return string.Empty;
        }

        /// <summary>
        /// Silent mode calls SetPercent directly, so a report of 100 never closes the dialog or
        /// calls ShowMain(false); only RunWorkerCompleted closes it then.
        /// </summary>
        private void ReportProgress(BackgroundWorkerExt backgroundWorker, int percent)
        {
            if (backgroundWorker.SilentMode)
            {
                progress.SetPercent(backgroundWorker.FileName, percent);
            }
            else
            {
                backgroundWorker.ReportProgress(percent);
            }
        }

		void BackgroundWorkerExtProgressChanged(object sender, ProgressChangedEventArgs progressChangedEvent)
		{
		    var backgroundWorker = (BackgroundWorkerExt)sender;
			// Any report of 100, including the one from the unpack step, closes the progress and
			// nulls it, so later reports have no progress to show.
			if (progress == null)
			{
			    return;
			}

			progress.SetPercent(backgroundWorker.FileName, progressChangedEvent.ProgressPercentage);
            
			if (progressChangedEvent.ProgressPercentage == 100)
			{
			    // Only .exe and .msi jobs hide the main window when they reach 100.
			    if (backgroundWorker.FileName.EndsWith(".exe") || backgroundWorker.FileName.EndsWith(".msi"))
			    {
			        backgroundWorker.ShowMain.Invoke(false);
			    }

                if (progress != null)
				{
				    progress.DialogResult = true;
					progress.Close();
					progress = null;
				}
			}
		}

		void BackgroundWorkerExtRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
		    // Closes a dialog that is still open, e.g. in silent mode or when the job failed
		    // before reaching 100.
		    var backgroundWorker = (BackgroundWorkerExt)sender;
            if (progress != null)
			{
				progress.DialogResult = true;
				progress.Close();
				progress = null;
			}

			if (e.Cancelled)
			{
				Trace.WriteLine("You canceled!");
			}
			else if (e.Error != null)
			{
				Trace.WriteLine(string.Format("Error: {0}", e.Error.Message));
			    // Rethrowing here skips the ShowMain(true) call below for failed jobs.
			    throw e.Error;
			}
			else
			{
				Trace.WriteLine(string.Format("Complete: {0}", e.Result)); // from DoWork
			}

		    // Cancelled and successful setup launches bring the main window back.
		    if (backgroundWorker.IsSetupLaunch)
		    {
                backgroundWorker.ShowMain.Invoke(true);
		    }
		}
    }
}
