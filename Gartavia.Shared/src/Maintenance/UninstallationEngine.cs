using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Models;

namespace Gartavia.Shared.Maintenance;

/// <summary>
/// Desinstalador rastreável do Gartavia para Windows.
/// Remove os arquivos, atalhos e registros listados no manifesto JSON (<c>manifest.json</c>),
/// seguido dos diretórios vazios restantes e do próprio manifesto.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UninstallationEngine
{
    private readonly IStructuredLogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="UninstallationEngine"/> class.
    /// </summary>
    /// <param name="logger">Logger estruturado de diagnóstico e auditoria.</param>
    public UninstallationEngine(IStructuredLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Executa a desinstalação assíncrona das instalações gerenciadas no diretório alvo.
    /// </summary>
    /// <param name="installationDirectory">Caminho completo do diretório de instalação (ex.: <c>C:\Program Files\Gartavia</c>).</param>
    /// <param name="progress">Relator de progresso opcional.</param>
    /// <param name="cancellationToken">Token de cancelamento.</param>
    /// <returns>Resultado da execução da desinstalação.</returns>
    public async Task<UninstallationResult> UninstallAsync(
        string installationDirectory,
        IProgress<InstallationProgressReport>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(installationDirectory))
        {
            throw new ArgumentException("O diretório de instalação não pode ser nulo ou vazio.", nameof(installationDirectory));
        }

        // Resolving to an absolute path first means every relative manifest entry and the manifest
        // itself are combined against the same root.
        string fullInstallDir = Path.GetFullPath(installationDirectory);
        string manifestPath = Path.Combine(fullInstallDir, "manifest.json");

        // A missing manifest returns a failed result instead of throwing, and nothing on disk or
        // in the registry is touched.
        if (!File.Exists(manifestPath))
        {
            string msg = $"Manifesto de instalação ('manifest.json') não encontrado no diretório: '{fullInstallDir}'.";
            _logger.Error(msg);
            return new UninstallationResult { IsSuccess = false, ErrorMessage = msg };
        }

        _logger.Info($"Iniciando processo de desinstalação a partir do manifesto em: '{manifestPath}'");

        InstallationManifest? manifest;
        try
        {
            // A cancellation during this read is caught below like any other error and becomes a
            // failed result rather than propagating.
            string jsonContent = await File.ReadAllTextAsync(manifestPath, cancellationToken);
            manifest = JsonSerializer.Deserialize<InstallationManifest>(jsonContent);
            // A JSON "null" deserializes to null without throwing, so it is turned into an
            // exception here to share the single failure path below.
            if (manifest == null)
            {
                throw new InvalidDataException("Falha ao desserializar o manifesto de instalação.");
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Erro ao ler ou desserializar o manifesto de instalação.", ex);
            return new UninstallationResult { IsSuccess = false, ErrorMessage = ex.Message };
        }

        // Progress spans all three phases together. With 8 files, 1 shortcut and 1 registry entry,
        // each item advances the bar by 10%.
        int totalItems = manifest.Files.Count + manifest.Shortcuts.Count + manifest.Registry.Count;
        int processedItems = 0;

        int filesRemoved = 0;
        int shortcutsRemoved = 0;
        int registryKeysRemoved = 0;

        // -------------------------------------------------------------------------
        // 1. Removendo Arquivos Rastreados
        // -------------------------------------------------------------------------
        foreach (InstalledFileInfo fileInfo in manifest.Files)
        {
            // Cancelling here throws out of the method. Items already deleted stay deleted and the
            // manifest is kept, so a later run can continue from it.
            cancellationToken.ThrowIfCancellationRequested();

            string absoluteFilePath = Path.Combine(fullInstallDir, fileInfo.RelativePath);
            try
            {
                // Files already absent are skipped without being counted, but they still advance
                // the progress.
                if (File.Exists(absoluteFilePath))
                {
                    File.Delete(absoluteFilePath);
                    filesRemoved++;
                    _logger.Info($"Arquivo removido: '{absoluteFilePath}'");
                }
            }
            catch (Exception ex)
            {
                // A single failed deletion only logs a warning; the loop goes on and the overall
                // result still reports success.
                _logger.Warning($"Não foi possível remover o arquivo: '{absoluteFilePath}'. Detalhes: {ex.Message}");
            }

            processedItems++;
            ReportProgress(progress, processedItems, totalItems, $"Removendo arquivos: {Path.GetFileName(absoluteFilePath)}");
        }

        // -------------------------------------------------------------------------
        // 2. Removendo Atalhos
        // -------------------------------------------------------------------------
        foreach (ShortcutInfo shortcut in manifest.Shortcuts)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Shortcut locations are used as they are, not combined with the installation
                // directory.
                if (!string.IsNullOrWhiteSpace(shortcut.Location) && File.Exists(shortcut.Location))
                {
                    File.Delete(shortcut.Location);
                    shortcutsRemoved++;
                    _logger.Info($"Atalho removido: '{shortcut.Location}'");

                    // Remove a pasta do atalho quando ela fica vazia
                    string? parentDir = Path.GetDirectoryName(shortcut.Location);
                    // Only the shortcut's own folder, named like the shortcut (as the Start-menu
                    // folder the installer creates), is removed, and only when nothing else is
                    // left in it; a shared folder such as the desktop stays.
                    if (!string.IsNullOrEmpty(parentDir) && Directory.Exists(parentDir) && !Directory.EnumerateFileSystemEntries(parentDir).Any()
                        && string.Equals(Path.GetFileName(parentDir), Path.GetFileNameWithoutExtension(shortcut.Location), StringComparison.OrdinalIgnoreCase))
                    {
                        Directory.Delete(parentDir);
                        _logger.Info($"Pasta vazia de atalho removida: '{parentDir}'");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"Falha ao remover atalho: '{shortcut.Location}'. Detalhes: {ex.Message}");
            }

            processedItems++;
            ReportProgress(progress, processedItems, totalItems, "Removendo atalhos do sistema...");
        }

        // -------------------------------------------------------------------------
        // 3. Removendo Registros do Windows
        // -------------------------------------------------------------------------
        foreach (RegistryEntryInfo regEntry in manifest.Registry)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Any root other than "HKLM", compared case-insensitively, is treated as HKCU.
                RegistryKey root = StringComparer.OrdinalIgnoreCase.Equals(regEntry.Root, "HKLM") ? Registry.LocalMachine : Registry.CurrentUser;
                // The manifest's Key is the full path the installer wrote, root name first, e.g.
                // HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\Gartavia Client.
                string keyPath = regEntry.Key[(regEntry.Key.IndexOf('\\') + 1)..];
                int nameSeparator = keyPath.LastIndexOf('\\');
                string productKeyName = keyPath[(nameSeparator + 1)..];
                using (RegistryKey? uninstallRoot = nameSeparator > 0 ? root.OpenSubKey(keyPath[..nameSeparator], true) : null)
                {
                    // Only a recorded key that is still there is deleted and counted.
                    if (uninstallRoot != null && productKeyName.Length > 0 && uninstallRoot.GetSubKeyNames().Contains(productKeyName, StringComparer.OrdinalIgnoreCase))
                    {
                        uninstallRoot.DeleteSubKeyTree(productKeyName, false);
                        registryKeysRemoved++;
                        _logger.Info($"Chave de registro do Gartavia removida com sucesso ({regEntry.Key}).");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"Falha ao limpar registro do Windows ({regEntry.Root}\\{regEntry.Key}): {ex.Message}");
            }

            processedItems++;
            ReportProgress(progress, processedItems, totalItems, "Limpando registros do Windows...");
        }

        // -------------------------------------------------------------------------
        // 4. Limpando Diretórios Vazios Secundários (subpacotes, runtimes, etc.)
        // -------------------------------------------------------------------------
        try
        {
            // This runs after the file deletions so folders they emptied can be removed. The
            // installation root itself is never deleted here.
            CleanEmptySubdirectories(fullInstallDir);
        }
        catch (Exception ex)
        {
            _logger.Warning($"Erro ao limpar diretórios vazios: {ex.Message}");
        }

        // -------------------------------------------------------------------------
        // 5. Remover o próprio arquivo manifest.json por último
        // -------------------------------------------------------------------------
        try
        {
            // The manifest is removed last, so a run that fails or is cancelled earlier still
            // leaves the record needed to retry.
            if (File.Exists(manifestPath))
            {
                File.Delete(manifestPath);
                _logger.Info("Arquivo manifest.json removido com sucesso.");
            }
        }
        catch (Exception ex)
        {
            _logger.Warning($"Falha ao remover manifest.json: {ex.Message}");
        }

        _logger.Info($"Desinstalação concluída com sucesso. {filesRemoved} arquivos, {shortcutsRemoved} atalhos e {registryKeysRemoved} registros removidos.");

        // Success here only means the manifest was processed. Individual removals that failed
        // appear only as warnings in the log.
        return new UninstallationResult
        {
            IsSuccess = true,
            FilesRemovedCount = filesRemoved,
            ShortcutsRemovedCount = shortcutsRemoved,
            RegistryKeysRemovedCount = registryKeysRemoved
        };
    }

    /// <summary>
    /// Deletes every empty folder under the root, but not the root itself. Folders that cannot be
    /// deleted are skipped silently.
    /// </summary>
    private static void CleanEmptySubdirectories(string rootDirectory)
    {
        if (!Directory.Exists(rootDirectory))
        {
            return;
        }

        // A longer path is always deeper than its own ancestors, so a child such as "A\B\C"
        // (length 5) is handled before "A\B" (length 3). This lets the parent become empty within
        // the same pass.
        var directories = Directory.GetDirectories(rootDirectory, "*", SearchOption.AllDirectories)
                                   .OrderByDescending(d => d.Length); // Remove do mais profundo para o menos profundo

        foreach (string dir in directories)
        {
            try
            {
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    Directory.Delete(dir);
                }
            }
            catch
            {
                // Ignora se a pasta não puder ser apagada no momento
            }
        }
    }

    private static void ReportProgress(IProgress<InstallationProgressReport>? progress, int current, int total, string message)
    {
        // An empty manifest (total 0) reports 100%. The clamp keeps the value within 0–100.
        double percentage = total > 0 ? Math.Clamp((current / (double)total) * 100.0, 0.0, 100.0) : 100.0;
        progress?.Report(new InstallationProgressReport
        {
            Phase = InstallationPhase.RollingBack, // Utilizamos RollingBack para indicar remoção/restauração ao estado base
            StatusTitle = "Desinstalando o Gartavia...",
            StatusMessage = message,
            ProgressPercentage = percentage,
            IsIndeterminate = false
        });
    }
}
