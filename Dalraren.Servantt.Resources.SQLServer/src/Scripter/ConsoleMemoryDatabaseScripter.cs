/*
 * Runs a MemoryDatabaseScripter from a console. The server, credentials and database come from
 * command-line parameters, with console prompts for any that are missing, and a masked connection
 * string is echoed. Schemas, database roles and users are scripted only when their include
 * parameter is given. Each written file name is printed, and a write error pauses for Enter
 * instead of stopping the run. Single objects can be extracted by name through parameters named
 * after the subfolders, or listed in a file given as SqlObjects.
 */
using Dalraren.Common.Console;
using Dalraren.SQLServer;
using System;
using System.IO;
using System.IO.Compression;

namespace Dalraren.Servantt.Resources.SQLServer.Scripter
{
    public class ConsoleMemoryDatabaseScripter : MemoryDatabaseScripter
    {
        public string[] Args;

        public ConsoleMemoryDatabaseScripter(string[] args, SQLServerDatabase database) : base(database)
        {
            Args = args;
        }
        /// <summary>
        /// Builds its own connection. GetCredentialsFromCommandLineOrConsole also sets Database, so
        /// the master check that follows depends on running after it.
        /// </summary>
        public ConsoleMemoryDatabaseScripter(string[] args) : base(null)
        {
            Args = args;

            Credentials = GetCredentialsFromCommandLineOrConsole();
            // master means no database was named, so one is asked for on the same server.
            if (Database.DatabaseName == "master")
            {
                Database = GetDatabaseFromCommandLineOrConsole(Credentials.Server);
            }
            // The chosen database takes the credentials just read.
            Database.Credentials = Credentials;
        }
        /// <summary>
        /// Each of these three kinds is skipped unless its parameter has a value.
        /// </summary>
        public override void ScriptSchemas() { if (ConsoleHelper.GetCommandLineParameterValue(Args, "includeschemas") == null) return; base.ScriptSchemas(); }
        public override void ScriptDatabaseRoles() { if (ConsoleHelper.GetCommandLineParameterValue(Args, "includedatabaseroles") == null) return; base.ScriptDatabaseRoles(); }
        public override void ScriptUsers() { if (ConsoleHelper.GetCommandLineParameterValue(Args, "includeusers") == null) return; base.ScriptUsers(); }
        private SQLServerCredentials GetCredentialsFromCommandLineOrConsole()
        {

            // Server first, then credentials; each comes from the command line, and from the
            // console when the command line gives nothing.
            Dalraren.SQLServer.SQLServer sqlServer = Dalraren.SQLServer.SQLServer.GetFromCommandLine(Args);
            if (sqlServer == null)
                sqlServer = Dalraren.SQLServer.SQLServer.GetFromConsole();

            SQLServerCredentials credentials = SQLServerCredentials.GetFromCommandLine(Args, sqlServer);
            if (credentials == null)
                credentials = SQLServerCredentials.GetFromConsole(sqlServer);

            // Without a "database" argument the login's default, master, is taken, and the
            // constructor asks for another one.
            Database = SQLServerDatabase.GetFromCommandLine(Args, sqlServer) ?? new SQLServerDatabase(sqlServer, "master");

            // The connection string is echoed with its password masked; the returned credentials
            // keep the real one.
            System.Data.SqlClient.SqlConnectionStringBuilder connection = new System.Data.SqlClient.SqlConnectionStringBuilder(credentials.ConnectionString);
            if (!string.IsNullOrEmpty(connection.Password))
                connection.Password = "*****";
            Console.WriteLine("String de Conexão: " + connection.ConnectionString);

            return credentials;
        }
        private SQLServerDatabase GetDatabaseFromCommandLineOrConsole(Dalraren.SQLServer.SQLServer sqlServer)
        {
            SQLServerDatabase database = SQLServerDatabase.GetFromCommandLine(Args, sqlServer);
            if (database == null)
                database = SQLServerDatabase.GetFromConsole(sqlServer);

            return database;
        }
        private string GetOutputPathFromCommandLineOrCurrentPath()
        {
            string outputPath = ConsoleHelper.GetCommandLineParameterValue(Args, "outputpath");
            // Falls back to the working directory when outputpath is not given.
            if (outputPath == null)
                outputPath = Directory.GetCurrentDirectory();

            return outputPath;
        }

        /// <summary>
        /// Prints each file name before writing. An IOException is reported and waits for Enter,
        /// and scripting then goes on with the next file.
        /// </summary>
        protected override void WriteToFile(string filePath, string script)
        {

            try
            {
                Console.WriteLine(new FileInfo(filePath).Name);
                base.WriteToFile(filePath, script);
            }
            catch (IOException ex)
            {
                Console.WriteLine("Error writing " + new FileInfo(filePath).Name);
                Console.Write("Press any key...");
                Console.ReadLine();
            }
        }

        private void RunFromCommandLineOrConsole()
        {
            // Single named objects come first, then the SqlObjects list, whose handler ends the
            // process.
            ExtractSpecificObjectFromCommandLine();
            ExtractSpecifiedObjectsFromCommandLine();
        }
        public virtual void ExtractSpecificObjectFromCommandLine()
        {
            // The parameter names are the subfolder constants, so a stored procedure is requested
            // under the stored-procedure folder's name.
            string storedProcedureName = ConsoleHelper.GetCommandLineParameterValue(Args, SUBFOLDER_STOREDPROCEDURE);
            string viewName = ConsoleHelper.GetCommandLineParameterValue(Args, SUBFOLDER_VIEW);
            string userDefinedFunctionName = ConsoleHelper.GetCommandLineParameterValue(Args, SUBFOLDER_USERDEFINEDFUNCTION);
            string triggerName = ConsoleHelper.GetCommandLineParameterValue(Args, SUBFOLDER_TRIGGER);
            // Extraction runs when at least one of the four names is non-empty; output may be
            // null.
            if (!String.IsNullOrEmpty(storedProcedureName) || !String.IsNullOrEmpty(viewName) || !string.IsNullOrEmpty(userDefinedFunctionName) || !string.IsNullOrEmpty(triggerName))
            {
                string output = ConsoleHelper.GetCommandLineParameterValue(Args, "output");
                ExtractSpecificObject(output, storedProcedureName, viewName, userDefinedFunctionName, triggerName);
            }
        }
        public virtual void ExtractSpecifiedObjectsFromCommandLine()
        {
            string filePath = ConsoleHelper.GetCommandLineParameterValue(Args, "SqlObjects");
            if (string.IsNullOrEmpty(filePath))
                return;

            string[] lines = File.ReadAllLines(filePath);
            foreach(string line in lines)
            {
                // Each line holds type, schema and name, plus an optional prefix, split on single
                // spaces. A line with fewer than three fields throws, and repeated spaces give
                // empty fields.
                string[] split = line.Split(' ');
                string type = split[0].Trim();
                string schema = split[1].Trim();
                string name = split[2].Trim();
                string prefix = null;
                if (split.Length > 3)
                    prefix = split[3].Trim();

                ExtractSpecifiedObjects(type, schema, name, prefix);
            }
            // The process exits after the last line, so nothing after this call runs.
            Environment.Exit(0);
        }
        /// <summary>
        /// Messages go to the base handler first and are then echoed to the console.
        /// </summary>
        protected override void Info(string format)
        {
            base.Info(format);
            Console.WriteLine(format);
        }
    }
}
