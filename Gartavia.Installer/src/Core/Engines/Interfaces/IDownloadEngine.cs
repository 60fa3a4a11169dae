using Gartavia.Shared.Models;

namespace Gartavia.Installer.Core.Engines.Interfaces;

/// <summary>
/// Interface do motor de download assíncrono.
/// </summary>
public interface IDownloadEngine
{
    /// <summary>
    /// Realiza o download do pacote especificado de forma assíncrona, relatando progresso.
    /// </summary>
    /// <param name="packageInfo">Informações do pacote do Gartavia.</param>
    /// <param name="destinationFilePath">Caminho de destino local no disco para salvar o .zip.</param>
    /// <param name="progress">Interface de relato de progresso padronizado.</param>
    /// <param name="cancellationToken">Token de cancelamento para interrupção do download.</param>
    /// <returns>O caminho completo do arquivo baixado com sucesso.</returns>
    Task<string> DownloadPackageAsync(
        PackageFileInfo packageInfo,
        string destinationFilePath,
        IProgress<InstallationProgressReport>? progress = null,
        CancellationToken cancellationToken = default);
}
