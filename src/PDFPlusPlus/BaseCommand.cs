using System;
using System.Windows.Input;

namespace PDFPlusPlus
{
    /// <summary>
    /// A base command that implements the System.Windows.Input.ICommand interface.
    /// This class accepts a delegate for `CanExecute` and a delegate for execution
    /// </summary>
    public class BaseCommand : ICommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BaseCommand" /> class.
        /// </summary>
        /// <param name="execute">The method to execute.</param>
        public BaseCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseCommand" /> class.
        /// </summary>
        /// <param name="execute">The method to execute.</param>
        /// <param name="canExecute">The can execute method.</param>
        public BaseCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // A null action is rejected here, so Execute never has to check for it.
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Defines a method that determines whether the command can execute in its current state.  
        /// </summary>
        /// <returns>
        /// True if this command can be executed; otherwise, false.
        /// </returns>
        /// <param name="parameter">Data used by the command. If the command does not require data to be passed, this object can be set to null.
        /// </param>
        public bool CanExecute(object parameter)
        {
            // With no predicate, the command can always execute.
            return _canExecute == null || _canExecute.Invoke(parameter);
        }

        /// <summary>
        /// Occurs when changes occur that affect whether or not the command should execute.
        /// </summary>
        /// 
        /// <returns>
        /// An System.EventHandler to handle the event.
        /// </returns>
        public event EventHandler CanExecuteChanged
        {
            // Tied to CommandManager.RequerySuggested, which WPF raises on input and focus
            // changes. CommandManager holds these handlers only weakly, so subscribers must keep
            // them alive themselves.
            add
            {
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        /// Defines the method to be called when the command is invoked. 
        /// </summary>
        /// <param name="parameter">Data used by the command. If the command does not require data to be passed, this object can be set to null.
        /// </param>
        public void Execute(object parameter)
        {
            _execute.Invoke(parameter);
        }

        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;
    }
}
