using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dalraren.SQLServer;
using Dalraren.SQLServer.SQLObjects;

namespace Dalraren.Servantt.UI.Forms.DatabaseSync
{
    /// <summary>
    /// A row of the compare grid: one object, how its folder and database copies compare, and the
    /// actions the user chose. The actions follow from the status, in the terms DatabaseSyncher
    /// carries out; an action it refuses for the kind (a table's ALTER or DROP, a schema's, role's
    /// or user's ALTER) is CannotUpgradeDatabase, which cannot be chosen.
    /// </summary>
    public class DatabaseSyncItem : INotifyPropertyChanged
    {
        public enum InitialLocation
        {
            Database,
            Folder
        }

        public enum StatusEnum
        {
            Unknown,
            WaitingDatabase,
            WaitingFolder,
            OnlyInDatabase,
            OnlyInFolder,
            Identical,
            Different
        }

        private StatusEnum status;
        private bool isVisible = true;
        private bool updateFolder;
        private bool updateDatabase;
        private string fileSystemScript;
        private string databaseScript;

        /// <summary>
        /// A row found on one side waits for the other.
        /// </summary>
        public DatabaseSyncItem(SQLObject.SQLObjectType type, string name, InitialLocation location)
        {
            Type = type;
            Name = name;
            status = location == InitialLocation.Database ? StatusEnum.WaitingFolder : StatusEnum.WaitingDatabase;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public SQLObject.SQLObjectType Type { get; }

        public string Name { get; }

        public StatusEnum Status
        {
            get { return status; }
            set
            {
                status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(UpdateFolderAction));
                OnPropertyChanged(nameof(UpdateDatabaseAction));
                OnPropertyChanged(nameof(CanUpdateFolderAction));
                OnPropertyChanged(nameof(CanUpdateDatabaseAction));
            }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; OnPropertyChanged(); }
        }

        public bool UpdateFolder
        {
            get { return updateFolder; }
            set { updateFolder = value; OnPropertyChanged(); }
        }

        public bool UpdateDatabase
        {
            get { return updateDatabase; }
            set { updateDatabase = value; OnPropertyChanged(); }
        }

        public string FileSystemScript
        {
            get { return fileSystemScript; }
            set { fileSystemScript = value; OnPropertyChanged(); }
        }

        public string DatabaseScript
        {
            get { return databaseScript; }
            set { databaseScript = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Writes the database's script to the folder, or deletes a file the database lacks.
        /// </summary>
        public SqlObjectActionEnum UpdateFolderAction
        {
            get
            {
                switch (Status)
                {
                    case StatusEnum.OnlyInDatabase:
                        return SqlObjectActionEnum.CreateScript;
                    case StatusEnum.OnlyInFolder:
                        return SqlObjectActionEnum.DeleteScript;
                    case StatusEnum.Different:
                        return SqlObjectActionEnum.UpdateScript;
                    default:
                        return SqlObjectActionEnum.None;
                }
            }
        }

        /// <summary>
        /// Creates the folder's object in the database, alters it to the folder's script, or drops
        /// an object the folder lacks.
        /// </summary>
        public SqlObjectActionEnum UpdateDatabaseAction
        {
            get
            {
                switch (Status)
                {
                    case StatusEnum.OnlyInFolder:
                        return SqlObjectActionEnum.CreateObject;
                    case StatusEnum.OnlyInDatabase:
                        return Type == SQLObject.SQLObjectType.Table ? SqlObjectActionEnum.CannotUpgradeDatabase : SqlObjectActionEnum.DropObject;
                    case StatusEnum.Different:
                        switch (Type)
                        {
                            case SQLObject.SQLObjectType.Table:
                            case SQLObject.SQLObjectType.Schema:
                            case SQLObject.SQLObjectType.DatabaseRole:
                            case SQLObject.SQLObjectType.User:
                                return SqlObjectActionEnum.CannotUpgradeDatabase;
                        }
                        return SqlObjectActionEnum.UpgradeDatabase;
                    default:
                        return SqlObjectActionEnum.None;
                }
            }
        }

        public bool CanUpdateFolderAction => UpdateFolderAction != SqlObjectActionEnum.None && UpdateFolderAction != SqlObjectActionEnum.CannotUpgradeDatabase;

        public bool CanUpdateDatabaseAction => UpdateDatabaseAction != SqlObjectActionEnum.None && UpdateDatabaseAction != SqlObjectActionEnum.CannotUpgradeDatabase;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
