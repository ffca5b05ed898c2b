/*
 * Declares an empty class with no members.
 */
namespace Dalraren.SQLServer
{
    public class Enums
    {
    }
}
