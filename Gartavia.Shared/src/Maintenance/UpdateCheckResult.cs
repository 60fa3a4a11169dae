namespace Gartavia.Shared.Maintenance;

/// <summary>
/// Representa o resultado da verificação de atualização comparando a versão local instalada com o catálogo remoto.
/// </summary>
public sealed class UpdateCheckResult
{
    /// <summary>
    /// Gets a value indicating whether há uma nova versão disponível.
    /// </summary>
    public bool HasUpdate { get; init; }

    /// <summary>
    /// Gets the versão local atualmente instalada.
    /// </summary>
    public string CurrentVersion { get; init; } = string.Empty;

    /// <summary>
    /// Gets the última versão disponível no catálogo remoto.
    /// </summary>
    public string LatestVersion { get; init; } = string.Empty;

    /// <summary>
    /// Gets the URL de download do pacote ZIP da última versão.
    /// </summary>
    public string DownloadUrl { get; init; } = string.Empty;

    /// <summary>
    /// Gets the tamanho original compactado do pacote em bytes.
    /// </summary>
    public long PackageSizeBytes { get; init; }

    /// <summary>
    /// Gets the checksum SHA-256 esperado do pacote remoto.
    /// </summary>
    public string PackageSha256 { get; init; } = string.Empty;

    /// <summary>
    /// Gets the URL pública das notas de lançamento da nova versão.
    /// </summary>
    public string? ReleaseNotesUrl { get; init; }
}
