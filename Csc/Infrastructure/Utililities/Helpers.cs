using System;
using System.ComponentModel;
using System.Threading;

namespace Csc.Infrastructure.Utililities
{
    public static class Helpers
    {
        /// <summary>
        /// Runs the action through the context and waits for it, or runs it directly where there is no context.
        /// </summary>
        public static void Send(SynchronizationContext context, Action action)
        {
            if (context == null)
                action();
            else
                context.Send(x => action(), null);
        }

        /// <summary>
        /// Stops the list raising change events until the result is disposed; with <paramref name="reset"/>
        /// the list then tells its bound controls once that it has changed.
        /// </summary>
        public static IDisposable SuspendListChangedEvents<T>(BindingList<T> list, bool reset)
        {
            var raise = list.RaiseListChangedEvents;
            list.RaiseListChangedEvents = false;
            return new Restorer(() =>
            {
                list.RaiseListChangedEvents = raise;
                if (reset)
                    list.ResetBindings();
            });
        }

        private class Restorer : IDisposable
        {
            private readonly Action _restore;

            public Restorer(Action restore)
            {
                _restore = restore;
            }

            public void Dispose()
            {
                _restore();
            }
        }
    }
}
