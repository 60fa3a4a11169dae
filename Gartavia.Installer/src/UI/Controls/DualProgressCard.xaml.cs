/*
 * Paints an installation progress report onto a card: title, message, progress bar, a
 * phase-coloured badge and one of two metric grids. UpdateReport runs all work through the
 * control's Dispatcher with a synchronous Invoke, so a background caller waits until the UI has
 * applied the report. Downloading and hash validation show transfer metrics, and extraction shows
 * file counts. Every other phase hides both grids and repeats the status message. Badge colours
 * come from brush resources looked up by key, which must be reachable from this control or
 * FindResource throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Gartavia.Shared.Models;
using Gartavia.Shared.Utilities;

namespace Gartavia.Installer.UI.Controls
{
    /// <summary>
    /// Lógica de interação do Card de Progresso de Instalação, adaptando as métricas
    /// em tempo real com base na fase de instalação atual.
    /// </summary>
    public partial class DualProgressCard : UserControl
    {
        public DualProgressCard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Atualiza a UI com base nas métricas do relatório de progresso recebido.
        /// </summary>
        public void UpdateReport(InstallationProgressReport report)
        {
            // A null report is ignored, leaving the previous state on screen.
            if (report == null) return;

            // When already on the UI thread, Dispatcher.Invoke runs the delegate inline instead of
            // queueing it.
            this.Dispatcher.Invoke(() =>
            {
                // 1. Título e Mensagem Principal
                StatusTitleText.Text = string.IsNullOrWhiteSpace(report.StatusTitle) ? GetDefaultTitleForPhase(report.Phase) : report.StatusTitle;
                // The message is assigned as-is, even when it is null or empty.
                StatusMessageText.Text = report.StatusMessage;

                // 2. ProgressBar
                MainProgressBar.IsIndeterminate = report.IsIndeterminate;
                // Value is only written for determinate progress, so the bar keeps its last value
                // while indeterminate.
                if (!report.IsIndeterminate)
                {
                    // The bar is clamped to 0–100 but the text is not. For example, 104.6 fills
                    // the bar and shows "105%", because the "0" format rounds.
                    MainProgressBar.Value = Math.Clamp(report.ProgressPercentage, 0d, 100d);
                    PercentageText.Text = $"{report.ProgressPercentage:0}%";
                }
                else
                {
                    // The placeholder replaces the percentage, since an indeterminate report's
                    // percentage is not shown.
                    PercentageText.Text = "--";
                }

                // 3. Badge Colorido com base na fase
                UpdateBadge(report.Phase);

                // 4. Grids de Métricas (Visibilidade Reativa)
                if (report.Phase == InstallationPhase.Downloading || report.Phase == InstallationPhase.ValidatingHash)
                {
                    // ValidatingHash shares the download layout, so its report's byte, speed and
                    // ETA fields are displayed as well.
                    DownloadMetricsGrid.Visibility = Visibility.Visible;
                    ExtractionMetricsGrid.Visibility = Visibility.Collapsed;

                    // Quantitativos
                    var transferred = ByteSizeFormatter.FormatBytes(report.DownloadedBytes);
                    var total = ByteSizeFormatter.FormatBytes(report.TotalBytes);
                    TransferredBytesText.Text = $"{transferred} / {total}";

                    // Velocidade
                    DownloadSpeedText.Text = ByteSizeFormatter.FormatSpeed(report.DownloadSpeedBytesPerSec);

                    // ETA
                    EtaText.Text = TimeEstimateFormatter.Format(report.EstimatedTimeRemaining);

                    // The detail line reuses the already formatted sizes instead of formatting
                    // them twice.
                    ProgressDetailText.Text = $"Baixando pacote... ({transferred} de {total})";
                }
                else if (report.Phase == InstallationPhase.Extracting)
                {
                    DownloadMetricsGrid.Visibility = Visibility.Collapsed;
                    ExtractionMetricsGrid.Visibility = Visibility.Visible;

                    // Arquivos Extraídos
                    FilesCountText.Text = $"({report.ExtractedFilesCount}/{report.TotalFilesCount}) arquivos";
                    // A null file name falls back to a placeholder here.
                    CurrentFileText.Text = report.CurrentProcessingFile ?? "Extraindo arquivos...";

                    // Path.GetFileName receives the raw value. A null CurrentProcessingFile
                    // therefore leaves nothing after the colon instead of the placeholder above.
                    ProgressDetailText.Text = $"Extraindo ({report.ExtractedFilesCount}/{report.TotalFilesCount}): {System.IO.Path.GetFileName(report.CurrentProcessingFile)}";
                }
                else
                {
                    // Connecting, configuration, completion, failure and any other phase land here
                    // with no metrics.
                    DownloadMetricsGrid.Visibility = Visibility.Collapsed;
                    ExtractionMetricsGrid.Visibility = Visibility.Collapsed;
                    ProgressDetailText.Text = report.StatusMessage;
                }
            });
        }

        /// <summary>
        /// Maps each phase to badge text plus a background and foreground brush key. Failed shares
        /// the rolling-back badge. CheckingSystem, CleaningTemp and Cancelled are not listed and
        /// fall to the default "Aguarde".
        /// </summary>
        private void UpdateBadge(InstallationPhase phase)
        {
            switch (phase)
            {
                case InstallationPhase.Connecting:
                    SetBadge("Conectando", "BrushSurfaceTertiary", "BrushTextSecondary");
                    break;
                case InstallationPhase.Downloading:
                    SetBadge("Download Ativo", "BrushAccentBlueSubtle", "BrushAccentBlue");
                    break;
                case InstallationPhase.ValidatingHash:
                    SetBadge("Validando SHA-256", "BrushStatusWarningSubtle", "BrushStatusWarning");
                    break;
                case InstallationPhase.Extracting:
                    SetBadge("Descompactando", "BrushSurfaceTertiary", "BrushPrimary");
                    break;
                case InstallationPhase.RegisteringApplication:
                // The three configuration phases show one shared badge.
                case InstallationPhase.CreatingShortcuts:
                case InstallationPhase.ConfiguringServices:
                    SetBadge("Configurando Sistema", "BrushSurfaceTertiary", "BrushTextSecondary");
                    break;
                case InstallationPhase.Completed:
                    SetBadge("Concluído", "BrushStatusSuccessSubtle", "BrushStatusSuccess");
                    break;
                case InstallationPhase.RollingBack:
                case InstallationPhase.Failed:
                    SetBadge("Revertendo", "BrushStatusErrorSubtle", "BrushStatusError");
                    break;
                default:
                    SetBadge("Aguarde", "BrushSurfaceTertiary", "BrushTextSecondary");
                    break;
            }
        }

        /// <summary>
        /// The casts assume each key resolves to a Brush. FindResource throws when the key cannot
        /// be found.
        /// </summary>
        private void SetBadge(string text, string bgBrushKey, string fgBrushKey)
        {
            PhaseBadgeText.Text = text;
            PhaseBadgeBorder.Background = (System.Windows.Media.Brush)FindResource(bgBrushKey);
            PhaseBadgeText.Foreground = (System.Windows.Media.Brush)FindResource(fgBrushKey);
        }

        /// <summary>
        /// Used only when the report carries no title of its own. Phases not listed, such as
        /// ConfiguringServices, get the generic installing title.
        /// </summary>
        private static string GetDefaultTitleForPhase(InstallationPhase phase)
        {
            return phase switch
            {
                InstallationPhase.CheckingSystem => "Verificando o Sistema",
                InstallationPhase.Connecting => "Conectando ao Servidor",
                InstallationPhase.Downloading => "Baixando Pacote (.zip)",
                InstallationPhase.ValidatingHash => "Verificando Integridade",
                InstallationPhase.Extracting => "Descompactando Aplicação",
                InstallationPhase.RegisteringApplication => "Registrando no Windows",
                InstallationPhase.CreatingShortcuts => "Criando Atalhos",
                InstallationPhase.CleaningTemp => "Limpando Arquivos Temporários",
                InstallationPhase.Completed => "Instalação Concluída",
                InstallationPhase.RollingBack => "Revertendo Alterações",
                InstallationPhase.Failed => "Falha na Instalação",
                InstallationPhase.Cancelled => "Instalação Cancelada",
                _ => "Instalando Gartavia"
            };
        }
    }
}
