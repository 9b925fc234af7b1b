using System;

namespace Csc.Infrastructure.Bindings.Commands
{
    /// <summary>
    /// A command bound to a method and to the method that tells whether it can run.
    /// </summary>
    public class HardCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public HardCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute()
        {
            return _canExecute();
        }

        public void Execute()
        {
            if (CanExecute())
                _execute();
        }

        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
