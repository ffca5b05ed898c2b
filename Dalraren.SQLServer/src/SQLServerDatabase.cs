/*
 * Describes a SQL Server database as a server plus a database name, built directly, from
 * command-line arguments or from console prompts. Both static factories first resolve the server
 * through the matching SQLServer helper when none is passed, then read the database name. The
 * connection string is formed by appending the database to the credentials' own connection string.
 */
using Dalraren.Common.Console;
using System;
using System.Windows.Forms;

namespace Dalraren.SQLServer
{
    public class SQLServerDatabase
    {
        public string DatabaseName { get; set; }
        public SQLServerCredentials Credentials { get; set; }
        public SQLServer Server;

        public SQLServerDatabase(SQLServer server, string databaseName)
        {
            this.Server = server;
            this.DatabaseName = databaseName;
        }

        /// <summary>
        /// Only this constructor fills Credentials, and it takes the server from them so the two
        /// agree.
        /// </summary>
        public SQLServerDatabase(SQLServerCredentials credentials, string databaseName)
        {
            this.Credentials = credentials;
            this.Server = credentials.Server;
            this.DatabaseName = databaseName;
        }

        public SQLServerDatabase(string serverAddress, string databaseName)
        {
            this.Server = new SQLServer(serverAddress);
            this.DatabaseName = databaseName;
        }

        private SQLServerDatabase()
        {
            
        }

        /// <summary>
        /// Returns null rather than throwing when either the server or the "database" parameter
        /// cannot be found in args.
        /// </summary>
        public static SQLServerDatabase GetFromCommandLine(string[] args, SQLServer server = null)
        {
            if(server == null)
            {
                server = SQLServer.GetFromCommandLine(args);
            }

            var databaseName = ConsoleHelper.GetCommandLineParameterValue(args, "database");

            if (server != null && databaseName != null)
            {
                return new SQLServerDatabase(server, databaseName);
            } else
            {
                return null;
            }
        }

        public static SQLServerDatabase GetFromConsole(SQLServer server = null)
        {
            if (server == null)
            {
                server = SQLServer.GetFromConsole();
            }

            var database = "";
            // Prompts again until the input has non-whitespace text, so an empty name is never
            // used.
            do
            {
                System.Console.Write("Database: ");
                database = System.Console.ReadLine();
            } while (string.IsNullOrWhiteSpace(database));

            return new SQLServerDatabase(server, database);
        }

        /// <summary>
        /// Needs Credentials to be set; for example, a credentials string "A" and database "Sales"
        /// give "A;Database=Sales".
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return $"{Credentials.ConnectionString};Database={DatabaseName}";
            }
        }
    }
}
