// Starts the settings storage server replacement: mono PluginStorage.exe [URL prefix]
using System;
using System.Threading;

namespace PluginStorage
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/api/data/";
            using (new PluginStorageServer(prefix))
            {
                Console.WriteLine("Settings storage listening on " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
