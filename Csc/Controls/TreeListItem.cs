/*
 * A checkable list item. Its id is fixed at construction, while its text and enabled state can be
 * changed later.
 */
namespace Csc.Controls
{
    public class TreeListItem : ITreeListItem
    {
        public TreeListItem(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        public string Text { get; set; }

        public bool IsEnabled { get; set; }
    }
}
