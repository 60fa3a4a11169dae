using Gartavia.Installer.Core.State;
using Gartavia.Shared.Models;

namespace Gartavia.Installer.Core.Engines.Interfaces;

/// <summary>
/// Interface principal do ciclo de vida da instalação.
/// </summary>
public interface IInstallationEngine
{
    /// <summary>
    /// Executa a sequência completa de instalação.
    /// </summary>
    /// <param name="context">Contexto em memória da sessão de instalação.</param>
    /// <param name="progress">Reportador de progresso padronizado.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    Task ExecuteInstallationAsync(
        InstallationContext context,
        IProgress<InstallationProgressReport>? progress = null,
        CancellationToken cancellationToken = default);
}
