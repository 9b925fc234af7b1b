/*
 * Builds message dialogs by hand rather than with the standard message box, so a bold header can
 * sit above the text and buttons can carry their own labels. ShowError and ShowWarning both pass
 * to ShowMessageBox. It lays out an icon, the header and the text in a table, adds one button for
 * each result of the chosen button set, and returns the result of the button that was pressed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Csc.Forms
{
    public static class DialogUtils
    {
        /// <summary>
        /// Takes the text first and the caption last, the reverse of ShowWarning; the call reorders
        /// them for ShowMessageBox.
        /// </summary>
        public static void ShowError(string text, string header, string caption)
        {
            ShowMessageBox(caption, header, text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowWarning(string caption, string header, string text)
        {
            ShowMessageBox(caption, header, text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Shows a message with a header above its text; <paramref name="answers"/> gives buttons other texts
        /// than their result's name.
        /// </summary>
        public static DialogResult ShowMessageBox(string caption, string header, string text, MessageBoxButtons buttons,
                                                  MessageBoxIcon icon, Dictionary<DialogResult, string> answers = null)
        {
            // Maps each button set to its results in left-to-right order. A set missing from the
            // map makes the indexer throw KeyNotFoundException.
            var results = new Dictionary<MessageBoxButtons, DialogResult[]>
            {
                { MessageBoxButtons.OK, new[] { DialogResult.OK } },
                { MessageBoxButtons.OKCancel, new[] { DialogResult.OK, DialogResult.Cancel } },
                { MessageBoxButtons.AbortRetryIgnore, new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore } },
                { MessageBoxButtons.YesNoCancel, new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel } },
                { MessageBoxButtons.YesNo, new[] { DialogResult.Yes, DialogResult.No } },
                { MessageBoxButtons.RetryCancel, new[] { DialogResult.Retry, DialogResult.Cancel } }
            }[buttons];

            using (var form = new Form { Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false,
                                         MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen,
                                         AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink })
            {
                var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(10) };
                // Error, Warning and Question each get their own system icon; any other value,
                // None included, shows the information icon.
                var image = icon == MessageBoxIcon.Error ? SystemIcons.Error
                    : icon == MessageBoxIcon.Warning ? SystemIcons.Warning
                    : icon == MessageBoxIcon.Question ? SystemIcons.Question : SystemIcons.Information;
                layout.Controls.Add(new PictureBox { Image = image.ToBitmap(), Size = new Size(40, 40) }, 0, 0);
                // The icon spans both the header row and the text row.
                layout.SetRowSpan(layout.GetControlFromPosition(0, 0), 2);
                // A MaximumSize of zero height caps the width at 480 pixels, so long text wraps
                // and the label grows downward.
                layout.Controls.Add(new Label { Text = header, AutoSize = true, MaximumSize = new Size(480, 0),
                                                Font = new Font(Control.DefaultFont, FontStyle.Bold) }, 1, 0);
                layout.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(480, 0) }, 1, 1);

                var buttonPanel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft };
                // The panel flows right to left, so adding results from last to first puts the
                // first leftmost. For YesNoCancel, Cancel is added first and ends up at the right
                // edge.
                for (var i = results.Length - 1; i >= 0; i--)
                {
                    string answer;
                    // A label from answers replaces the result's enum name; a result without one
                    // shows its name, such as Yes.
                    buttonPanel.Controls.Add(new Button
                    {
                        DialogResult = results[i],
                        Text = answers != null && answers.TryGetValue(results[i], out answer) ? answer : results[i].ToString(),
                        AutoSize = true
                    });
                }

                // The buttons go in the text column, below the message.
                layout.Controls.Add(buttonPanel, 1, 2);
                form.Controls.Add(layout);
                // A button with a DialogResult closes the modal form with that value. Closing by
                // the title bar returns Cancel.
                return form.ShowDialog();
            }
        }
    }
}
