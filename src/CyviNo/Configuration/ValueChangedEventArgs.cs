/*
 * Carries a setting's old and new values as objects. Subclasses can set them; other code can only
 * read them.
 */
using System;

namespace CyviNo.Configuration
{
    public class ValueChangedEventArgs : EventArgs
    {
        #region Public Members

        public object OldValue { get; protected set; }
        public object NewValue { get; protected set; }
        public ValueChangedEventArgs(object oldValue, object newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        #endregion
    }
}
