using System;
using System.ComponentModel;
using System.Reflection;

namespace CyviNo.Enumerations
{
    public static class Utilities
    {
        /// <summary>
        /// The text of the value's DescriptionAttribute, or its name when it has none.
        /// </summary>
        public static string GetDescription(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute attribute = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return attribute != null ? attribute.Description : value.ToString();
        }
    }
}
