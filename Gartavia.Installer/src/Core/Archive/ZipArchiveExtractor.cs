/*
 * Extracts a .zip package into a destination folder in two passes over the same list of file
 * entries. The first pass writes nothing: it checks every entry path through PathSanitizer, sums
 * the declared sizes, and rejects the archive on an escaping path, an oversized total or a
 * suspicious compression ratio. The second pass creates missing folders, writes each file,
 * registers undo steps with the optional rollback engine, optionally hashes each file and reports
 * progress. The result lists the written paths, their hashes and the counts.
 */
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.IO.Compression;
using Gartavia.Installer.Core.Engines.Interfaces;
using Gartavia.Installer.Security;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Models;
using Gartavia.Shared.Utilities;

namespace Gartavia.Installer.Core.Archive;

/// <summary>
/// Resultado detalhado da extração segura do pacote .zip.
/// </summary>
public sealed class ExtractionResult
{
    public int TotalFilesExtracted { get; init; }
    public long TotalBytesExtracted { get; init; }
    /// <summary>
    /// Holds one full target path per extracted entry, in archive order; TotalBytesExtracted sums
    /// the declared uncompressed sizes of those entries.
    /// </summary>
    public IReadOnlyList<string> ExtractedFiles { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Keyed by full target path, ignoring case; stays empty when no hash validator was supplied.
    /// </summary>
    public IReadOnlyDictionary<string, string> FileSha256Hashes { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// Interface para extração segura de arquivos compactados (.zip).
/// </summary>
public interface IZipArchiveExtractor
{
    Task<ExtractionResult> ExtractAsync(
        string zipFilePath,
        string destinationDirectory,
        IProgress<InstallationProgressReport>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Serviço de extração de arquivos .zip com proteção contra Path Traversal (Zip Slip).
/// </summary>
public sealed class ZipArchiveExtractor : IZipArchiveExtractor
{
    /// <summary>
    /// Compared against the sum of the declared uncompressed sizes of all file entries, before
    /// anything is written.
    /// </summary>
    private const long MaxUncompressedBytesLimit = 53_687_091_200L; // 50 GB
    private const double MaxCompressionRatio = 100.0;               // Limite de razão de descompressão

    private readonly IStructuredLogger _logger;
    /// <summary>
    /// Both dependencies are optional: without a rollback engine no undo steps are registered, and
    /// without a hash validator no hashes are computed.
    /// </summary>
    private readonly IRollbackEngine? _rollbackEngine;
    private readonly IHashValidator? _hashValidator;

    public ZipArchiveExtractor(
        IStructuredLogger logger,
        IRollbackEngine? rollbackEngine = null,
        IHashValidator? hashValidator = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _rollbackEngine = rollbackEngine;
        _hashValidator = hashValidator;
    }

    /// <summary>
    /// Extrai o conteúdo do arquivo .zip para o diretório de destino.
    /// Garante que qualquer entrada que tente escapar do diretório-base seja bloqueada.
    /// </summary>
    public async Task<ExtractionResult> ExtractAsync(
        string zipFilePath,
        string destinationDirectory,
        IProgress<InstallationProgressReport>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(zipFilePath))
        {
            throw new ArgumentException("O caminho do arquivo zip não pode ser nulo ou vazio.", nameof(zipFilePath));
        }

        if (!File.Exists(zipFilePath))
        {
            throw new FileNotFoundException($"Arquivo .zip não encontrado para extração: '{zipFilePath}'", zipFilePath);
        }

        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            throw new ArgumentException("O diretório de destino não pode ser nulo ou vazio.", nameof(destinationDirectory));
        }

        string fullDestinationDir = Path.GetFullPath(destinationDirectory);

        if (!Directory.Exists(fullDestinationDir))
        {
            Directory.CreateDirectory(fullDestinationDir);
            // The undo step removes the base folder only if it is empty by then; otherwise the
            // folder is left in place.
            _rollbackEngine?.RegisterAction(() =>
            {
                if (Directory.Exists(fullDestinationDir) && !Directory.EnumerateFileSystemEntries(fullDestinationDir).Any())
                {
                    Directory.Delete(fullDestinationDir);
                }
                return Task.CompletedTask;
            }, $"Remover diretório base criado: {fullDestinationDir}");
        }

        _logger.Info($"Iniciando extração segura do pacote .zip: '{zipFilePath}' -> Destino: '{fullDestinationDir}'");

        // The archive stays open for both passes and is disposed when the method returns or
        // throws.
        using var archive = ZipFile.OpenRead(zipFilePath);

        // 1. Pré-validação de todas as entradas antes de extrair qualquer arquivo (Fail Early)
        var fileEntries = archive.Entries.Where(e => !e.FullName.EndsWith('/') && !e.FullName.EndsWith('\\')).ToList();
        // Entries whose names end in a slash or backslash are folder markers and were dropped
        // above, so empty folders in the archive are not created and are not counted.
        int totalFiles = fileEntries.Count;

        _logger.Info($"Total de arquivos catalogados no pacote .zip: {totalFiles}");

        long totalUncompressedSize = 0;
        long totalCompressedSize = 0;

        foreach (var entry in fileEntries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The resolved path is discarded here; this pass only proves that every entry stays
            // inside the destination, so one bad entry aborts the whole run before any file is
            // written.
            if (!PathSanitizer.TryResolveSafeExtractionPath(entry.FullName, fullDestinationDir, out _))
            {
                string securityMsg = $"[VULNERABILIDADE DETECTADA] Entrada com tentativa de Zip Slip (Path Traversal): '{entry.FullName}'";
                _logger.Critical(securityMsg);
                throw new SecurityException(securityMsg);
            }

            totalUncompressedSize += entry.Length;
            totalCompressedSize += entry.CompressedLength;
        }

        if (totalUncompressedSize > MaxUncompressedBytesLimit)
        {
            throw new InvalidDataException(
                $"O pacote excede o limite máximo permitido de descompressão ({ByteSizeFormatter.FormatBytes(totalUncompressedSize)} > {ByteSizeFormatter.FormatBytes(MaxUncompressedBytesLimit)}).");
        }

        // Análise heurística de Zip Bomb: razão de compressão absurda (> 100:1) em payloads grandes
        if (totalCompressedSize > 0 && totalUncompressedSize > 10 * 1024 * 1024)
        {
            // Checked only once the declared total exceeds 10 MiB. Example: 20 MiB declared from
            // 100 KiB compressed gives 20480 / 100 = 204.8, which is above 100, so the archive is
            // rejected; the same ratio on a 5 MiB total passes.
            double ratio = (double)totalUncompressedSize / totalCompressedSize;
            if (ratio > MaxCompressionRatio)
            {
                throw new InvalidDataException(
                    $"Razão de compressão suspeita detectada ({ratio:F1}:1). Possível ataque de Zip Bomb bloqueado por segurança.");
            }
        }

        var extractedFilesList = new List<string>(totalFiles);
        // Sized for the number of entries; a later entry resolving to the same path as an earlier
        // one replaces its hash.
        var fileHashes = new Dictionary<string, string>(totalFiles, StringComparer.OrdinalIgnoreCase);
        int extractedCount = 0;
        long extractedBytes = 0;

        foreach (var entry in fileEntries)
        {
            // Cancellation is checked before each file, and the per-file delay below also observes
            // the token, adding 100 ms per file: 500 files add about 50 seconds.
            cancellationToken.ThrowIfCancellationRequested();

            // Resolver caminho final seguro
            PathSanitizer.TryResolveSafeExtractionPath(entry.FullName, fullDestinationDir, out var targetPath);

            string? parentDir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
            {
                // Every missing level gets its own rollback step, outermost first, so rollback
                // (newest first) removes the deepest folder before its parent.
                var missingDirs = new Stack<string>();
                // Walks upward from the parent folder until an existing ancestor is found,
                // collecting each missing level.
                for (string? dir = parentDir; !string.IsNullOrEmpty(dir) && !Directory.Exists(dir); dir = Path.GetDirectoryName(dir))
                {
                    missingDirs.Push(dir);
                }

                // One call creates the whole chain; the undo steps are registered after it, and
                // each deletes its folder only if that folder is empty.
                Directory.CreateDirectory(parentDir);
                foreach (string createdDir in missingDirs)
                {
                    _rollbackEngine?.RegisterAction(() =>
                    {
                        if (Directory.Exists(createdDir) && !Directory.EnumerateFileSystemEntries(createdDir).Any())
                        {
                            Directory.Delete(createdDir);
                        }
                        return Task.CompletedTask;
                    }, $"Remover diretório de pacote criado: {createdDir}");
                }
            }

            // Extrair o arquivo isoladamente usando ExtractToFile nativa do .NET
            bool fileExistedBefore = File.Exists(targetPath);
            entry.ExtractToFile(targetPath, overwrite: true);
            // Only newly created files get an undo step; a file that existed before is overwritten
            // and gets no step, so rollback neither deletes nor restores it.
            if (!fileExistedBefore)
            {
                _rollbackEngine?.RegisterAction(() =>
                {
                    if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }
                    return Task.CompletedTask;
                }, $"Remover arquivo extraído: {targetPath}");
            }
            extractedFilesList.Add(targetPath);
            
            // Checksum hashing individual de cada arquivo extraído
            if (_hashValidator != null)
            {
                string hash = await _hashValidator.ComputeFileSha256Async(targetPath, cancellationToken);
                fileHashes[targetPath] = hash;
            }

            // The count feeds the percentage below: after the 3rd of 4 files it is 3 / 4 * 100 =
            // 75; with no file entries the loop never runs.
            extractedCount++;
            extractedBytes += entry.Length;

            // Relatório de progresso de extração
            double percentage = totalFiles > 0 
                ? Math.Clamp(((double)extractedCount / totalFiles) * 100.0, 0, 100)
                : 100;

            progress?.Report(new InstallationProgressReport
            {
                Phase = InstallationPhase.Extracting,
                StatusTitle = "Instalando componentes do Gartavia...",
                StatusMessage = $"Extraindo ({extractedCount}/{totalFiles}) arquivos: {Path.GetFileName(targetPath)}",
                ExtractedFilesCount = extractedCount,
                TotalFilesCount = totalFiles,
                CurrentProcessingFile = entry.FullName,
                ProgressPercentage = percentage,
                IsIndeterminate = false
            });

            // Delay mínimo para tornar o progresso visível na interface
            await Task.Delay(100, cancellationToken);
        }

        // Reached only after every entry was written; any earlier exception skips this and leaves
        // the undo steps already registered in the rollback engine.
        _logger.Info($"Extração concluída com êxito. {extractedCount} arquivos extraídos ({ByteSizeFormatter.FormatBytes(extractedBytes)}).");

        return new ExtractionResult
        {
            TotalFilesExtracted = extractedCount,
            TotalBytesExtracted = extractedBytes,
            ExtractedFiles = extractedFilesList,
            FileSha256Hashes = fileHashes
        };
    }
}
