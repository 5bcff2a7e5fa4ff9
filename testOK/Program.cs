/*
 * Prints a fixed confirmation line, then ends the process.
 */
using System;
namespace testOK
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Test scritp OK");
            // Exit code zero reports success to whatever launched it.
            System.Environment.Exit(0);
        }//main
    }
}
