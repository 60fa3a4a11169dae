using System;

namespace Gartavia.Shared.Models;

/// <summary>
/// Representa um relatório de progresso da instalação, do download, da extração ou da desinstalação.
/// </summary>
public sealed class InstallationProgressReport
{
    /// <summary>
    /// Gets or sets the fase atual do pipeline.
    /// </summary>
    public InstallationPhase Phase { get; set; }

    /// <summary>
    /// Gets the título curto do estado atual.
    /// </summary>
    public string StatusTitle { get; init; } = string.Empty;

    /// <summary>
    /// Gets the mensagem descritiva do estado atual.
    /// </summary>
    public string StatusMessage { get; init; } = string.Empty;

    /// <summary>
    /// Gets the percentual concluído, de 0 a 100.
    /// </summary>
    public double ProgressPercentage { get; init; }

    /// <summary>
    /// Gets a value indicating whether o progresso não pode ser medido.
    /// </summary>
    public bool IsIndeterminate { get; init; }

    /// <summary>
    /// Gets the total de arquivos já extraídos.
    /// </summary>
    public int ExtractedFilesCount { get; init; }

    /// <summary>
    /// Gets the total de arquivos do pacote.
    /// </summary>
    public int TotalFilesCount { get; init; }

    /// <summary>
    /// Gets the entrada do pacote em processamento.
    /// </summary>
    public string? CurrentProcessingFile { get; init; }

    /// <summary>
    /// Gets the total de bytes já baixados.
    /// </summary>
    public long DownloadedBytes { get; init; }

    /// <summary>
    /// Gets the tamanho total do download em bytes (0 quando desconhecido).
    /// </summary>
    public long TotalBytes { get; init; }

    /// <summary>
    /// Gets the velocidade média do download em bytes por segundo.
    /// </summary>
    public double DownloadSpeedBytesPerSec { get; init; }

    /// <summary>
    /// Gets the tempo restante estimado (nulo quando desconhecido).
    /// </summary>
    public TimeSpan? EstimatedTimeRemaining { get; init; }
}
