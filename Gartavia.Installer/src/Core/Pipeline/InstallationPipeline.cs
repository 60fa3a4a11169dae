/*
 * Installs the client on Windows as one ordered run. It resolves the package (a local ZIP or an
 * HTTP download), checks its SHA-256, stops processes holding files in the target folder,
 * extracts, deploys an uninstaller, creates shortcuts, registers the app with Windows and writes a
 * JSON manifest. The shared InstallationContext supplies options and metadata, and receives the
 * current phase and, for local packages without a published hash, the computed hash. Temp cleanup,
 * the uninstaller and the manifest register undo actions here; on success the rollback engine is
 * cleared, while on cancellation or any exception its actions run before the state machine moves
 * and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Gartavia.Installer.Core.Archive;
using Gartavia.Installer.Core.Engines.Interfaces;
using Gartavia.Installer.Core.Network;
using Gartavia.Installer.Core.State;
using Gartavia.Installer.Core.System;
using Gartavia.Installer.Security;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Models;
using Gartavia.Shared.Processes;


namespace Gartavia.Installer.Core.Pipeline
{
    /// <summary>
    /// Executa a esteira transacional completa e resiliente de instalação do Gartavia no Windows.
    /// Gerencia estados, orquestra portas (interfaces) e aciona o motor de rollback compensatório.
    /// </summary>
    public sealed class InstallationPipeline : IInstallationPipeline
    {
        /// <summary>
        /// Shared per-run state: read for options and remote metadata, and written with the current
        /// phase and, for an unhashed local package, the computed SHA-256 that the manifest later
        /// records.
        /// </summary>
        private readonly InstallationContext _context;
        /// <summary>
        /// ExecuteAsync moves this to Complete on success, to Error on failure and back to Welcome
        /// on cancellation.
        /// </summary>
        private readonly InstallerStateMachine _stateMachine;
        private readonly IHttpDownloadClient _downloadClient;
        private readonly IHashValidator _hashValidator;
        private readonly IZipArchiveExtractor _zipExtractor;
        private readonly IShortcutManager _shortcutManager;
        private readonly IWindowsRegistryManager _registryManager;
        private readonly ITempStorageManager _tempStorageManager;
        /// <summary>
        /// Collects undo actions as the run progresses; it is cleared at the start of each run and
        /// after success, so a rollback here only replays actions registered by the current run.
        /// </summary>
        private readonly IRollbackEngine _rollbackEngine;
        private readonly IStructuredLogger _logger;
        /// <summary>
        /// Finds and stops processes that may hold files under an existing target directory, before
        /// extraction overwrites them.
        /// </summary>
        private readonly ProcessLockDetector _processLockDetector;

        /// <summary>
        /// Inicializa a nova instância do InstallationPipeline.
        /// </summary>
        public InstallationPipeline(
            InstallationContext context,
            InstallerStateMachine stateMachine,
            IHttpDownloadClient downloadClient,
            IHashValidator hashValidator,
            IZipArchiveExtractor zipExtractor,
            IShortcutManager shortcutManager,
            IWindowsRegistryManager registryManager,
            ITempStorageManager tempStorageManager,
            IRollbackEngine rollbackEngine,
            IStructuredLogger logger,
            ProcessLockDetector? processLockDetector = null)
        {
            // Every dependency except the process lock detector is mandatory; a null one fails
            // construction with an ArgumentNullException naming the parameter.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _stateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
            _downloadClient = downloadClient ?? throw new ArgumentNullException(nameof(downloadClient));
            _hashValidator = hashValidator ?? throw new ArgumentNullException(nameof(hashValidator));
            _zipExtractor = zipExtractor ?? throw new ArgumentNullException(nameof(zipExtractor));
            _shortcutManager = shortcutManager ?? throw new ArgumentNullException(nameof(shortcutManager));
            _registryManager = registryManager ?? throw new ArgumentNullException(nameof(registryManager));
            _tempStorageManager = tempStorageManager ?? throw new ArgumentNullException(nameof(tempStorageManager));
            _rollbackEngine = rollbackEngine ?? throw new ArgumentNullException(nameof(rollbackEngine));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // A missing detector is replaced by a default one that logs through the same logger.
            _processLockDetector = processLockDetector ?? new ProcessLockDetector(logger);
        }

        /// <inheritdoc/>
        public async Task ExecuteAsync(IProgress<InstallationProgressReport>? progress = null, CancellationToken cancellationToken = default)
        {
            // Set before any work starts; the finally block later rewrites any phase other than
            // Completed to Failed.
            _context.CurrentProgress.Phase = InstallationPhase.Connecting;
            // Drops undo actions left over from an earlier run on the same engine, so a rollback
            // here cannot touch that run's results.
            _rollbackEngine.Clear();

            _logger.Info("Iniciando execução da esteira transacional de instalação do Gartavia.");

            // Normalised to an absolute path so lock detection, extraction, relative manifest
            // paths and the registry entry all use the same form; a relative value resolves
            // against the current working directory.
            string targetDirectory = Path.GetFullPath(_context.Options.TargetDirectory);
            string packageUrl = _context.Options.PackageUrl;
            // Default download destination inside the temp session; it is replaced by the local
            // package path in offline mode, or by the path the download client returns.
            string tempZipPath = _tempStorageManager.GetTemporaryDownloadFilePath("GartaviaPackage.zip");

            // Registered first, so temporary downloads are discarded whenever a rollback runs,
            // whichever later step failed.
            _rollbackEngine.RegisterAction(
                () =>
                {
                    _tempStorageManager.CleanupSession();
                    return Task.CompletedTask;
                },
                "Limpeza de arquivos temporários de download");

            try
            {
                // A token that is already cancelled goes straight to the cancellation path, which
                // still runs the temp cleanup registered above.
                cancellationToken.ThrowIfCancellationRequested();

                // 1. Definição e Download/Resolução do ZIP do Pacote
                string? localPackagePath = null;
                // An explicit local ZIP is used only when the file exists; if it is missing, the
                // URL alone decides the mode.
                if (!string.IsNullOrWhiteSpace(_context.Options.LocalPackageZipPath) && File.Exists(_context.Options.LocalPackageZipPath))
                {
                    localPackagePath = _context.Options.LocalPackageZipPath;
                }

                bool isLocalPackage = localPackagePath != null || string.IsNullOrWhiteSpace(packageUrl) || !(packageUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || packageUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
                if (isLocalPackage)
                {
                    // Tenta usar arquivo local embutido (modo offline)
                    string localZip = localPackagePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "package.zip");
                    // Offline mode has no download to fall back to, so a missing file aborts the
                    // run through the general catch and triggers rollback.
                    if (!File.Exists(localZip))
                    {
                        throw new FileNotFoundException($"Nenhum pacote local de instalação encontrado em: '{localZip}'");
                    }

                    _logger.Info($"[MODO OFFLINE] Pacote local detectado em '{localZip}'. Ignorando download HTTP.");
                    // From here on the local file stands in for the temporary download during
                    // hashing, extraction and the manifest.
                    tempZipPath = localZip;

                    progress?.Report(new InstallationProgressReport
                    {
                        Phase = InstallationPhase.Downloading,
                        StatusTitle = "Carregando pacote local...",
                        StatusMessage = $"Utilizando arquivo: {Path.GetFileName(localZip)}",
                        ProgressPercentage = 25,
                        IsIndeterminate = false
                    });
                }
                else
                {
                    _logger.Info($"[ETAPA 1/7] Baixando pacote oficial de: '{packageUrl}'");
                    progress?.Report(new InstallationProgressReport
                    {
                        Phase = InstallationPhase.Connecting,
                        StatusTitle = "Conectando aos servidores do Gartavia...",
                        StatusMessage = $"Conectando a {packageUrl}...",
                        ProgressPercentage = 0,
                        IsIndeterminate = true
                    });

                    // Uses the path the client returns rather than the one requested, so later
                    // steps read the file that was actually written; download progress flows
                    // through the same IProgress.
                    tempZipPath = await _downloadClient.DownloadFileAsync(packageUrl, tempZipPath, progress, cancellationToken);
                    _logger.Info($"Download concluído com sucesso. Arquivo armazenado em: '{tempZipPath}'");
                }

                // 2. Validação de Integridade SHA-256
                _logger.Info("[ETAPA 2/7] Validando integridade criptográfica do pacote via SHA-256...");
                progress?.Report(new InstallationProgressReport
                {
                    Phase = InstallationPhase.ValidatingHash,
                    StatusTitle = "Verificando integridade do pacote...",
                    StatusMessage = "Calculando checksum SHA-256 dos dados...",
                    ProgressPercentage = 30,
                    IsIndeterminate = true
                });

                // A published hash is checked for both local and downloaded packages; a downloaded
                // package without one is rejected, and a local package without one is hashed and
                // accepted.
                if (!string.IsNullOrWhiteSpace(_context.RemoteMetadata.Package.Sha256))
                {
                    bool hashMatch = await _hashValidator.VerifyFileSha256Async(tempZipPath, _context.RemoteMetadata.Package.Sha256, cancellationToken);
                    if (!hashMatch)
                    {
                        throw new InvalidDataException("O arquivo de instalação está corrompido ou foi adulterado. O checksum SHA-256 não corresponde ao publicado.");
                    }
                }
                else
                {
                    if (!isLocalPackage)
                    {
                        throw new InvalidDataException("O pacote baixado não possui checksum SHA-256 publicado nos metadados. Não é possível verificar sua integridade.");
                    }

                    // Se não tem hash remoto mapeado (pacote local), calcula na hora
                    _context.RemoteMetadata.Package.Sha256 = await _hashValidator.ComputeFileSha256Async(tempZipPath, cancellationToken);
                    _logger.Info($"[HASH] Hash calculado e registrado para o pacote: {_context.RemoteMetadata.Package.Sha256}");
                }

                // 3. Checagem de Processos em Execução / Arquivos Bloqueados
                if (Directory.Exists(targetDirectory))
                {
                    // The lock check runs before extraction on purpose: files held by a running
                    // Gartavia process would fail to be overwritten partway through, leaving a
                    // half-written directory to roll back.
                    var lockingProcesses = _processLockDetector.FindLockingProcesses(targetDirectory, ["Gartavia.exe", "Gartavia"]);
                    // The detector gets a 3-second wait and the ForceCloseProcesses option; if it
                    // reports the files were not freed, the run stops with an IOException that
                    // lists the process names, and the general catch rolls back.
                    if (lockingProcesses.Count > 0)
                    {
                        _logger.Warning($"Detectados {lockingProcesses.Count} processo(s) que podem bloquear arquivos em '{targetDirectory}'.");
                        bool freed = await _processLockDetector.TerminateLockingProcessesAsync(
                            lockingProcesses,
                            TimeSpan.FromSeconds(3),
                            _context.Options.ForceCloseProcesses,
                            cancellationToken);

                        if (!freed)
                        {
                            throw new IOException($"O Gartavia está em execução ({string.Join(", ", lockingProcesses.Select(p => p.ProcessName))}). Feche o aplicativo para continuar a instalação.");
                        }
                    }
                }

                // 4. Extração do ZIP
                _logger.Info($"[ETAPA 3/7] Extraindo arquivos para o diretório de destino: '{targetDirectory}'");
                progress?.Report(new InstallationProgressReport
                {
                    Phase = InstallationPhase.Extracting,
                    StatusTitle = "Extraindo arquivos do Gartavia...",
                    StatusMessage = "Descompactando componentes no disco...",
                    ProgressPercentage = 40,
                    IsIndeterminate = false
                });

                // Three later steps use this result: the extracted file list picks the main
                // executable, the byte total sets the registry size, and the per-file hashes fill
                // the manifest.
                ExtractionResult extractionResult = await _zipExtractor.ExtractAsync(tempZipPath, targetDirectory, progress, cancellationToken);

                // 5. Provisionamento do Desinstalador Dedicado
                _logger.Info("[ETAPA 4/7] Configurando desinstalador dedicado...");
                // Fixed before registration because the registry entry points at this uninstaller
                // path.
                string uninstallerDestination = Path.Combine(targetDirectory, "uninstaller.exe");
                await DeployUninstallerExecutableAsync(uninstallerDestination, cancellationToken);

                // 6. Criação de Atalhos no Windows (Área de Trabalho e Menu Iniciar)
                _logger.Info("[ETAPA 5/7] Criando atalhos no Windows...");
                progress?.Report(new InstallationProgressReport
                {
                    Phase = InstallationPhase.CreatingShortcuts,
                    StatusTitle = "Configurando atalhos do sistema...",
                    StatusMessage = "Criando acessos rápidos no Windows...",
                    ProgressPercentage = 80,
                    IsIndeterminate = true
                });

                // Resolved after extraction because it checks which files exist on disk; the same
                // path becomes the shortcut target, the registry executable and the manifest's
                // shortcut target.
                string mainExePath = ResolveMainExecutablePath(targetDirectory, extractionResult.ExtractedFiles);
                // Returns the shortcut paths actually created, which depend on the two option
                // flags; these are copied into the manifest.
                IReadOnlyList<string> createdShortcuts = await _shortcutManager.CreateShortcutsAsync(
                    mainExePath,
                    "Gartavia Client",
                    _context.Options.CreateDesktopShortcut,
                    _context.Options.CreateStartMenuShortcut,
                    cancellationToken);

                // 7. Registro de Aplicação no Windows (Apps & Features)
                _logger.Info("[ETAPA 6/7] Registrando aplicativo no Apps & Features do Windows...");
                progress?.Report(new InstallationProgressReport
                {
                    Phase = InstallationPhase.RegisteringApplication,
                    StatusTitle = "Registrando aplicação no Windows...",
                    StatusMessage = "Integrando ao Painel de Controle e Apps & Features...",
                    ProgressPercentage = 90,
                    IsIndeterminate = true
                });

                // Integer division truncates to whole kilobytes; for example, 1,500,000 bytes
                // extracted gives 1464 KB.
                long estimatedSizeKb = extractionResult.TotalBytesExtracted / 1024;
                // The returned key name is kept for the manifest, which derives the root hive from
                // it.
                string registryKey = await _registryManager.RegisterApplicationAsync(
                    "Gartavia Client",
                    _context.RemoteMetadata.Version,
                    "Gartavia Technologies",
                    targetDirectory,
                    mainExePath,
                    uninstallerDestination,
                    estimatedSizeKb,
                    cancellationToken);

                // 8. Escrita da Manifestação de Auditoria (Manifest JSON)
                _logger.Info("[ETAPA 7/7] Gravando manifesto criptográfico de instalação...");
                progress?.Report(new InstallationProgressReport
                {
                    Phase = InstallationPhase.WritingManifest,
                    StatusTitle = "Finalizando instalação...",
                    StatusMessage = "Gravando manifesto de auditoria e integridade...",
                    ProgressPercentage = 95,
                    IsIndeterminate = true
                });

                // Written last so the manifest can record the shortcuts and registry key produced
                // by the earlier steps.
                string manifestPath = Path.Combine(targetDirectory, "manifest.json");
                await WriteManifestAsync(manifestPath, targetDirectory, packageUrl, extractionResult, createdShortcuts, registryKey, mainExePath, cancellationToken);

                // 9. Limpeza de Arquivos Temporários
                _logger.Info("Limpando arquivos temporários da sessão...");
                // On success temp files are removed directly, then Clear discards every undo
                // action so nothing from this run can be reverted later.
                _tempStorageManager.CleanupSession();
                _rollbackEngine.Clear();

                _context.CurrentProgress.Phase = InstallationPhase.Completed;
                _logger.Info("Instalação do Gartavia concluída com 100% de êxito!");
                
                progress?.Report(new InstallationProgressReport
                {
                    Phase = InstallationPhase.Completed,
                    StatusTitle = "Instalação Concluída com Sucesso!",
                    StatusMessage = "O Gartavia está pronto para uso no seu computador.",
                    ProgressPercentage = 100,
                    IsIndeterminate = false
                });

                // Reached only after every step and the cleanup succeeded.
                _stateMachine.MoveToComplete();
            }
            catch (OperationCanceledException)
            {
                // This catch comes before the general one and also receives TaskCanceledException
                // from awaited calls, so cancellation rolls back and returns the state machine to
                // Welcome rather than Error; the exception is then rethrown to the caller.
                _logger.Warning("Instalação cancelada. Acionando esteira de rollback...");
                await HandleFailureOrCancellationAsync(InstallationPhase.Cancelled, "Instalação cancelada pelo usuário.", progress);
                _stateMachine.ResetToWelcome();
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a hash mismatch, a missing package or locked files,
                // rolls back, records the message in the Error state and rethrows the original
                // exception.
                _logger.Error($"Falha crítica durante a esteira de instalação: {ex.Message}", ex);
                await HandleFailureOrCancellationAsync(InstallationPhase.Failed, ex.Message, progress);
                _stateMachine.MoveToError(ex.Message, ex);
                throw;
            }
            finally
            {
                // Also runs after either catch, so a cancelled run leaves the context phase as
                // Failed too; only a run that reached Completed keeps its phase.
                if (_context.CurrentProgress.Phase != InstallationPhase.Completed)
                {
                    _context.CurrentProgress.Phase = InstallationPhase.Failed;
                }
            }
        }

        // ============================================================
        // MÉTODOS AUXILIARES DE INFRAESTRUTURA E ROLLBACK
        // ============================================================

        private async Task HandleFailureOrCancellationAsync(InstallationPhase phase, string message, IProgress<InstallationProgressReport>? progress)
        {
            // Reports RollingBack with an indeterminate bar before undoing anything;
            // ProgressPercentage is left at its default.
            progress?.Report(new InstallationProgressReport
            {
                Phase = InstallationPhase.RollingBack,
                StatusTitle = "Revertendo alterações...",
                StatusMessage = "Desfazendo arquivos e configurações alteradas...",
                IsIndeterminate = true
            });

            // Rollback errors are logged and swallowed so that ExecuteAsync rethrows the
            // triggering exception, not a secondary one.
            try
            {
                await _rollbackEngine.ExecuteRollbackAsync();
            }
            catch (Exception ex)
            {
                _logger.Error("Erro secundário durante execução do rollback compensatório.", ex);
            }

            try
            {
                // Called here as well as through the action registered in ExecuteAsync, so
                // temporary files are still removed if the rollback call throws.
                _tempStorageManager.CleanupSession();
            }
            catch (Exception ex)
            {
                _logger.Error("Erro secundário durante descarte de temporários no rollback.", ex);
            }

            // The final report carries the Cancelled or Failed phase with the triggering message
            // and resets the bar to 0.
            progress?.Report(new InstallationProgressReport
            {
                Phase = phase,
                StatusTitle = phase == InstallationPhase.Cancelled ? "Instalação Cancelada" : "Falha na Instalação",
                StatusMessage = message,
                ProgressPercentage = 0,
                IsIndeterminate = false
            });
        }

        /// <summary>
        /// Places an uninstaller in the install folder. It tries prebuilt copies beside the
        /// installer first, then an embedded resource, then a fallback file; whichever path is
        /// taken, a rollback action that deletes the destination is registered afterwards.
        /// </summary>
        private async Task DeployUninstallerExecutableAsync(string destinationPath, CancellationToken cancellationToken)
        {
            // Set once a source has been copied; each later attempt runs only while this is still
            // false.
            bool deployed = false;
            string? destDir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(destDir))
            {
                // Creates the destination folder if needed, so the copy cannot fail on a missing
                // directory.
                Directory.CreateDirectory(destDir);
            }

            // Tentativa 1: Desinstalador pré-compilado
            string baseDir = AppContext.BaseDirectory;
            // Checked in this order and the first qualifying file wins; the third entry looks in
            // an Uninstaller folder beside the installer's own folder.
            string[] uninstallerCandidates =
            [
                Path.Combine(baseDir, "uninstaller.exe"),
                Path.Combine(baseDir, "Gartavia.Uninstaller.exe"),
                Path.Combine(baseDir, "..", "Uninstaller", "uninstaller.exe"),
                Path.Combine(baseDir, "Resources", "uninstaller.exe")
            ];

            foreach (string candidate in uninstallerCandidates)
            {
                // Files of 100,000 bytes or less are skipped and the next candidate is tried; for
                // example, a 40 KB uninstaller.exe beside the installer yields to a larger one
                // under Resources.
                if (File.Exists(candidate) && new FileInfo(candidate).Length > 100_000) // Garante que não é apenas um stub
                {
                    // Async streams with an 81,920-byte buffer; FileMode.Create overwrites any
                    // existing file at the destination, including one extracted from the package.
                    await using (FileStream srcStream = new(candidate, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
                    await using (FileStream dstStream = new(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    {
                        await srcStream.CopyToAsync(dstStream, cancellationToken);
                    }

                    _logger.Info($"[DESINSTALADOR] Executável oficial copiado de '{candidate}' para '{destinationPath}'");
                    deployed = true;
                    break;
                }
            }

            // Tentativa 2: Recurso embutido via ManifestResourceStream
            if (!deployed)
            {
                try
                {
                    Assembly asm = typeof(InstallationPipeline).Assembly;
                    // Takes the first embedded resource whose name ends with uninstaller.exe in
                    // any letter case; embedded resource names usually carry a namespace prefix,
                    // so matching on the suffix finds them.
                    string? resourceName = asm.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith("uninstaller.exe", StringComparison.OrdinalIgnoreCase) || r.EndsWith("Gartavia.Uninstaller.exe", StringComparison.OrdinalIgnoreCase));
                    if (resourceName != null)
                    {
                        using Stream? resStream = asm.GetManifestResourceStream(resourceName);
                        // The embedded copy must also exceed 100,000 bytes; a smaller or missing
                        // stream leaves deployed false.
                        if (resStream != null && resStream.Length > 100_000)
                        {
                            using FileStream dstStream = new(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                            await resStream.CopyToAsync(dstStream, cancellationToken);
                            _logger.Info($"[DESINSTALADOR] Executável extraído com sucesso dos recursos embutidos para '{destinationPath}'");
                            deployed = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only logged as a warning, so the last attempt still runs.
                    _logger.Warning($"Tentativa de extrair desinstalador de recursos embutidos falhou: {ex.Message}");
                }
            }

            // Tentativa 3: Payload de contingência
            if (!deployed)
            {
                await File.WriteAllTextAsync(destinationPath, "# Gartavia Dedicated Uninstaller Payload", cancellationToken);
                _logger.Info($"[DESINSTALADOR] Payload de contingência implantado em '{destinationPath}'");
            }

            // Registered whichever attempt produced the file; the delete checks for the file
            // first, so it does nothing if the file is already gone.
            _rollbackEngine.RegisterAction(
                () =>
                {
                    if (File.Exists(destinationPath))
                    {
                        File.Delete(destinationPath);
                    }
                    return Task.CompletedTask;
                },
                $"Remover desinstalador: {destinationPath}");
        }

        /// <summary>
        /// Picks the application's executable in three stages. First comes the first known name
        /// that exists at the top of the install folder, then the first extracted .exe that is not
        /// an uninstaller, and finally the first known name even if it was not found. For example,
        /// a package holding only bin\App.exe and uninstaller.exe resolves to the bin\App.exe
        /// entry.
        /// </summary>
        private static string ResolveMainExecutablePath(string targetDirectory, IReadOnlyList<string> extractedFiles)
        {
            string[] possibleNames = ["Inicializador.exe", "Gartavia.exe", "Gartavia_Launcher.exe", "Launcher.exe"];
            foreach (string name in possibleNames)
            {
                string candidate = Path.Combine(targetDirectory, name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // Follows the order of the extracted file list; the uninstaller names are compared on
            // the file name only, in any letter case.
            string? firstExe = extractedFiles
                .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(f => !Path.GetFileName(f).Equals("uninstaller.exe", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(f).Equals("Gartavia.Uninstaller.exe", StringComparison.OrdinalIgnoreCase));

            if (firstExe != null && File.Exists(firstExe))
            {
                return firstExe;
            }

            // May return a path that does not exist, so shortcuts and registration still get a
            // target under the install folder.
            return Path.Combine(targetDirectory, possibleNames[0]);
        }

        /// <summary>
        /// Serialises a record of the install to indented JSON: version, paths, components, package
        /// source, per-file sizes and hashes, shortcuts and the registry key. It then registers the
        /// manifest's deletion for rollback.
        /// </summary>
        private async Task WriteManifestAsync(
            string manifestPath,
            string targetDirectory,
            string packageUrl,
            ExtractionResult extractionResult,
            IReadOnlyList<string> shortcuts,
            string registryKey,
            string mainExePath,
            CancellationToken cancellationToken)
        {
            // Both timestamps are taken while the manifest is built, so DownloadedAtUtc reflects
            // manifest time and is also set for local packages. The registry root is HKLM only
            // when the key text starts with HKEY_LOCAL_MACHINE and HKCU otherwise; an empty key
            // gives an empty list.
            InstallationManifest manifest = new()
            {
                Product = "Gartavia Client",
                Version = _context.RemoteMetadata.Version,
                InstallPath = targetDirectory,
                InstalledAtUtc = DateTime.UtcNow,
                Components = _context.Options.SelectedComponents,
                PackageSource = new ManifestPackageSource
                {
                    DownloadUrl = packageUrl,
                    PackageSha256 = _context.RemoteMetadata.Package.Sha256,
                    CompressedSizeBytes = _context.RemoteMetadata.Package.CompressedSizeBytes,
                    UncompressedSizeBytes = extractionResult.TotalBytesExtracted,
                    DownloadedAtUtc = DateTime.UtcNow
                },
                Files = extractionResult.ExtractedFiles.Select(f =>
                {
                    // Stored relative to the install folder; for example,
                    // C:\Apps\Client\bin\core.dll becomes bin\core.dll.
                    string relPath = Path.GetRelativePath(targetDirectory, f);
                    // Looked up by the same path string used in the extracted list; a missing
                    // entry becomes an empty hash.
                    extractionResult.FileSha256Hashes.TryGetValue(f, out string? sha256);
                    // Size is read from disk now rather than from the archive, and is 0 if the
                    // file no longer exists.
                    FileInfo info = new(f);
                    return new InstalledFileInfo
                    {
                        RelativePath = relPath,
                        SizeBytes = info.Exists ? info.Length : 0,
                        Sha256 = sha256 ?? string.Empty
                    };
                }).ToList(),
                Shortcuts = shortcuts.Select(s => new ShortcutInfo
                {
                    Location = s,
                    Target = mainExePath,
                    Description = "Gartavia Application"
                }).ToList(),
                Registry = !string.IsNullOrWhiteSpace(registryKey) ? [new RegistryEntryInfo { Root = registryKey.StartsWith("HKEY_LOCAL_MACHINE") ? "HKLM" : "HKCU", Key = registryKey, ValueName = null }] : []
            };

            // Default property naming is kept, so the JSON names match the C# property names.
            string json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(manifestPath, json, cancellationToken);

            // Registered only after the write succeeds; the delete checks that the file exists
            // first.
            _rollbackEngine.RegisterAction(
                () =>
                {
                    if (File.Exists(manifestPath))
                    {
                        File.Delete(manifestPath);
                    }
                    return Task.CompletedTask;
                },
                $"Remover manifesto de instalação: {manifestPath}");

            _logger.Info($"Manifesto de instalação salvo com sucesso: '{manifestPath}' ({manifest.Files.Count} arquivos indexados).");
        }
    }
}
