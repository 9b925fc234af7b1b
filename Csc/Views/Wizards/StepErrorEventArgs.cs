using System;

namespace Csc.Views.Wizards
{
    [Flags]
    public enum Stage
    {
        Step = 1,
        FinishedComplete = 2
    }

    public class StepErrorEventArgs : EventArgs
    {
        public StepErrorEventArgs(Exception exception, Stage stage)
        {
            Exception = exception;
            Stage = stage;
        }

        public Exception Exception { get; private set; }

        /// <summary>
        /// <see cref="Stage.FinishedComplete"/> when the step that failed is the last one.
        /// </summary>
        public Stage Stage { get; private set; }

        public bool Handled { get; set; }
    }
}
