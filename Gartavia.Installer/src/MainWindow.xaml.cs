/*
 * Hosts the installation wizard. It binds to MainViewModel as its DataContext and closes when the
 * view model raises RequestClose. It handles the custom title bar's drag, minimize and close
 * actions. A close attempt during the Installing step is intercepted: the window always stays
 * open, and it either keeps installing or hands the request to CancelCommand.
 */
using Gartavia.Installer.Core.Engines.Interfaces;
using Gartavia.Installer.Core.State;
using Gartavia.Installer.UI.ViewModels;
using Gartavia.Shared.Logging;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Gartavia.Installer
{
    /// <summary>
    /// Janela Principal do Assistente de Instalação Gartavia.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private readonly IStructuredLogger _logger;

        public MainWindow(MainViewModel viewModel, IStructuredLogger logger)
        {
            InitializeComponent();

            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            DataContext = _viewModel;

            // Subscribed with the Close method group. OnClosed removes it, so the singleton view
            // model does not keep a closed window referenced.
            _viewModel.RequestClose += Close;
            
            _logger.Info("MainWindow inicializada com sucesso conectada ao MainViewModel.");
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Only the Installing step asks for confirmation; on any other step the window closes
            // at once.
            if (_viewModel.CurrentStep == InstallerStep.Installing)
            {
                var result = MessageBox.Show(
                    "A instalação está em andamento. Deseja realmente cancelar e reverter as alterações?",
                    "Cancelar Instalação",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                {
                    // Answering No cancels the close, and the installation continues untouched.
                    e.Cancel = true;
                }
                else
                {
                    // The window stays open while CancelCommand signals the token, gives the
                    // pipeline time to roll back and then closes it.
                    e.Cancel = true;
                    _logger.Warning("Cancelamento de instalação em andamento solicitado pelo usuário na janela.");
                    _viewModel.CancelCommand.Execute(null);
                }
            }
            else
            {
                // Only a log entry is written here; closing proceeds normally.
                _logger.Info("Instalador sendo encerrado pelo usuário.");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _viewModel.RequestClose -= Close;
            base.OnClosed(e);
        }
    }
}
