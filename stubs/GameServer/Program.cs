// Part of the stand-in for the game's servers: the console program, which parses the options and
// runs the Server until Ctrl+C (SIGINT) or SIGTERM.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CarGame.GameServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length > 0 && (args[0] == "--help" || args[0] == "-h"))
            {
                Console.WriteLine(ServerOptions.Usage);
                return 0;
            }

            ServerOptions options;
            try
            {
                options = ServerOptions.Parse(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(ServerOptions.Usage);
                return 2;
            }

            using (var quit = new ManualResetEventSlim(false))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; quit.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; quit.Set(); }))
            using (var server = new Server(options))
            {
                server.Start();
                Console.WriteLine("Press Ctrl+C to stop.");
                quit.Wait();
                server.Stop();
            }
            return 0;
        }
    }
}
