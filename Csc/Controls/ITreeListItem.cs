namespace Csc.Controls
{
    /// <summary>
    /// An item of a list of checkable entries.
    /// </summary>
    public interface ITreeListItem
    {
        string Id { get; }

        string Text { get; }

        bool IsEnabled { get; }
    }
}
