using System;
using System.Windows;
using System.Windows.Input;

namespace PDFPlusPlus.ViewModels
{
    /// <summary>
    /// A command whose view model says when its ability to run changed; WPF's requery asks it again too.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canexecute;
        private EventHandler canExecuteChanged;

        public event EventHandler CanExecuteChanged
        {
            add
            {
                canExecuteChanged += value;
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                canExecuteChanged -= value;
                CommandManager.RequerySuggested -= value;
            }
        }

        public DelegateCommand(Action<object> execute, Func<object, bool> canexecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canexecute = canexecute;
        }

        public bool CanExecute(object parameter) => canexecute == null || canexecute(parameter);

        public void Execute(object parameter) => execute(parameter);

        /// <summary>
        /// Raised on the UI thread, as the controls that listen require; workers may call it.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                canExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                dispatcher.BeginInvoke(new Action(() => canExecuteChanged?.Invoke(this, EventArgs.Empty)));
            }
        }
    }
}
