/*
 * Error screen of the wizard with two actions: open the log file and start over. Its dependencies
 * are optional. The parameterless constructor, used when the view is created from markup, leaves
 * both null; then Retry does nothing and Open Log shows the "not written" message.
 */
using Gartavia.Installer.Core.State;
using Gartavia.Shared.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Gartavia.Installer.UI.Views.Steps
{
    public partial class ErrorStepView : UserControl
    {
        private readonly InstallerStateMachine? _stateMachine;
        private readonly IStructuredLogger? _logger;

        public ErrorStepView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to this() so that InitializeComponent runs once before the fields are set.
        /// </summary>
        public ErrorStepView(InstallerStateMachine? stateMachine, IStructuredLogger? logger) : this()
        {
            _stateMachine = stateMachine;
            _logger = logger;
        }

        private void OnOpenLogClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                var logPath = _logger?.LogFilePath;
                // Covers a missing logger or blank path, and also a log file that has not been
                // written yet or has been deleted.
                if (!string.IsNullOrWhiteSpace(logPath) && File.Exists(logPath))
                {
                    // UseShellExecute opens the log with the application associated with its file
                    // extension rather than starting it as a program.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = logPath,
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show("O arquivo de log ainda não foi gravado em disco ou foi removido.", "Arquivo de Log", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure to launch the viewer is shown to the user instead of reaching the
                // dispatcher handler.
                MessageBox.Show($"Não foi possível abrir o arquivo de log: {ex.Message}");
            }
        }

        private void OnRetryClicked(object sender, RoutedEventArgs e)
        {
            // Does nothing when the view was built without a state machine.
            _stateMachine?.ResetToWelcome();
        }
    }
}
