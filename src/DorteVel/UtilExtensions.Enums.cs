/*
 * Returns the text of an enum value's DescriptionAttribute, or the value's name when there is
 * none.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace DorteVel
{
    partial class UtilExtensions
    {
        [DebuggerStepThrough]
        public static string GetEnumDescription(this Enum value)
        {
            var fieldInfo = value.GetType().GetField(value.ToString());
            // Values whose ToString matches no field name, such as undefined numbers, find no
            // field and fall back to ToString.
            if(fieldInfo == null)
                return value.ToString();

            var attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
           
            if (attributes != null && attributes.Length > 0)
                return attributes[0].Description;

            return value.ToString();
        }
    }
}
