/*
 * Creates a per-instance folder named with a new GUID under the system temp path, plus a staging
 * subfolder, as soon as the object is built. Download paths are handed out inside the session
 * folder, and CleanupSession or Dispose deletes the whole tree at most once, logging instead of
 * throwing on failure.
 */
using Gartavia.Installer.Core.Engines.Interfaces;
using Gartavia.Shared.Logging;

namespace Gartavia.Installer.Core.Engines;

/// <summary>
/// Gerencia o ciclo de vida da pasta temporária de sessão de instalação,
/// incluindo a pasta de staging e a limpeza ao final da sessão.
/// </summary>
public sealed class TempStorageManager : ITempStorageManager, IDisposable
{
    private readonly IStructuredLogger _logger;
    /// <summary>
    /// Set before the delete is attempted, so after the first CleanupSession call, including one
    /// whose delete failed, later calls do nothing.
    /// </summary>
    private bool _isCleaned;

    public string SessionTempDirectory { get; }

    public string StagingDirectory { get; }

    public TempStorageManager(IStructuredLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        string baseTemp = global::System.IO.Path.GetTempPath();
        // The N format gives 32 hex digits without hyphens, so each instance gets its own folder.
        string sessionId = Guid.NewGuid().ToString("N");
        SessionTempDirectory = global::System.IO.Path.Combine(baseTemp, $"GartaviaInstaller_{sessionId}");
        StagingDirectory = global::System.IO.Path.Combine(SessionTempDirectory, "staging");

        EnsureDirectoriesCreated();
        _logger.Info($"[STORAGE TEMPORÁRIO] Diretório de sessão inicializado: {SessionTempDirectory}");
    }

    private void EnsureDirectoriesCreated()
    {
        if (!global::System.IO.Directory.Exists(SessionTempDirectory))
        {
            global::System.IO.Directory.CreateDirectory(SessionTempDirectory);
        }

        if (!global::System.IO.Directory.Exists(StagingDirectory))
        {
            global::System.IO.Directory.CreateDirectory(StagingDirectory);
        }
    }

    /// <summary>
    /// Gera um caminho seguro na pasta temporária para download de um pacote.
    /// </summary>
    public string GetTemporaryDownloadFilePath(string packageFileName)
    {
        // Recreates both folders if they were removed since construction.
        EnsureDirectoriesCreated();
        
        // GetFileName drops any directory part, so a name like sub\pkg.zip yields pkg.zip.download
        // directly in the session folder; a null or blank result falls back to package.zip.
        string safeName = global::System.IO.Path.GetFileName(packageFileName);
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "package.zip";
        }
        
        return global::System.IO.Path.Combine(SessionTempDirectory, $"{safeName}.download");
    }
    public void CleanupSession()
    {
        if (_isCleaned) return;
        _isCleaned = true;

        try
        {
            if (global::System.IO.Directory.Exists(SessionTempDirectory))
            {
                _logger.Info($"[STORAGE TEMPORÁRIO] Limpando diretório de sessão: {SessionTempDirectory}");
                global::System.IO.Directory.Delete(SessionTempDirectory, recursive: true);
                _logger.Info("[STORAGE TEMPORÁRIO] Limpeza de arquivos temporários concluída com sucesso.");
            }
        }
        catch (Exception ex)
        {
            // Errors are logged as a warning and not rethrown, so a failed cleanup does not
            // surface to the caller.
            _logger.Warning($"[STORAGE TEMPORÁRIO] Aviso: Não foi possível remover completamente a pasta temporária {SessionTempDirectory}", ex);
        }
    }

    public void Dispose()
    {
        CleanupSession();
    }
}
