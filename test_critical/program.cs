/*
 * Prints a critical-finish message, then terminates the process with exit code 2.
 */
using System;

namespace test_critical
{
    class Program
    {

        static void Main(string[] args)
        {
            Console.WriteLine("Script finish with Critical");
            Environment.Exit(2);
        }
    }
}
