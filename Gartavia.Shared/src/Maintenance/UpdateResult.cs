using System;

namespace Gartavia.Shared.Maintenance;

/// <summary>
/// Representa o resultado de uma operação de atualização aplicada.
/// </summary>
public sealed class UpdateResult
{
    /// <summary>
    /// Gets a value indicating whether a atualização foi concluída com sucesso.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Gets the versão antiga da aplicação.
    /// </summary>
    public string OldVersion { get; init; } = string.Empty;

    /// <summary>
    /// Gets the nova versão instalada.
    /// </summary>
    public string NewVersion { get; init; } = string.Empty;

    /// <summary>
    /// Gets the total de arquivos modificados/atualizados no disco.
    /// </summary>
    public int FilesUpdatedCount { get; init; }

    /// <summary>
    /// Gets the duração total da operação de atualização.
    /// </summary>
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Gets the mensagem de erro técnica (nulo em caso de sucesso).
    /// </summary>
    public string? ErrorMessage { get; init; }
}
