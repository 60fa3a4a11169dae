using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Models;
using Gartavia.Shared.Utilities;

namespace Gartavia.Shared.Maintenance;

/// <summary>
/// Engine de atualização incremental do Gartavia para Windows.
/// Compara a versão instalada com o catálogo remoto, extrai os arquivos do pacote com segurança anti path traversal,
/// calcula o checksum SHA-256 de cada arquivo extraído, preserva arquivos de dados/logs do usuário,
/// registra a transição no log e atualiza o manifesto local.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UpdateEngine
{
    private readonly IStructuredLogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateEngine"/> class.
    /// </summary>
    /// <param name="logger">Logger estruturado para auditoria e diagnóstico técnico.</param>
    public UpdateEngine(IStructuredLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Verifica se existe atualização disponível comparando a versão local com os metadados remotos.
    /// </summary>
    public UpdateCheckResult CheckForUpdate(InstallationManifest currentManifest, PackageMetadata remoteMetadata)
    {
        // The engine only compares versions here; it never downloads anything or checks the hash.
        ArgumentNullException.ThrowIfNull(currentManifest);
        ArgumentNullException.ThrowIfNull(remoteMetadata);

        _logger.Info($"Verificando atualizações. Versão local: {currentManifest.Version} | Versão remota: {remoteMetadata.Version}");

        bool hasUpdate = false;
        // When both versions parse, they are compared numerically, so "1.10.0" is newer than
        // "1.9.0".
        if (Version.TryParse(currentManifest.Version, out Version? localVersion) &&
            Version.TryParse(remoteMetadata.Version, out Version? remoteVersion))
        {
            hasUpdate = remoteVersion > localVersion;
        }
        else
        {
            // If either version does not parse, any difference counts as an update, including a
            // lower remote version.
            hasUpdate = !string.Equals(currentManifest.Version, remoteMetadata.Version, StringComparison.OrdinalIgnoreCase);
        }

        // A missing package section gives an empty URL and hash and a size of 0, while the version
        // comparison still holds.
        return new UpdateCheckResult
        {
            HasUpdate = hasUpdate,
            CurrentVersion = currentManifest.Version,
            LatestVersion = remoteMetadata.Version,
            DownloadUrl = remoteMetadata.Package?.Url ?? string.Empty,
            PackageSizeBytes = remoteMetadata.Package?.CompressedSizeBytes ?? 0,
            PackageSha256 = remoteMetadata.Package?.Sha256 ?? string.Empty,
            ReleaseNotesUrl = remoteMetadata.ReleaseNotesUrl
        };
    }

    /// <summary>
    /// Extrai e aplica de forma segura a atualização com base no pacote ZIP incremental descarregado.
    /// Preserva a pasta 'logs', 'userdata' e arquivos de configurações de usuário (formato user-base).
    /// Atualiza o manifesto local para refletir os novos arquivos e versões instaladas.
    /// </summary>
    public async Task<UpdateResult> ApplyUpdateAsync(
        string newZipPackagePath,
        string installationDirectory,
        PackageMetadata newPackageMetadata,
        IReadOnlyList<string>? userPreservedPaths = null,
        IProgress<InstallationProgressReport>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(newZipPackagePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(installationDirectory);
        ArgumentNullException.ThrowIfNull(newPackageMetadata);

        // Bad preconditions throw. Only errors that occur once extraction starts are turned into a
        // failed result.
        if (!File.Exists(newZipPackagePath))
        {
            throw new FileNotFoundException($"Pacote de atualização .zip não encontrado: '{newZipPackagePath}'", newZipPackagePath);
        }

        string fullInstallDir = Path.GetFullPath(installationDirectory);
        string manifestPath = Path.Combine(fullInstallDir, "manifest.json");

        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException($"Manifesto da instalação atual não encontrado em: '{manifestPath}'", manifestPath);
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        _logger.Info($"Iniciando aplicação de atualização para versão {newPackageMetadata.Version} em '{fullInstallDir}'");

        // 1. Carregar manifesto atual para ler versão e estrutura atual
        string manifestJson = await File.ReadAllTextAsync(manifestPath, cancellationToken);
        // A manifest that cannot be read or parsed throws to the caller, because this happens
        // before the try block.
        InstallationManifest currentManifest = JsonSerializer.Deserialize<InstallationManifest>(manifestJson)
            ?? throw new InvalidDataException("Falha ao desserializar o manifesto atual.");

        string oldVersion = currentManifest.Version;

        // 2. Criar conjunto de pastas/arquivos do usuário que NUNCA devem ser sobrescritos ou excluídos
        var preservedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (userPreservedPaths != null)
        {
            foreach (string p in userPreservedPaths)
            {
                preservedSet.Add(p.Replace('/', '\\').Trim('\\'));
            }
        }
        // Padrão seguro Gartavia
        preservedSet.Add("logs");
        preservedSet.Add("userdata");
        preservedSet.Add("config.user.json");

        // 3. Extrair arquivos do ZIP sem sobrescrever os itens preservados do usuário
        var updatedFiles = new List<InstalledFileInfo>();
        try
        {
            using (ZipArchive archive = ZipFile.OpenRead(newZipPackagePath))
            {
                int totalEntries = archive.Entries.Count;
                int processed = 0;

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Entries whose path resolves outside the installation directory are skipped
                    // but still counted as processed.
                    if (!PathSanitizer.TryResolveSafeExtractionPath(entry.FullName, fullInstallDir, out string? destinationPath))
                    {
                        _logger.Warning($"[UPDATE] Entrada do ZIP com caminho potencialmente inseguro ignorada: '{entry.FullName}'");
                        processed++;
                        continue;
                    }

                    string relativePath = Path.GetRelativePath(fullInstallDir, destinationPath);

                    // Verificar se o caminho relativo está na lista de preservação
                    bool isPreserved = preservedSet.Any(p =>
                        relativePath.Equals(p, StringComparison.OrdinalIgnoreCase) ||
                        relativePath.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

                    // Directory entries have an empty Name. They are created even under preserved
                    // paths, since creating a folder overwrites nothing.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        // Entrada de diretório
                        Directory.CreateDirectory(destinationPath);
                        processed++;
                        continue;
                    }

                    // A preserved path is protected only if the file already exists; on first
                    // arrival it is extracted and recorded. Skipped files keep their entry from
                    // the current manifest.
                    if (isPreserved && File.Exists(destinationPath))
                    {
                        _logger.Info($"Preservando arquivo de usuário durante update: '{relativePath}'");
                        processed++;
                        continue;
                    }

                    // Criar diretório pai se necessário e extrair
                    string? parentDir = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrEmpty(parentDir))
                    {
                        Directory.CreateDirectory(parentDir);
                    }

                    entry.ExtractToFile(destinationPath, overwrite: true);

                    // Calcular SHA256 do arquivo extraído
                    string fileHash = await ComputeSha256Async(destinationPath, cancellationToken);
                    var fileInfo = new FileInfo(destinationPath);
                    updatedFiles.Add(new InstalledFileInfo
                    {
                        RelativePath = relativePath,
                        SizeBytes = fileInfo.Length,
                        Sha256 = fileHash
                    });

                    processed++;
                    // Progress is reported only for extracted files, so skipped entries can make
                    // the percentage jump. totalEntries is at least 1 inside this loop.
                    double percentage = (double)processed / totalEntries * 100.0;
                    progress?.Report(new InstallationProgressReport
                    {
                        Phase = InstallationPhase.Extracting,
                        StatusTitle = $"Atualizando para Gartavia v{newPackageMetadata.Version}...",
                        StatusMessage = $"Atualizando: {relativePath}",
                        ProgressPercentage = percentage,
                        IsIndeterminate = false
                    });
                }
            }

            // 4. Atualizar o manifesto de instalação com os novos dados
            var updatedPaths = updatedFiles.Select(u => u.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var updatedManifest = new InstallationManifest
            {
                Product = currentManifest.Product,
                Version = newPackageMetadata.Version,
                InstallPath = fullInstallDir,
                PackageSource = new ManifestPackageSource
                {
                    DownloadUrl = newPackageMetadata.Package?.Url ?? string.Empty,
                    PackageSha256 = newPackageMetadata.Package?.Sha256 ?? string.Empty,
                    CompressedSizeBytes = newPackageMetadata.Package?.CompressedSizeBytes ?? 0,
                    DownloadedAtUtc = DateTime.UtcNow
                },
                InstalledAtUtc = DateTime.UtcNow,
                Shortcuts = currentManifest.Shortcuts,
                Registry = currentManifest.Registry,
                Directories = currentManifest.Directories,
                Components = currentManifest.Components,
                // Installed files that the package leaves unchanged or that were preserved keep
                // their entries; each updated file replaces its earlier entry.
                Files = currentManifest.Files
                    .Where(f => !updatedPaths.Contains(f.RelativePath))
                    .Concat(updatedFiles)
                    .ToList()
            };

            string updatedManifestJson = JsonSerializer.Serialize(updatedManifest, new JsonSerializerOptions { WriteIndented = true });
            // The manifest is rewritten only after every entry has succeeded. If anything fails
            // earlier, files already extracted stay in place and the old manifest remains.
            await File.WriteAllTextAsync(manifestPath, updatedManifestJson, cancellationToken);

            stopwatch.Stop();
            _logger.Info($"Atualização para v{newPackageMetadata.Version} concluída com sucesso em {stopwatch.ElapsedMilliseconds} ms. {updatedFiles.Count} arquivos atualizados.");

            return new UpdateResult
            {
                Success = true,
                OldVersion = oldVersion,
                NewVersion = newPackageMetadata.Version,
                FilesUpdatedCount = updatedFiles.Count,
                Duration = stopwatch.Elapsed
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Falha crítica ao aplicar atualização do Gartavia: {ex.Message}", ex);

            return new UpdateResult
            {
                Success = false,
                OldVersion = oldVersion,
                NewVersion = newPackageMetadata.Version,
                Duration = stopwatch.Elapsed,
                ErrorMessage = ex.Message
            };
        }
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        using var sha = SHA256.Create();
        byte[] hashBytes = await sha.ComputeHashAsync(stream, cancellationToken);
        // Produces 64 lowercase hex characters for the 32-byte SHA-256 digest.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }
}
