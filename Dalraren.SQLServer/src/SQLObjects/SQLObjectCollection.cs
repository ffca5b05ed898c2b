using System.Collections.ObjectModel;

namespace Dalraren.SQLServer.SQLObjects
{
    /// <summary>
    /// Represents an observable collection of database objects.
    /// </summary>
    public class SQLObjectCollection : ObservableCollection<SQLObject> { }
}
