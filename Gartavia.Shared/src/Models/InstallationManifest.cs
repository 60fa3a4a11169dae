using System;
using System.Collections.Generic;

namespace Gartavia.Shared.Models;

/// <summary>
/// Conteúdo do <c>manifest.json</c>: tudo o que a instalação gravou, para a desinstalação e a atualização.
/// </summary>
public sealed class InstallationManifest
{
    /// <summary>
    /// Gets the nome do produto instalado.
    /// </summary>
    public string Product { get; init; } = string.Empty;

    /// <summary>
    /// Gets the versão instalada.
    /// </summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// Gets the diretório de instalação.
    /// </summary>
    public string InstallPath { get; init; } = string.Empty;

    /// <summary>
    /// Gets the data e hora UTC da instalação.
    /// </summary>
    public DateTime InstalledAtUtc { get; init; }

    /// <summary>
    /// Gets the origem do pacote instalado.
    /// </summary>
    public ManifestPackageSource PackageSource { get; init; } = new();

    /// <summary>
    /// Gets the componentes instalados.
    /// </summary>
    public List<string> Components { get; init; } = [];

    /// <summary>
    /// Gets the diretórios criados.
    /// </summary>
    public List<string> Directories { get; init; } = [];

    /// <summary>
    /// Gets the arquivos instalados.
    /// </summary>
    public List<InstalledFileInfo> Files { get; init; } = [];

    /// <summary>
    /// Gets the atalhos criados.
    /// </summary>
    public List<ShortcutInfo> Shortcuts { get; init; } = [];

    /// <summary>
    /// Gets the chaves de registro criadas.
    /// </summary>
    public List<RegistryEntryInfo> Registry { get; init; } = [];
}

/// <summary>
/// Origem e integridade do pacote registradas no manifesto.
/// </summary>
public sealed class ManifestPackageSource
{
    /// <summary>
    /// Gets the URL de download (vazia para pacote local).
    /// </summary>
    public string DownloadUrl { get; init; } = string.Empty;

    /// <summary>
    /// Gets the checksum SHA-256 do pacote.
    /// </summary>
    public string PackageSha256 { get; init; } = string.Empty;

    /// <summary>
    /// Gets the tamanho compactado em bytes.
    /// </summary>
    public long CompressedSizeBytes { get; init; }

    /// <summary>
    /// Gets the tamanho descompactado em bytes.
    /// </summary>
    public long UncompressedSizeBytes { get; init; }

    /// <summary>
    /// Gets the data e hora UTC da obtenção do pacote.
    /// </summary>
    public DateTime DownloadedAtUtc { get; init; }
}

/// <summary>
/// Arquivo instalado, relativo ao diretório de instalação.
/// </summary>
public sealed class InstalledFileInfo
{
    /// <summary>
    /// Gets the caminho relativo ao diretório de instalação.
    /// </summary>
    public string RelativePath { get; init; } = string.Empty;

    /// <summary>
    /// Gets the tamanho em bytes.
    /// </summary>
    public long SizeBytes { get; init; }

    /// <summary>
    /// Gets the checksum SHA-256 do arquivo.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;
}

/// <summary>
/// Atalho criado pela instalação.
/// </summary>
public sealed class ShortcutInfo
{
    /// <summary>
    /// Gets the caminho completo do arquivo .lnk.
    /// </summary>
    public string Location { get; init; } = string.Empty;

    /// <summary>
    /// Gets the executável de destino.
    /// </summary>
    public string Target { get; init; } = string.Empty;

    /// <summary>
    /// Gets the descrição do atalho.
    /// </summary>
    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// Chave de registro criada pela instalação.
/// </summary>
public sealed class RegistryEntryInfo
{
    /// <summary>
    /// Gets the raiz: <c>HKLM</c> ou <c>HKCU</c>.
    /// </summary>
    public string Root { get; init; } = string.Empty;

    /// <summary>
    /// Gets the caminho completo da chave gravada.
    /// </summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>
    /// Gets the nome do valor (nulo para a chave inteira).
    /// </summary>
    public string? ValueName { get; init; }
}
