/*
 * A command that reports whether it can run and announces when that changes.
 */
using System;

namespace Csc.Infrastructure.Bindings.Commands
{
    public interface ICommand
    {
        event EventHandler CanExecuteChanged;

        bool CanExecute();

        void Execute();

        void RaiseCanExecuteChanged();
    }
}
