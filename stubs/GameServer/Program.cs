// Part of the stand-in for the game's servers: the console program, which parses the options and
// runs the Server until Ctrl+C (SIGINT) or SIGTERM, reading typed commands (drop USERNAME) meanwhile.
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
                Console.WriteLine("Press Ctrl+C to stop. Type 'drop USERNAME' to cut that player's lobby connection as a network loss would.");
                new Thread(() => ReadCommands(server)) { IsBackground = true }.Start();
                quit.Wait();
                server.Stop();
            }
            return 0;
        }

        [DllImport("libc")]
        private static extern int tcgetpgrp(int fd);

        [DllImport("libc")]
        private static extern int getpgrp();

        /// <summary>The typed lines of the console: drop USERNAME.</summary>
        private static void ReadCommands(Server server)
        {
            // Started in the background (with &), the server must not read the terminal, which would stop it (SIGTTIN).
            while (!Console.IsInputRedirected && tcgetpgrp(0) != getpgrp())
            {
                Thread.Sleep(1000);
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (words.Length == 2 && words[0] == "drop")
                {
                    Console.WriteLine(server.DropLobbyConnection(words[1]) > 0 ? "Dropped " + words[1] + "'s lobby connection." : words[1] + " has no lobby connection.");
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("Commands: drop USERNAME");
                }
            }
        }
    }
}
