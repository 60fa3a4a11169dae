using Gartavia.Shared.Models;

namespace Gartavia.Installer.Core.Network;

/// <summary>
/// Interface para cliente HTTP de download assíncrono.
/// </summary>
public interface IHttpDownloadClient
{
    /// <summary>
    /// Baixa um arquivo de forma assíncrona, relatando o progresso.
    /// </summary>
    /// <param name="downloadUrl">URL do arquivo HTTP/HTTPS.</param>
    /// <param name="destinationFilePath">Caminho local destino.</param>
    /// <param name="progress">Reportador de progresso padronizado.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>O caminho final do arquivo baixado.</returns>
    Task<string> DownloadFileAsync(
        string downloadUrl,
        string destinationFilePath,
        IProgress<InstallationProgressReport>? progress = null,
        CancellationToken cancellationToken = default);
}
