/*
 * Holds a typed setting value with its default. It turns the value into invariant text and back
 * with the type's TypeDescriptor converter, so providers can store any T as a string.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace CyviNo.Configuration
{
    /// <summary>
    /// A setting of type T with a default; ValueChanged is raised when Value takes a new value.
    /// </summary>
    public class SettingsModelBase<T> : SettingsItemBase
    {
        #region Events

        public event EventHandler<ValueChangedEventArgs> ValueChanged;

        #endregion

        #region Fields

        /// <summary>
        /// The constructor writes this field directly, so creating an item raises no ValueChanged.
        /// </summary>
        private T value;

        #endregion

        #region Public Members

        public T DefaultValue { get; private set; }
        public T Value
        {
            get
            {
                return value;
            }
            set
            {
                T oldValue = this.value;
                // The field is set before the event fires, so handlers that read Value see the new
                // value.
                this.value = value;
                // The static object.Equals handles nulls and boxed values, so assigning an equal
                // value raises nothing.
                if (!Equals(oldValue, value))
                {
                    ValueChanged?.Invoke(this, new ValueChangedEventArgs(oldValue, value));
                }
            }
        }
        public override string ValueString
        {
            get
            {
                return Convert.ToString(Value, CultureInfo.InvariantCulture);
            }
            set
            {
                // Unparsable text throws from the converter. For example, "abc" for an int fails,
                // and Value stays unchanged.
                Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The default also serves as the starting value.
        /// </summary>
        public SettingsModelBase(string argument, string title, string description, string category, T defaultValue, SettingLevelType level)
            : this(argument, title, description, category, defaultValue, defaultValue, level) { }
        public SettingsModelBase(string argument, string title, string description, string category, T value, T defaultValue, SettingLevelType level)
            : base(argument, title, description, category, level)
        {
            this.value = value;
            DefaultValue = defaultValue;
        }

        #endregion
    }
}
