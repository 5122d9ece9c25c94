// Stand-in for the ControlPoint installer, an outside program that ExecutionUtil embeds as its
// setup: it only reports the switches it was started with.
using System;

namespace ControlPoint
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("ControlPoint installer stand-in started with: {0}", string.Join(" ", args));
        }
    }
}
