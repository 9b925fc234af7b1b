using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Csc.Infrastructure.Bindings.Commands
{
    public static class CommandViewModel
    {
        /// <summary>
        /// Sets the command property that the expression names, whatever the access of its setter.
        /// </summary>
        public static void SetCommand<TModel, TCommand>(TModel model, Expression<Func<TModel, TCommand>> property, TCommand command)
            where TCommand : ICommand
        {
            var member = ((MemberExpression)property.Body).Member;
            member.DeclaringType.GetProperty(member.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                  .SetValue(model, command);
        }
    }
}
