namespace Gartavia.Installer.Core.System;

/// <summary>
/// Interface para registro na chave Uninstall do Windows.
/// </summary>
public interface IWindowsRegistryManager
{
    /// <summary>
    /// Registra a aplicação na chave de desinstalação do Windows.
    /// </summary>
    Task<string> RegisterApplicationAsync(
        string appName,
        string version,
        string publisher,
        string installLocation,
        string mainExePath,
        string uninstallerExePath,
        long estimatedSizeKb,
        CancellationToken cancellationToken = default);
}
