using System;

namespace Csc.Views.Wizards
{
    /// <summary>
    /// One page of a wizard; a missing delegate forbids the move it would allow.
    /// </summary>
    public class WizardStep
    {
        public Func<bool> CanExecuteNextStepDelegate { get; set; }

        public Func<bool> CanExecutePreviousStepDelegate { get; set; }

        public Func<bool> CanExecuteCancelDelegate { get; set; }

        /// <summary>
        /// Called when the step is entered, with the index of the step that was current before.
        /// </summary>
        public Action<int> EnterDelegate { get; set; }

        /// <summary>
        /// Called on cancel instead of closing the wizard.
        /// </summary>
        public Action CancelDelegate { get; set; }

        /// <summary>
        /// Asked before moving forward; false keeps the wizard on this step.
        /// </summary>
        public Func<bool> OnForward { get; set; }

        public bool IsIndexed { get; set; }

        public int IndexGroup { get; set; }

        public bool IsRequired { get; set; }

        public virtual string Title
        {
            get { return null; }
        }
    }
}
