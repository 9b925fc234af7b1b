using System.Collections.Generic;

namespace Csc.Infrastructure.Bindings
{
    public static class PropertyChangedNotifier
    {
        /// <summary>
        /// Stores the value; false when the field already held it.
        /// </summary>
        public static bool SetField<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            return true;
        }
    }
}
