namespace Gartavia.Installer.Core.System;

/// <summary>
/// Interface para criação de atalhos Windows (.lnk).
/// </summary>
public interface IShortcutManager
{
    /// <summary>
    /// Cria atalhos na Área de Trabalho e/ou Menu Iniciar, opcionalmente.
    /// </summary>
    Task<IReadOnlyList<string>> CreateShortcutsAsync(
        string targetExePath,
        string applicationName,
        bool createDesktopShortcut,
        bool createStartMenuShortcut,
        CancellationToken cancellationToken = default);
}
