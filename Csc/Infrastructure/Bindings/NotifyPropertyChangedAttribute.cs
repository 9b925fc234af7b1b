using System;

namespace Csc.Infrastructure.Bindings
{
    /// <summary>
    /// With false, the property raises no change event; a view reads it again when the model's state changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NotifyPropertyChangedAttribute : Attribute
    {
        public NotifyPropertyChangedAttribute(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        public bool IsEnabled { get; private set; }
    }
}
