/*
 * Gives the Commander progress reporters that print to the console, creating a new one on each
 * call.
 */
using System;
using ControlPointBootStrapper;
using ExecutionUtil;

namespace ConsoleBootstrapper
{
    internal class ConsoleProgressFactory : IProgressFactory
    {
        public IProgress CreateProgress()
        {
            return new ConsoleProgress();
        }
    }
}
