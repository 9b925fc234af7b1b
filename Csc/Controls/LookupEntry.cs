/*
 * Pairs a typed key with its display text. The interface's untyped Key returns the same key as an
 * object, and ToString gives the text, so a list control shows the text.
 */
namespace Csc.Controls
{
    public class LookupEntry<T> : ILookupEntry
    {
        public LookupEntry(T key, string text)
        {
            Key = key;
            Text = text;
        }

        public T Key { get; private set; }

        public string Text { get; private set; }

        /// <summary>
        /// Lets callers that only know ILookupEntry read the key without knowing T.
        /// </summary>
        object ILookupEntry.Key
        {
            get { return Key; }
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
