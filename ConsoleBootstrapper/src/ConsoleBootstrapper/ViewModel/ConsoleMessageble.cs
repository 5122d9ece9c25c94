/*
 * Prints info and error messages to standard output with a prefix, through one shared, lazily
 * created instance.
 */
using System;
using ExecutionUtil;

namespace ConsoleBootstrapper.ViewModel
{
    public class ConsoleMessageble : IMessageable
    {
        private static ConsoleMessageble instance;
        private static readonly object lockObject = new object();

        private ConsoleMessageble()
        {
        }

        public static ConsoleMessageble Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that both saw null from each creating an instance.
                if (instance == null)
                {
                    lock (lockObject)
                    {
                        if (instance == null)
                        {
                            instance = new ConsoleMessageble();
                        }
                    }
                }

                return instance;
            }
        }

        public void ShowInfoMessage(string message)
        {
            // Prints, for example, "Info: SettingKey 'Email' does not exists in source
            // configuration".
            Console.WriteLine("Info: {0}", message);
        }

        public void ShowErrorMessage(string message)
        {
            Console.WriteLine("Error: {0}", message);
        }
    }
}
