/*
 * ICommand that wraps an action to run and an optional predicate that decides whether it may run,
 * for binding WPF controls to code.
 */
using System;
using System.Windows.Input;

namespace fenrivo
{
    class relay_cmd : ICommand
    {
        readonly Action<object> _execute;
        readonly Predicate<object> _can_execute;

        public relay_cmd(Action<object> execute) : this(execute, null)
        {
        }

        public relay_cmd(Action<object> execute, Predicate<object> can_execute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _can_execute = can_execute;
        }

        /// <summary>
        /// With no predicate, the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return _can_execute == null ? true : _can_execute(parameter);
        }

        /// <summary>
        /// Handlers are attached to CommandManager.RequerySuggested, so WPF re-asks CanExecute when
        /// it requeries instead of this command raising changes itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value;  }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
