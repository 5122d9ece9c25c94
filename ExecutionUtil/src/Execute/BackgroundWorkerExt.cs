/*
 * Extends BackgroundWorker with the settings of one job (file name and path, arguments, working
 * directory, flags and the ShowMain callback), which BackgroundWorkerHandler's handlers read back
 * from the sender.
 */
using System;
using System.ComponentModel;

namespace ExecutionUtil.Execute
{
    public class BackgroundWorkerExt : BackgroundWorker
    {
        public string FileName { get; set; }
        public string FullFilePath { get; set; }
        public bool IsSetupLaunch { get; set; }
        public bool SilentMode { get; set; }
        public string Arguments { get; set; }
        public Action<bool> ShowMain { get; set; }
        public string WorkingDirectory { get; set; }
        public bool EmbeddedResource { get; set; }
        public bool JustUnpackEmbeddedResource { get; set; }
    }
}
