/*
 * Sleeps for the number of seconds given as its only argument, prints how long it waited, and
 * exits with code 0, or with 1 for a wrong argument count.
 */
using System;
using System.Threading;

namespace test_timeout_input
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Warning expecting a single integer as argument");
                Environment.Exit(1);
            }
            // Seconds become milliseconds, so an argument of 5 sleeps 5000 ms.
            Thread.Sleep(Convert.ToInt32(args[0]) * 1000);
            Console.WriteLine("Script Finished after " + Convert.ToInt32(args[0]) + " seconds");
            Environment.Exit(0);
        }
    }
}
