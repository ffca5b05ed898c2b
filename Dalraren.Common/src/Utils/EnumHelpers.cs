using System;
using System.ComponentModel;

namespace Dalraren.Common.Utils
{
    public class EnumHelpers
    {
        /// <summary>
        /// Returns the first DescriptionAttribute text on the enum member, or the member name when
        /// it has none or the value is no single member (combined flags, an undefined number).
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var fi = value.GetType().GetField(value.ToString());
            var attributes = (DescriptionAttribute[])fi?.GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes != null && attributes.Length > 0)
                return attributes[0].Description;
            else
                return value.ToString();
        }
    }
}
