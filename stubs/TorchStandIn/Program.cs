// Stand-in console server for the Torch host: arguments are the plugin DLL, a world file and an instance folder.
using System;
using System.Reflection;

namespace Torch.Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: TorchStandIn.exe <plugin.dll> <world.xml> <instance folder>");
                return 2;
            }
            // The plugin is loaded from the DLL path given as the first argument; the real Torch
            // server finds plugins in its own plugins folder instead.
            var server = new TorchServer(Assembly.LoadFrom(args[0]), args[2]);
            server.LoadWorld(args[1]);
            server.Load();
            Console.WriteLine("Stand-in Torch server: world " + args[1] + " loaded. Type !profilerplus help, simspeed <ratio>, world <file>, unload, load or quit.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    string output = server.Execute(line);
                    if (output.Length > 0) Console.WriteLine(output);
                }
                catch (Exception ex) { Console.WriteLine("Console error: " + ex.Message); }
            }
            server.Dispose();
            return 0;
        }
    }
}
