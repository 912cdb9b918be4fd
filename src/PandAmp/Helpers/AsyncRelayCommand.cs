using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PandAmp.Helpers
{
    /// <summary>
    /// CanExecuteChanged is raised by the command itself once a run has started and again when it
    /// ends, so a view re-reads CanExecute without WPF's CommandManager.
    /// </summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<object?, Task> _execute;
        private readonly Func<bool>? _canExecute;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            _execute = _ => execute();
            _canExecute = canExecute;
        }

        public AsyncRelayCommand(Func<object?, Task> execute)
        {
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter))
                return;

            var run = _execute(parameter);
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            try
            {
                await run;
            }
            finally
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
