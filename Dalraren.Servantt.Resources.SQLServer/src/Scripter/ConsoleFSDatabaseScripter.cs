/*
 * Scripts a SQL Server database from the console, taking server, credentials, database and output
 * path from arguments or, when they are missing, from interactive prompts. The prompting
 * constructor resolves these settings and then runs the single-object and list-driven extraction
 * switches itself, and each ends the process when it applies. Schemas, database roles and users
 * are scripted only when their include switches are present, and each written file name and each
 * Info message is echoed to the console.
 */
using System;
using System.IO;
using Dalraren.Common.Console;
using Dalraren.SQLServer;
using Dalraren.SQLServer.SQLObjects;

namespace Dalraren.Servantt.Resources.SQLServer.Scripter
{

    public class ConsoleFSDatabaseScripter : FSDatabaseScripter
    {
        /// <summary>
        /// Every switch lookup in this class reads these raw arguments through ConsoleHelper, so
        /// they must be set before any other member runs.
        /// </summary>
        public string[] Args;

        public ConsoleFSDatabaseScripter(string[] args, SQLServerDatabase database, string outputPath) : base(database, outputPath)
        {
            Args = args;
        }

        /// <summary>
        /// Builds everything from the arguments or from console prompts. The database is asked for
        /// separately only when the credentials resolve to master. The extraction switches then
        /// run, and end the process when they are given.
        /// </summary>
        public ConsoleFSDatabaseScripter(string[] args) : base(null, null)
        {
            Args = args;
            // This call also assigns Database, so it has to run before Database.DatabaseName is
            // read on the next line.
            Credentials = GetCredentialsFromCommandLineOrConsole();
            if (Database.DatabaseName == "master")
            {
                Database = GetDatabaseFromCommandLineOrConsole(Credentials.Server);
            }
            // Whichever path produced Database, it receives the resolved credentials here.
            Database.Credentials = Credentials;
            OutputPath = GetOutputPathFromCommandLineOrCurrentPath();
            // This runs inside the constructor, so when an extraction switch applies the process
            // exits before construction returns.
            RunFromCommandLineOrConsole();
        }

        public override void ScriptSchemas()
        {
            // The switch is opt-in: only a null result, meaning the switch was not given, skips
            // schema scripting, and roles and users below follow the same pattern.
            if (ConsoleHelper.GetCommandLineParameterValue(Args, "includeschemas") == null)
            {
                return;
            }
            base.ScriptSchemas();
        }

        public override void ScriptDatabaseRoles()
        {
            if (ConsoleHelper.GetCommandLineParameterValue(Args, "includedatabaseroles") == null)
            {
                return;
            }
            base.ScriptDatabaseRoles();
        }

        public override void ScriptUsers()
        {
            if (ConsoleHelper.GetCommandLineParameterValue(Args, "includeusers") == null)
            {
                return;
            }
            base.ScriptUsers();
        }

        private SQLServerCredentials GetCredentialsFromCommandLineOrConsole()
        {
            Dalraren.SQLServer.SQLServer server = Dalraren.SQLServer.SQLServer.GetFromCommandLine(Args);
            if (server == null)
            {
                server = Dalraren.SQLServer.SQLServer.GetFromConsole();
            }
            SQLServerCredentials credentials = SQLServerCredentials.GetFromCommandLine(Args, server);
            if (credentials == null)
            {
                credentials = SQLServerCredentials.GetFromConsole(server);
            }
            // Without a "database" argument the login's default, master, is taken, and the
            // constructor asks for another one.
            Database = SQLServerDatabase.GetFromCommandLine(Args, server) ?? new SQLServerDatabase(server, "master");
            string connectionString = credentials.ConnectionString;
            System.Data.SqlClient.SqlConnectionStringBuilder connectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            // The builder is a separate copy parsed from the string, so masking changes only the
            // printed text. For example, Password=secret prints as Password=*****, while the
            // returned credentials keep the real value.
            if (!string.IsNullOrEmpty(connectionStringBuilder.Password))
            {
                connectionStringBuilder.Password = "*****";
            }
            Console.WriteLine("String de Conexão: " + connectionStringBuilder.ConnectionString);
            return credentials;
        }

        private SQLServerDatabase GetDatabaseFromCommandLineOrConsole(Dalraren.SQLServer.SQLServer sqlServer)
        {
            SQLServerDatabase database = SQLServerDatabase.GetFromCommandLine(Args, sqlServer);
            if (database == null)
            {
                database = SQLServerDatabase.GetFromConsole(sqlServer);
            }
            return database;
        }

        private string GetOutputPathFromCommandLineOrCurrentPath()
        {
            // Without an outputpath argument, files go to the process's current working directory.
            string cli = ConsoleHelper.GetCommandLineParameterValue(Args, "outputpath");
            if (cli == null)
            {
                cli = Directory.GetCurrentDirectory();
            }
            return cli;
        }

        protected override void WriteToFile(string filePath, string script)
        {
            try
            {
                Console.WriteLine(new FileInfo(filePath).Name);
                base.WriteToFile(filePath, script);
            }
            catch (IOException)
            {
                // The file name is reported and the run pauses on Console.ReadLine until Enter is
                // pressed. It then returns without rethrowing, so the caller carries on.
                Console.WriteLine("Error writing " + new FileInfo(filePath).Name);
                Console.Write("Press any key...");
                Console.ReadLine();
            }
        }



        private void RunFromCommandLineOrConsole()
        {
            // Single-object extraction runs first and exits the process when it fires, so in that
            // case the SqlObjects list is never read.
            ExtractSpecificObjectFromCommandLine();
            ExtractSpecifiedObjectsFromCommandLine();
        }



        public virtual void ExtractSpecificObjectFromCommandLine()
        {
            string _StoredProcedure = ConsoleHelper.GetCommandLineParameterValue(Args, SUBFOLDER_STOREDPROCEDURE);
            string _View = ConsoleHelper.GetCommandLineParameterValue(Args, SUBFOLDER_VIEW);
            string _UserDefinedFunction = ConsoleHelper.GetCommandLineParameterValue(Args, SUBFOLDER_USERDEFINEDFUNCTION);
            string _Trigger = ConsoleHelper.GetCommandLineParameterValue(Args, SUBFOLDER_TRIGGER);
            // Any one non-empty object switch triggers extraction. The switch keys are the
            // folder-name constants, and the target file comes from the output argument.
            if (!string.IsNullOrEmpty(_StoredProcedure) || !string.IsNullOrEmpty(_View) || !string.IsNullOrEmpty(_UserDefinedFunction) || !string.IsNullOrEmpty(_Trigger))
            {
                string outputFile = ConsoleHelper.GetCommandLineParameterValue(Args, "output");
                ExtractSpecificObject(outputFile, _StoredProcedure, _View, _UserDefinedFunction, _Trigger);
            }
        }

        public virtual void ExtractSpecifiedObjectsFromCommandLine()
        {
            string txtFile = ConsoleHelper.GetCommandLineParameterValue(Args, "SqlObjects");
            if (string.IsNullOrEmpty(txtFile))
            {
                return;
            }
            // Each line needs at least three space-separated fields: type, name and rollback path,
            // with an optional fourth upgrade path. For example, "Views dbo.V r.sql u.sql" writes
            // dbo.V's rollback to r.sql and then processes u.sql. A line with fewer fields throws
            // IndexOutOfRangeException.
            string[] linhas = File.ReadAllLines(txtFile);
            foreach (string linha in linhas)
            {
                string[] splits = linha.Split(' ');
                string objectType = splits[0].Trim();
                string objectName = splits[1].Trim();
                string scriptRollback = splits[2].Trim();
                string scriptUpgrade = null;
                if (splits.Length > 3)
                {
                    scriptUpgrade = splits[3].Trim();
                }
                base.ExtractSpecifiedObjects(objectType, objectName, scriptRollback, scriptUpgrade);
            }
            // Exits with code 0 after the last line, so the constructor never returns when this
            // switch is given.
            Environment.Exit(0);
        }

        protected override void Info(string format)
        {
            // The base handling runs first, then the message is echoed to the console.
            base.Info(format);
            Console.WriteLine(format);
        }
    }
}
