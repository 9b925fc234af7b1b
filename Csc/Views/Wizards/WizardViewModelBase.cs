/*
 * Drives a wizard whose steps are kept in a list. Start enters the first step, and the next,
 * previous and cancel methods act only when the current step's delegates allow. Every move goes
 * through MoveTo, which calls the step's enter delegate and then UpdateState. UpdateState
 * refreshes the commands and the view and, when auto-forward is on, keeps moving forward until a
 * move fails or the last step closes the wizard as accepted. Step delegates run through Invoke,
 * which reports any exception by StepError and rethrows it unless a handler marks it handled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Csc.Infrastructure.Bindings;
using Csc.Infrastructure.Bindings.Commands;

namespace Csc.Views.Wizards
{
    /// <summary>
    /// Holds the steps of a wizard and moves between them by asking each step's delegates.
    /// </summary>
    public abstract class WizardViewModelBase : INotifyPropertyChanged, IDataErrorInfo
    {
        #region Constants and Fields

        /// <summary>
        /// Nothing in this class adds steps, so derived classes fill the list. Start does nothing
        /// while it is empty.
        /// </summary>
        protected readonly List<WizardStep> _steps = new List<WizardStep>();

        /// <summary>
        /// Filled by RegisterCommand; UpdateState raises CanExecuteChanged on each command.
        /// </summary>
        private readonly List<ICommand> _commands = new List<ICommand>();
        /// <summary>
        /// Each entry pairs a property name with a rule that returns an error message, or null when
        /// the value is valid.
        /// </summary>
        private readonly List<Tuple<string, Func<string>>> _validationRules = new List<Tuple<string, Func<string>>>();

        private string _caption;
        /// <summary>
        /// Set while UpdateState runs its forward loop. The UpdateState that each move triggers
        /// through MoveTo then returns early instead of recursing into a second loop.
        /// </summary>
        private bool _isForwarding;
        /// <summary>
        /// Incremented by every MoveTo. UpdateState compares it before and after a forward attempt
        /// to tell whether the wizard actually moved.
        /// </summary>
        private int _moves;

        #endregion

        #region Public Properties

        public string Caption
        {
            get { return _caption; }
            set { SetProperty2(ref _caption, value, "Caption"); }
        }

        public virtual bool CanClose { get; set; }

        /// <summary>
        /// Stays at -1 until Start enters a step, so CurrentStep gives null before then.
        /// </summary>
        public int CurrentStepIndex { get; private set; } = -1;

        public WizardStep CurrentStep
        {
            get { return CurrentStepIndex >= 0 && CurrentStepIndex < _steps.Count ? _steps[CurrentStepIndex] : null; }
        }

        public string DisplayStep
        {
            get { return CurrentStep == null ? null : CurrentStep.Title; }
        }

        /// <summary>
        /// UpdateState notifies this command along with the registered ones when it is not null.
        /// </summary>
        public ICommand HelpCommand { get; private set; }

        /// <summary>
        /// When set, the wizard moves forward by itself whenever its state allows it, and finishes at the last step.
        /// </summary>
        public bool IsAutoForward { get; set; }

        /// <summary>
        /// With no steps, the index -1 equals Count - 1, so this reads true.
        /// </summary>
        public bool IsLastStep
        {
            get { return CurrentStepIndex == _steps.Count - 1; }
        }

        public bool IsStarted { get; private set; }

        /// <summary>
        /// Joins the message of every failing rule, one per line; gives an empty string when all
        /// rules pass.
        /// </summary>
        public string Error
        {
            get { return string.Join(Environment.NewLine, _validationRules.Select(x => x.Item2()).Where(x => x != null)); }
        }

        /// <summary>
        /// The first failing message among that property's rules, or null when none fails or the
        /// property has no rules.
        /// </summary>
        public string this[string columnName]
        {
            get { return _validationRules.Where(x => x.Item1 == columnName).Select(x => x.Item2()).FirstOrDefault(x => x != null); }
        }

        #endregion

        #region Public Events

        public event EventHandler<ClosedEventArgs> Closed;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by <see cref="UpdateState"/>: whatever the view shows may have changed.
        /// </summary>
        public event EventHandler StateChanged;

        public event EventHandler<StepErrorEventArgs> StepError;

        #endregion

        #region Public Methods and Operators

        public bool CanExecuteCancelCommand()
        {
            // IsStarted is checked first because CurrentStep is null before Start; a missing
            // delegate answers false.
            return IsStarted && Ask(CurrentStep.CanExecuteCancelDelegate);
        }

        public bool CanExecuteNextCommand()
        {
            return IsStarted && !IsLastStep && Ask(CurrentStep.CanExecuteNextStepDelegate);
        }

        public bool CanExecutePreviousCommand()
        {
            return IsStarted && CurrentStepIndex > 0 && Ask(CurrentStep.CanExecutePreviousStepDelegate);
        }

        /// <summary>
        /// Ends the wizard; <paramref name="isAccepted"/> tells whether it was finished or cancelled.
        /// </summary>
        public void Close(bool isAccepted)
        {
            // Stop clears IsStarted before the event, so a second Close raises nothing.
            if (!IsStarted)
                return;

            Stop();
            OnClosed(new ClosedEventArgs(isAccepted));
        }

        /// <summary>
        /// Hands the cancel to the step; a step without a cancel delegate closes the wizard unaccepted.
        /// </summary>
        public void ExecuteCancelCommand()
        {
            var step = CurrentStep;
            if (step == null)
                return;

            // A cancel delegate runs instead of closing, and the wizard stays open unless that
            // delegate closes it.
            if (step.CancelDelegate == null)
                Close(false);
            else
                Invoke(step.CancelDelegate);

            // Also runs after Close, so the commands re-read their state with IsStarted false and
            // all refuse.
            UpdateState();
        }

        public void ExecuteNextCommand()
        {
            var step = CurrentStep;
            if (step == null || IsLastStep)
                return;

            // canMove is set inside the lambda so that Invoke can catch a failing OnForward. If a
            // StepError handler marks that failure handled, canMove stays true and the wizard
            // still moves.
            var canMove = true;
            if (step.OnForward != null)
                Invoke(() => canMove = step.OnForward());

            // If OnForward itself moved to another step, this second move is skipped.
            if (canMove && step == CurrentStep)
                MoveTo(CurrentStepIndex + 1);
        }

        public void ExecutePreviousCommand()
        {
            // Unlike ExecuteNextCommand, this asks no step delegate; only
            // CanExecutePreviousCommand does.
            if (CurrentStep != null && CurrentStepIndex > 0)
                MoveTo(CurrentStepIndex - 1);
        }

        public void Start()
        {
            if (_steps.Count == 0)
                return;

            IsStarted = true;
            // Reset so the first step's enter delegate receives -1 as the previous index, on a
            // restart as well.
            CurrentStepIndex = -1;
            MoveTo(0);
        }

        public void Stop()
        {
            // Only IsStarted is cleared and the current index is kept; that alone makes every
            // CanExecute check answer false.
            IsStarted = false;
        }

        /// <summary>
        /// Tells the view and the commands that the state changed, then moves forward by itself as far as
        /// <see cref="CanAutoForward"/> allows.
        /// </summary>
        public void UpdateState()
        {
            foreach (var command in _commands.Concat(new[] { HelpCommand }).Where(x => x != null))
                command.RaiseCanExecuteChanged();

            var handler = StateChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);

            // A nested call, made by a move from the loop below, stops here after notifying.
            if (_isForwarding)
                return;

            _isForwarding = true;
            try
            {
                // With three steps that all allow next, started at step 0, the loop moves to 1 and
                // then to 2, finds IsLastStep and closes the wizard as accepted.
                while (CanAutoForward())
                {
                    if (IsLastStep)
                    {
                        Close(true);
                        break;
                    }

                    var moves = _moves;
                    if (CanExecuteNextCommand())
                        ExecuteNextCommand();

                    // An unchanged count means Next was refused or OnForward returned false;
                    // stopping here keeps the loop from spinning forever.
                    if (moves == _moves)
                        break;
                }
            }
            finally
            {
                _isForwarding = false;
            }
        }

        #endregion

        #region Methods

        protected void AddValidationRule<TProperty, TModel>(Expression<Func<TProperty>> property, Func<TModel> model,
                                                            Func<TModel, bool> isValid, Func<TModel, string> message)
        {
            // The model is fetched again on every check, so each rule sees current values. The
            // message is built only when isValid fails.
            _validationRules.Add(Tuple.Create<string, Func<string>>(GetPropertyName(property),
                () => isValid(model()) ? null : message(model())));
        }

        protected virtual bool CanAutoForward()
        {
            return IsAutoForward && IsStarted;
        }

        protected virtual bool CanExecuteHelpCommand()
        {
            return false;
        }

        protected virtual void ExecuteHelpCommand()
        {
        }

        protected virtual void OnClosed(ClosedEventArgs e)
        {
            var handler = Closed;
            if (handler != null)
                handler(this, e);
        }

        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            OnPropertyChanged(GetPropertyName(property));
        }

        /// <summary>
        /// Raises no event for a property marked <c>[NotifyPropertyChanged(false)]</c>.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            // Looks up a public property of the runtime type. A name with no such property still
            // raises the event.
            var info = GetType().GetProperty(propertyName);
            var attribute = info == null ? null : info.GetCustomAttribute<NotifyPropertyChangedAttribute>();
            var handler = PropertyChanged;
            if (handler != null && (attribute == null || attribute.IsEnabled))
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void RegisterCommand(ICommand command)
        {
            _commands.Add(command);
        }

        /// <summary>
        /// Stores the value and raises the change; false when the field already held it.
        /// </summary>
        protected bool SetProperty2<T>(ref T field, T value, string propertyName)
        {
            // An equal value raises no event.
            if (!PropertyChangedNotifier.SetField(ref field, value))
                return false;

            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// A missing delegate counts as a refusal.
        /// </summary>
        private static bool Ask(Func<bool> canExecute)
        {
            return canExecute != null && canExecute();
        }

        private static string GetPropertyName<T>(Expression<Func<T>> property)
        {
            // When T differs from the property's type, the body is a conversion wrapped around the
            // member access, so its operand is taken instead.
            var body = property.Body as UnaryExpression;
            return ((MemberExpression)(body == null ? property.Body : body.Operand)).Member.Name;
        }

        private void Invoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The stage tells whether the current step was the last one when the delegate
                // failed.
                var e = new StepErrorEventArgs(ex, IsLastStep ? Stage.FinishedComplete : Stage.Step);
                var handler = StepError;
                if (handler != null)
                    handler(this, e);

                // A bare throw keeps the original stack trace.
                if (!e.Handled)
                    throw;
            }
        }

        private void MoveTo(int index)
        {
            var previousIndex = CurrentStepIndex;
            // The step is read before the index changes, so an index out of range throws with the
            // state untouched.
            var step = _steps[index];
            CurrentStepIndex = index;
            // Counted before the enter delegate runs, so UpdateState's loop sees the move even if
            // that delegate fails and the failure is handled.
            _moves++;

            // The enter delegate runs before DisplayStep is raised and before UpdateState, so
            // whatever it sets is what the view and the commands then read.
            if (step.EnterDelegate != null)
                Invoke(() => step.EnterDelegate(previousIndex));

            OnPropertyChanged("DisplayStep");
            UpdateState();
        }

        #endregion
    }
}
