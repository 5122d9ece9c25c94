/*
 * Reports progress as console lines. Showing, closing and the dialog result have no effect in this
 * class.
 */
using System;
using ExecutionUtil;

namespace ControlPointBootStrapper
{
    public class ConsoleProgress : IProgress
    {
        public void SetPercent(string progressName, int percent)
        {
            // SetPercent("Setup", 40) prints "Loading 'Setup' 40%".
            Console.WriteLine("Loading '{0}' {1}%", progressName, percent);
        }

        public void ShowProgress()
        {
        }

        /// <summary>
        /// Callers can set this value, but only this class can read it, and nothing here does.
        /// </summary>
        public bool DialogResult { private get; set; }

        public void Close()
        {
        }
    }
}
