/*
 * Type converters that turn Repository values into property-grid text. Each subclass supplies only
 * Display. DisplayConverter.ConvertTo sends string conversions to Display, and every other target
 * type goes to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace CyviNo.Repository
{
    /// <summary>
    /// Shows a Repository value in a property grid as LogRepositoryDetails writes it.
    /// </summary>
    public abstract class DisplayConverter : TypeConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                return Display(value);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        protected abstract string Display(object value);
    }

    public class AccessErrorConverter : DisplayConverter
    {
        protected override string Display(object value)
        {
            // Null, empty or non-string values give "Yes", and any error text gives e.g. "No
            // (denied)".
            return string.IsNullOrEmpty(value as string) ? "Yes" : "No (" + value + ")";
        }
    }

    public class UserNameConverter : DisplayConverter
    {
        protected override string Display(object value)
        {
            return !string.IsNullOrEmpty(value as string) ? (string)value : "None";
        }
    }

    public class PasswordConverter : DisplayConverter
    {
        protected override string Display(object value)
        {
            string password = value as string;
            // Masks every character, so a six-character password shows as six bullets: the length
            // shows but not the content.
            return !string.IsNullOrEmpty(password) ? new string('•', password.Length) : "None";
        }
    }

    public class CountConverter : DisplayConverter
    {
        protected override string Display(object value)
        {
            // The value must be a boxed int, or the cast throws. "N0" adds group separators, e.g.
            // 12345 gives "12,345" in en-US.
            return ((int)value).ToString("N0");
        }
    }

    public class SizeConverter : DisplayConverter
    {
        protected override string Display(object value)
        {
            // The value must be a boxed double; e.g. 1536.0 divides once by 1024 to give "1.5 KB".
            return IO.Utilities.CalculateBytesSuffix((double)value);
        }
    }
}
