/*
 * Lists the actions that can apply to a SQL object, each with a Description attribute giving its
 * display text; None has empty text.
 */
using System.ComponentModel;

namespace Dalraren.SQLServer
{
    public enum SqlObjectActionEnum
    {
        [Description("")]
        None,
        [Description("Update Script")]
        UpdateScript,
        [Description("Upgrade Database")]
        UpgradeDatabase,
        [Description("Delete Script")]
        DeleteScript,
        [Description("Create Object")]
        CreateObject,
        [Description("Create Script")]
        CreateScript,
        [Description("Drop Object")]
        DropObject,
        [Description("Cannot Upgrade")]
        CannotUpgradeDatabase,
    }
}
