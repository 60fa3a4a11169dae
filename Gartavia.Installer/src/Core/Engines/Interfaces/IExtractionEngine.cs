using Gartavia.Shared.Models;

namespace Gartavia.Installer.Core.Engines.Interfaces;

/// <summary>
/// Interface do motor de extração de arquivos compactados do pacote Gartavia.
/// </summary>
public interface IExtractionEngine
{
    /// <summary>
    /// Extrai o pacote .zip e reporta o progresso.
    /// </summary>
    /// <param name="zipFilePath">Caminho do arquivo .zip local.</param>
    /// <param name="targetDirectory">Diretório de destino para descompactação.</param>
    /// <param name="progress">Reportador de progresso padronizado.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Lista de informações dos arquivos instalados.</returns>
    Task<List<InstalledFileInfo>> ExtractZipPackageAsync(
        string zipFilePath,
        string targetDirectory,
        IProgress<InstallationProgressReport>? progress = null,
        CancellationToken cancellationToken = default);
}
