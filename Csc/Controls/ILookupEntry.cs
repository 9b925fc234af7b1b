namespace Csc.Controls
{
    /// <summary>
    /// An entry of a list to choose from: the value and the text shown for it.
    /// </summary>
    public interface ILookupEntry
    {
        object Key { get; }

        string Text { get; }
    }
}
