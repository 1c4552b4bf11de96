using System;
using CyviNo.Repository;

namespace CyviNoExample
{
    /// <summary>
    /// Connects to the repository folder given on the command line, analyzes its UDBs, verifies
    /// the driver files they list, and prints the log.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: CyviNoExample.exe <repository folder>");
                return 2;
            }

            RepositoryManager manager = new RepositoryManager();
            int result = 0;
            try
            {
                manager.Connect(args[0], null, null);
                manager.UDBs_Analyze();
                result = manager.Repository_VerifyIntegrity(true).IsEmpty ? 0 : 1;
            }
            catch (Exception e)
            {
                result = 1;
                Console.Error.WriteLine(e.Message);
            }
            foreach (string line in manager.Log.LogBuffer)
            {
                Console.WriteLine(line);
            }
            return result;
        }
    }
}
