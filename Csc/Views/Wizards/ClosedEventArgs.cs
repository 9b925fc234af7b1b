using System;

namespace Csc.Views.Wizards
{
    public class ClosedEventArgs : EventArgs
    {
        public ClosedEventArgs(bool isAccepted)
        {
            IsAccepted = isAccepted;
        }

        /// <summary>
        /// True when the wizard was finished, false when it was cancelled.
        /// </summary>
        public bool IsAccepted { get; private set; }
    }
}
