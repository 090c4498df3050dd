using System;
using System.IO;

namespace App.Example
{
    /// <summary>
    /// Decompresses the file named by the first argument into the file named by the second.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example IN OUT");
                return 1;
            }
            using (FileStream input = File.OpenRead(args[0]))
            using (FileStream output = File.Create(args[1]))
            {
                Inflater.CopyStream(input, output);
            }
            return 0;
        }
    }
}
