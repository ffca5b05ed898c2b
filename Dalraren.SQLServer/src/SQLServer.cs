using Dalraren.Common.Console;
using System;

namespace Dalraren.SQLServer
{
    /// <summary>
    /// A server by its address (the Data Source); two are equal when their addresses are, whatever
    /// the case.
    /// </summary>
    public class SQLServer
    {
        public string ServerAddress { get; set; }

        public SQLServer(string serverAddress)
        {
            this.ServerAddress = serverAddress;
        }

        /// <summary>
        /// Null when there is no "server" argument, so callers can fall back to the console.
        /// </summary>
        public static SQLServer GetFromCommandLine(string[] args)
        {
            var serverAddress = ConsoleHelper.GetCommandLineParameterValue(args, "server");
            return string.IsNullOrWhiteSpace(serverAddress) ? null : new SQLServer(serverAddress);
        }

        public static SQLServer GetFromConsole()
        {
            var serverAddress = "";
            do
            {
                System.Console.Write("Server: ");
                serverAddress = System.Console.ReadLine();
            } while (string.IsNullOrWhiteSpace(serverAddress));

            return new SQLServer(serverAddress);
        }

        public override bool Equals(object obj)
        {
            var server = obj as SQLServer;
            return server != null && string.Equals(ServerAddress, server.ServerAddress, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return (ServerAddress ?? "").ToUpperInvariant().GetHashCode();
        }
    }
}
