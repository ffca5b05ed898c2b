/*
 * Carries three settings as public properties: a WinmergePath string that stays null until set,
 * ReorderColumns, which defaults to true, and DontApplyToSQL, which defaults to false.
 */
using Dalraren.SQLServer;
using Dalraren.Common.Configuration;
using System.Reflection;

namespace Dalraren.Servantt.UI
{
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class ServanttConfig
    {
        [Obfuscation(Feature = "renaming", Exclude = true)]
        public string WinmergePath { get; set; }

        [Obfuscation(Feature = "renaming", Exclude = true)]
        public bool ReorderColumns { get; set; } = true;

        [Obfuscation(Feature = "renaming", Exclude = true)]
        public bool DontApplyToSQL { get; set; } = false;
    }
}
