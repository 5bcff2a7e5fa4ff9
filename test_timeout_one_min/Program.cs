/*
 * Waits sixty seconds on the main thread, prints a message, then exits with code zero.
 */
using System;
using System.Threading;

namespace test_timeout_one_min
{
    class Program
    {
        static void Main(string[] args)
        {
            // Sleep for one minute
            Thread.Sleep(1000 * 60);

            Console.WriteLine("test script completed after one minute");
            Environment.Exit(0);
        }
    }
}
