/*
 * Names the two ways the program can run: GUI or Console.
 */
using System;

namespace ExecutionUtil
{
    public enum ExecutionMode
    {
        GUI,
        Console
    }
}
