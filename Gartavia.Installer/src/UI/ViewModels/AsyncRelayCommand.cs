/*
 * Wraps an asynchronous delegate as a WPF command that refuses to start again while a previous run
 * is still awaited. Execute checks CanExecute, sets IsExecuting before awaiting the task and
 * clears it in finally. Cancellation is logged as a warning and other exceptions from the delegate
 * are logged as errors rather than rethrown. Availability changes go through the CommandManager
 * requery mechanism instead of a private event.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Gartavia.Shared.Logging;

namespace Gartavia.Installer.UI.ViewModels
{
    /// <summary>
    /// Comando assíncrono seguro que previne múltiplas execuções paralelas e captura exceções.
    /// </summary>
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<object?, Task> _executeAsync;
        private readonly Func<object?, bool>? _canExecute;
        private readonly IStructuredLogger? _logger;
        private bool _isExecuting;

        public AsyncRelayCommand(
            Func<Task> executeAsync,
            Func<bool>? canExecute = null,
            IStructuredLogger? logger = null)
        {
            ArgumentNullException.ThrowIfNull(executeAsync);
            // The parameterless delegates are adapted to the parameter-taking shape so both
            // constructors share one Execute path; the command parameter is ignored.
            _executeAsync = _ => executeAsync();
            _canExecute = canExecute is null ? null : _ => canExecute();
            _logger = logger;
        }

        public AsyncRelayCommand(
            Func<object?, Task> executeAsync,
            Func<object?, bool>? canExecute = null,
            IStructuredLogger? logger = null)
        {
            _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
            _canExecute = canExecute;
            _logger = logger;
        }

        public bool IsExecuting
        {
            get => _isExecuting;
            // Each real change triggers a global requery, so bound controls disable when a run
            // starts and re-enable once finally clears the flag.
            private set
            {
                if (_isExecuting != value)
                {
                    _isExecuting = value;
                    RaiseCanExecuteChanged();
                }
            }
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter)
        {
            // Checked before the user predicate, so a second click during a pending run is refused
            // without evaluating it.
            if (IsExecuting) return false;
            return _canExecute?.Invoke(parameter) ?? true;
        }

        /// <summary>
        /// async void because ICommand.Execute returns void; the catch blocks keep delegate
        /// failures from propagating to the dispatcher.
        /// </summary>
        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter)) return;

            try
            {
                IsExecuting = true;
                await _executeAsync(parameter);
            }
            catch (OperationCanceledException)
            {
                _logger?.Warning("Operação assíncrona do comando cancelada.");
            }
            catch (Exception ex)
            {
                _logger?.Error("Erro na execução assíncrona do comando: " + ex.Message, ex);
            }
            finally
            {
                IsExecuting = false;
            }
        }

        public void RaiseCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
