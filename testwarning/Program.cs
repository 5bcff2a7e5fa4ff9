using System;

namespace testwarning
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Ran script Warning output");
            // Exit code 1 reports failure to whatever launched this process.
            Environment.Exit(1);
        }
    }
}
