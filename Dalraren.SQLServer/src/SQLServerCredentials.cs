/*
 * Holds a server, an authentication mode and login details, and builds a connection string from
 * them; instances come from constructors, command-line arguments or console prompts. Only setting
 * Password raises PropertyChanged, and NotifyDatabasesChange raises it for "Databases" so bound
 * views can reload. The constructor chosen sets the mode: the server-only one turns integrated
 * authentication on, the login ones leave it false.
 */
using Dalraren.Common.Console;
using System.ComponentModel;
using System.Data.SqlClient;

namespace Dalraren.SQLServer
{
    /// <summary>
    /// How to log in to a server: Windows (integrated) authentication, or a SQL Server login and
    /// password. ConnectionString names no database; SQLServerDatabase adds it.
    /// </summary>
    public class SQLServerCredentials : INotifyPropertyChanged
    {
        public SQLServer Server { get; set; }
        public bool IsIntegratedAuthentication { get; set; }
        public string Login { get; set; }

        private string _password;
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                OnPropertyChanged("Password");
            }
        }

        /// <summary>
        /// The password as the caller stores it.
        /// </summary>
        public string EncryptedPassword { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public SQLServerCredentials(SQLServer server)
        {
            this.Server = server;
            this.IsIntegratedAuthentication = true;
        }

        public SQLServerCredentials(SQLServer server, string login, string password)
        {
            this.Server = server;
            this.Login = login;
            // Assigns the field directly, so constructing raises no PropertyChanged.
            this._password = password;
        }

        public SQLServerCredentials(SQLServer server, string login, string password, string encryptedPassword) : this(server, login, password)
        {
            this.EncryptedPassword = encryptedPassword;
        }

        public string ConnectionString
        {
            get
            {
                var builder = new SqlConnectionStringBuilder { DataSource = Server.ServerAddress };
                // With integrated authentication any Login and Password are ignored, even if set
                // after construction.
                if (IsIntegratedAuthentication)
                {
                    builder.IntegratedSecurity = true;
                }
                else
                {
                    builder.UserID = Login;
                    // A null password becomes an empty one, so the builder always gets a string.
                    builder.Password = Password ?? "";
                }
                // SMO's Microsoft.Data.SqlClient encrypts by default, which a server without a
                // trusted certificate refuses.
                builder.TrustServerCertificate = true;
                return builder.ConnectionString;
            }
        }

        /// <summary>
        /// Lets callers signal that the server's database list changed, though this class holds no
        /// Databases property itself.
        /// </summary>
        public void NotifyDatabasesChange()
        {
            OnPropertyChanged("Databases");
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A "login" argument (with "password") gives a SQL Server login, an "integrated" argument
        /// Windows authentication; null when neither is given.
        /// </summary>
        public static SQLServerCredentials GetFromCommandLine(string[] args, SQLServer server)
        {
            var login = ConsoleHelper.GetCommandLineParameterValue(args, "login");
            // A login wins over "integrated" when both are given; a missing "password" becomes
            // empty rather than null.
            if (!string.IsNullOrEmpty(login))
            {
                return new SQLServerCredentials(server, login, ConsoleHelper.GetCommandLineParameterValue(args, "password") ?? "");
            }
            // Any non-null value counts, so the argument works as a flag.
            if (ConsoleHelper.GetCommandLineParameterValue(args, "integrated") != null)
            {
                return new SQLServerCredentials(server);
            }
            return null;
        }

        public static SQLServerCredentials GetFromConsole(SQLServer server)
        {
            System.Console.Write("Login (blank for Windows authentication): ");
            var login = System.Console.ReadLine() ?? "";
            // A blank or whitespace-only answer selects Windows authentication, and no password is
            // asked.
            if (login.Trim() == "")
            {
                return new SQLServerCredentials(server);
            }
            System.Console.Write("Password: ");
            // The login is stored trimmed; the password is kept exactly as
            // ConsoleHelper.ReadPassword returns it.
            return new SQLServerCredentials(server, login.Trim(), ConsoleHelper.ReadPassword());
        }
    }
}
