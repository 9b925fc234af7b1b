using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;

namespace Csc.Localization
{
    public static class LocalizationExtensions
    {
        private static readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        /// <summary>
        /// Makes the strings of the resources, in the given culture, the ones that <see cref="ToUi"/> puts in place of
        /// their <c>[Name]</c>; a name that several resources hold takes the string of the last.
        /// </summary>
        public static void LoadStrings(CultureInfo culture, params ResourceManager[] resources)
        {
            lock (_strings)
            {
                _strings.Clear();
                foreach (var resource in resources)
                    foreach (DictionaryEntry entry in resource.GetResourceSet(CultureInfo.InvariantCulture, true, true))
                        if (entry.Value is string)
                            _strings[(string)entry.Key] = resource.GetString((string)entry.Key, culture);
            }
        }

        /// <summary>
        /// The text as it is shown: each <c>[Name]</c> of a known string is replaced by that string.
        /// </summary>
        public static string ToUi(this string text)
        {
            if (text == null)
                return null;

            lock (_strings)
            {
                return Regex.Replace(text, @"\[(\w+)\]",
                    m => _strings.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
            }
        }
    }
}
