namespace Gartavia.Shared.Models;

/// <summary>
/// Metadados publicados de uma versão do Gartavia.
/// </summary>
public sealed class PackageMetadata
{
    /// <summary>
    /// Gets or sets the versão publicada.
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the pacote .zip da versão (nunca nulo).
    /// </summary>
    public PackageFileInfo Package { get; set; } = new();

    /// <summary>
    /// Gets or sets the URL pública das notas de lançamento.
    /// </summary>
    public string? ReleaseNotesUrl { get; set; }
}

/// <summary>
/// Descreve o arquivo .zip de um pacote publicado.
/// </summary>
public sealed class PackageFileInfo
{
    /// <summary>
    /// Gets or sets the URL de download do pacote.
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the checksum SHA-256 do pacote.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the tamanho compactado em bytes.
    /// </summary>
    public long CompressedSizeBytes { get; set; }

    /// <summary>
    /// Gets or sets the tamanho descompactado em bytes.
    /// </summary>
    public long UncompressedSizeBytes { get; set; }
}
