namespace Gartavia.Shared.Maintenance;

/// <summary>
/// Representa o resultado de uma desinstalação.
/// </summary>
public sealed class UninstallationResult
{
    /// <summary>
    /// Gets a value indicating whether o manifesto foi processado.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Gets the mensagem de erro (nulo em caso de sucesso).
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Gets the total de arquivos removidos.
    /// </summary>
    public int FilesRemovedCount { get; init; }

    /// <summary>
    /// Gets the total de atalhos removidos.
    /// </summary>
    public int ShortcutsRemovedCount { get; init; }

    /// <summary>
    /// Gets the total de chaves de registro removidas.
    /// </summary>
    public int RegistryKeysRemovedCount { get; init; }
}
