/*
 * Interactive uninstall window that shows the target directory. The Uninstall button switches
 * panels and runs the engine, feeding its progress into the bar and status text, then shows
 * completion. Self-deletion is scheduled only by the Close button after a run has finished, while
 * Cancel just closes the window.
 */
using System;
using System.Windows;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Maintenance;
using Gartavia.Shared.Models;

namespace Gartavia.Uninstaller;

public partial class MainWindow : Window
{
    private readonly string _targetDirectory;
    private readonly IStructuredLogger _logger;
    /// <summary>
    /// Set once the engine returns, even if it failed, and it gates self-deletion in
    /// OnCloseClicked.
    /// </summary>
    private bool _isCompleted = false;

    public MainWindow(string targetDirectory, IStructuredLogger logger)
    {
        InitializeComponent();
        _targetDirectory = targetDirectory;
        _logger = logger;

        InstallPathText.Text = $"Diretório: {_targetDirectory}";
    }

    private async void OnUninstallClicked(object sender, RoutedEventArgs e)
    {
        ConfirmationPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        // Disabled so Cancel cannot close the window while the engine runs.
        CancelButton.IsEnabled = false;
        UninstallButton.Visibility = Visibility.Collapsed;

        var engine = new UninstallationEngine(_logger);

        // Progress<T> created on the UI thread posts its reports back to that thread, so the
        // handler can update controls directly.
        var progress = new Progress<InstallationProgressReport>(report =>
        {
            UninstallProgressBar.Value = report.ProgressPercentage;
            ProgressStatusText.Text = report.StatusMessage;
        });

        var result = await engine.UninstallAsync(_targetDirectory, progress);

        ProgressPanel.Visibility = Visibility.Collapsed;
        CompletionPanel.Visibility = Visibility.Visible;
        CancelButton.Visibility = Visibility.Collapsed;
        CloseButton.Visibility = Visibility.Visible;

        _isCompleted = true;

        if (!result.IsSuccess)
        {
            MessageBox.Show($"Aviso durante a desinstalação:{Environment.NewLine}{result.ErrorMessage}", 
                "Aviso de Desinstalação", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        if (_isCompleted)
        {
            SelfDeleteManager.ScheduleDirectorySelfDeletion(_targetDirectory, _logger);
        }
        Close();
    }
}
