using Gartavia.Shared.Models;

namespace Gartavia.Installer.Core.Pipeline;

/// <summary>
/// Interface do pipeline sequencial de instalação.
/// </summary>
public interface IInstallationPipeline
{
    /// <summary>
    /// Executa o fluxo de instalação completo de forma assíncrona.
    /// </summary>
    Task ExecuteAsync(
        IProgress<InstallationProgressReport>? progress = null,
        CancellationToken cancellationToken = default);
}
