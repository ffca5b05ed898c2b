/*
 * Defines four status values that an SQL object can carry.
 */
namespace Dalraren.Servantt.Resources.SQLServer.SMOScript
{
    /// <summary>
    /// Members get the implicit values 0 to 3, so an uninitialized SQLObjectStatus reads as Added.
    /// </summary>
    public enum SQLObjectStatus { Added, Modified, Unmodified, Deleted }
}
