/*
 * Wraps an SMO Server built from a database's connection string, finds one named database on it,
 * and exposes that database's objects as lazy sequences. The constructor only builds the
 * SqlConnection, ServerConnection and Server chain and does not contact the server. Connect must
 * run first, because it fills db, which every Get method reads when it is enumerated. Connect also
 * registers default init fields, so later loads of those object collections fetch the listed
 * properties. ObjectType, GetName and FormatName classify any SMO object by runtime type and map
 * it to a label, its name, or a SQLObjects wrapper's FullName.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Dalraren.SQLServer
{
    public class SQLServerDatabaseExplorer
    {
        public SQLServerDatabase Database { get; set; }
        public SQLServerCredentials Credentials { get; set; }
        /// <summary>
        /// The Server is created over this connection, so the ServerConnection must stay alive for
        /// as long as Server is used.
        /// </summary>
        ServerConnection ServerConn { get; set; }

        /// <summary>
        /// Stays null until Connect succeeds; each Get method dereferences it when enumeration
        /// starts, not when the method is called.
        /// </summary>
        public Microsoft.SqlServer.Management.Smo.Database db { get; set; }

        public Microsoft.SqlServer.Management.Smo.Server Server { get; set; }

        /// <summary>
        /// The connection is built only from ConnectionString; Credentials is stored alongside it
        /// and takes no part in building the connection. No network access happens here.
        /// </summary>
        public SQLServerDatabaseExplorer(SQLServerDatabase database)
        {
            SqlConnection sqlConnection = new SqlConnection(database.ConnectionString);
            ServerConn = new ServerConnection(sqlConnection);
            Server = new Microsoft.SqlServer.Management.Smo.Server(ServerConn);
            Credentials = database.Credentials;
            Database = database;
        }


        /// <summary>
        /// Runs Initialize(false), then Refresh, then the database lookup, then the init-field
        /// setup. Only ConnectionFailureException is turned into ConnectionFailed. Any other
        /// exception is shown in message boxes, written to the console and rethrown, and that
        /// includes the not-found exception from GetDatabase.
        /// </summary>
        public ConnectResult Connect()
        {
            try
            {
                Server.Initialize(false);
                Server.Refresh();
                var dbs = Server.Databases;
                db = GetDatabase(dbs, this.Database.DatabaseName);
                // Runs after db is found but before any Get enumeration, so the collections loaded
                // later use these field settings.
                SetDefaultInitFields();
                return ConnectResult.Success;

            }
            catch (ConnectionFailureException e)
            {
                MessageBox.Show(e.Message);
                MessageBox.Show(e.ToString());
                Console.WriteLine("Não foi possível conectar no servidor");
                return ConnectResult.ConnectionFailed;
            }
            catch (global::System.Exception ex)
            {
                MessageBox.Show(ex.Message);
                MessageBox.Show(ex.ToString());
                Console.WriteLine(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// First tries the name indexer. If that throws, it touches the collection and tries the
        /// indexer once more. A name that is simply absent comes back as null and is caught by the
        /// check below.
        /// </summary>
        private Microsoft.SqlServer.Management.Smo.Database GetDatabase(DatabaseCollection dbs, string dbName)
        {
            Microsoft.SqlServer.Management.Smo.Database db;
            try
            {
                db = dbs[dbName];
            }
            catch (global::System.Exception)
            {
                // Both ItemById(1) calls discard their result and swallow any exception. Their
                // only effect is on the collection before the retry; an exception from the retried
                // indexer is not caught here.
                try
                {
                    dbs.ItemById(1);
                }
                catch (global::System.Exception)
                {
                }
                try
                {
                    dbs.ItemById(1);
                }
                catch (global::System.Exception)
                {
                }
                db = dbs[dbName];
            }

            // For example, with dbName "Sales" absent from the collection, the indexer yields null
            // and the caller gets "Database [Sales] not found".
            if (db is null)
            {
                throw new global::System.Exception(String.Format("Database [{0}] not found", dbName));
            }

            return db;
        }

        /// <summary>
        /// Tells SMO which properties to load with each object of a type when that type's
        /// collection is filled, instead of loading them on demand one object at a time.
        /// </summary>
        private void SetDefaultInitFields()
        {
            Server.SetDefaultInitFields(typeof(Microsoft.SqlServer.Management.Smo.StoredProcedure), new string[5]
            {
                "IsSystemObject",
                "AnsiNullsStatus",
                "QuotedIdentifierStatus",
                "IsEncrypted",
                "CreateDate"
            });
            Server.SetDefaultInitFields(typeof(Column), allFields: true);
            Server.SetDefaultInitFields(typeof(ForeignKeyColumn), allFields: true);
            Server.SetDefaultInitFields(typeof(Microsoft.SqlServer.Management.Smo.Table), new string[3]
            {
                "IsSystemObject",
                "CreateDate",
                "IsIndexable"
            });
            // Table gets a second call with allFields, after the three-field list above.
            Server.SetDefaultInitFields(typeof(Microsoft.SqlServer.Management.Smo.Table), allFields: true);
            Server.SetDefaultInitFields(typeof(Schema), new string[1]
            {
                "IsSystemObject"
            });
            Server.SetDefaultInitFields(typeof(DatabaseDdlTrigger), new string[2]
            {
                "IsSystemObject",
                "IsEncrypted"
            });
            Server.SetDefaultInitFields(typeof(UserDefinedFunction), new string[4]
            {
                "IsSystemObject",
                "IsEncrypted",
                "FunctionType",
                "CreateDate"
            });
            Server.SetDefaultInitFields(typeof(Microsoft.SqlServer.Management.Smo.View), new string[3]
            {
                "IsSystemObject",
                "IsEncrypted",
                "CreateDate"
            });
            Server.SetDefaultInitFields(typeof(Index), allFields: true);
            Server.SetDefaultInitFields(typeof(ForeignKey), allFields: true);
            Server.SetDefaultInitFields(typeof(Microsoft.SqlServer.Management.Smo.Trigger), allFields: true);
            // The overload without a type argument applies allFields across object types, not only
            // the ones named above.
            Server.SetDefaultInitFields(allFields: true);
        }

        /// <summary>
        /// This method and the Get methods below are iterators, so nothing runs until enumeration.
        /// If Connect has not set db by then, the first MoveNext throws NullReferenceException.
        /// </summary>
        public IEnumerable<Microsoft.SqlServer.Management.Smo.StoredProcedure> GetStoredProcedures()
        {
            foreach (Microsoft.SqlServer.Management.Smo.StoredProcedure sp in db.StoredProcedures)
            {
                yield return sp;
            }

        }

        public IEnumerable<Microsoft.SqlServer.Management.Smo.View> GetViews()
        {
            foreach (Microsoft.SqlServer.Management.Smo.View view in db.Views)
            {
                yield return view;
            }
        }

        public IEnumerable<Microsoft.SqlServer.Management.Smo.Table> GetTables()
        {
            foreach (Microsoft.SqlServer.Management.Smo.Table table in db.Tables)
            {
                yield return table;
            }
        }

        public IEnumerable<UserDefinedFunction> GetUserDefinedFunctions()
        {
            foreach (UserDefinedFunction function in db.UserDefinedFunctions)
            {
                yield return function;
            }
        }

        public IEnumerable<UserDefinedDataType> GetUserDefinedDataTypes()
        {
            foreach (UserDefinedDataType udt in db.UserDefinedDataTypes)
            {
                yield return udt;
            }
        }

        public IEnumerable<UserDefinedTableType> GetUserDefinedTableTypes()
        {
            foreach (UserDefinedTableType uttt in db.UserDefinedTableTypes)
            {
                yield return uttt;
            }
        }

        public IEnumerable<DatabaseDdlTrigger> GetDDLTriggers()
        {
            foreach (DatabaseDdlTrigger ddlt in db.Triggers)
            {
                yield return ddlt;
            }
        }

        /// <summary>
        /// Flattens triggers across tables, yielding each table's triggers in the order of the
        /// Tables collection; a table with no triggers contributes nothing.
        /// </summary>
        public IEnumerable<Trigger> GetTableTriggers()
        {
            foreach (Microsoft.SqlServer.Management.Smo.Table table in db.Tables)
            {
                foreach (Microsoft.SqlServer.Management.Smo.Trigger trigger in table.Triggers)
                {
                    yield return trigger;
                }
            }
        }

        public IEnumerable<Schema> GetSchemas()
        {
            foreach (Schema sch in db.Schemas)
            {
                yield return sch;
            }
        }

        public IEnumerable<DatabaseRole> GetDatabaseRoles()
        {
            foreach (DatabaseRole role in db.Roles)
            {
                yield return role;
            }
        }

        public IEnumerable<Microsoft.SqlServer.Management.Smo.User> GetUsers()
        {
            foreach (Microsoft.SqlServer.Management.Smo.User user in db.Users)
            {
                yield return user;
            }
        }

        /// <summary>
        /// Checks run in order, and the first matching type wins. An object of any unlisted type,
        /// such as those from GetUserDefinedDataTypes or GetUserDefinedTableTypes, throws
        /// NotImplementedException.
        /// </summary>
        public string ObjectType(SqlSmoObject obj)
        {
            if (obj is StoredProcedure)
                return "Stored Procedure";
            if (obj is DatabaseRole)
                return "Role";
            if (obj is Microsoft.SqlServer.Management.Smo.View)
                return "View";
            if (obj is Table)
                return "Table";
            if (obj is Schema)
                return "Schema";
            if (obj is Microsoft.SqlServer.Management.Smo.User)
                return "User";
            if (obj is Trigger)
                return "Trigger";
            if (obj is DatabaseDdlTrigger)
                return "DDL Trigger";
            if (obj is UserDefinedFunction)
                return "Function";

            throw new NotImplementedException();
        }

        /// <summary>
        /// Uses the same type order as ObjectType and casts only to read Name; any unlisted type
        /// throws in the same way.
        /// </summary>
        public string GetName(SqlSmoObject obj)
        {
            if (obj is StoredProcedure)
                return ((StoredProcedure)obj).Name;
            if (obj is DatabaseRole)
                return ((DatabaseRole)obj).Name;
            if (obj is Microsoft.SqlServer.Management.Smo.View)
                return ((Microsoft.SqlServer.Management.Smo.View)obj).Name;
            if (obj is Table)
                return ((Table)obj).Name;
            if (obj is Schema)
                return ((Schema)obj).Name;
            if (obj is Microsoft.SqlServer.Management.Smo.User)
                return ((Microsoft.SqlServer.Management.Smo.User)obj).Name;
            if (obj is Trigger)
                return ((Trigger)obj).Name;
            if (obj is DatabaseDdlTrigger)
                return ((DatabaseDdlTrigger)obj).Name;
            if (obj is UserDefinedFunction)
                return ((UserDefinedFunction)obj).Name;

            throw new NotImplementedException();
        }

        /// <summary>
        /// Wraps the object in its SQLObjects counterpart and returns that wrapper's FullName.
        /// Unlike ObjectType and GetName, an unmatched type returns an empty string instead of
        /// throwing.
        /// </summary>
        public string FormatName(SqlSmoObject obj)
        {
            if (obj is Table)
            {
                return new Dalraren.SQLServer.SQLObjects.Table((Table)obj).FullName;
            }
            if (obj is Microsoft.SqlServer.Management.Smo.View)
            {
                return new SQLObjects.View((Microsoft.SqlServer.Management.Smo.View)obj).FullName;
            }
            if (obj is StoredProcedure)
            {
                return new SQLObjects.StoredProcedure((StoredProcedure)obj).FullName;
            }
            if (obj is Trigger)
            {
                return new SQLObjects.Trigger((Trigger)obj).FullName;
            }
            if (obj is DatabaseDdlTrigger)
            {
                return new SQLObjects.DDLTrigger((DatabaseDdlTrigger)obj).FullName;
            }
            if (obj is UserDefinedFunction)
            {
                return new SQLObjects.UserDefinedFunction((UserDefinedFunction)obj).FullName;
            }
            if (obj is Schema)
            {
                return new SQLObjects.Schema((Schema)obj).FullName;
            }
            if (obj is DatabaseRole)
            {
                return new SQLObjects.DatabaseRole((DatabaseRole)obj).FullName;
            }
            if (obj is Microsoft.SqlServer.Management.Smo.User)
            {
                return new SQLObjects.User((Microsoft.SqlServer.Management.Smo.User)obj).FullName;
            }
            return "";
        }

        /// <summary>
        /// ConnectionFailed is returned only for ConnectionFailureException; every other failure in
        /// Connect surfaces as a rethrown exception, not as a value here.
        /// </summary>
        public enum ConnectResult
        {
            Success,
            ConnectionFailed
        }
    }
}
