/*
 * ICommand that runs a parameterless Action and ignores Execute's parameter, while the optional
 * predicate still receives it in CanExecute. Unlike BaseCommand, it raises CanExecuteChanged only
 * when OnCanExecuteChanged is called, so owners must call that method after relevant state
 * changes.
 */
using System;
using System.Windows.Input;

namespace PDFPlusPlus
{
    class RelaycommandNoParams : ICommand
    {
        public event EventHandler CanExecuteChanged;

        private Action _execute;
        private Predicate<object> _canExecute;

        public RelaycommandNoParams(Action execute)
        : this(execute, null)
        {

        }

        public RelaycommandNoParams(Action execute, Predicate<object> canExecute )
        {
            if(execute == null)
            {
                throw new NullReferenceException("execute");
            }

            _execute = execute;
            _canExecute = canExecute;

        }

        public void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object parameter)
        {
            // Without a predicate the command can always execute.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
