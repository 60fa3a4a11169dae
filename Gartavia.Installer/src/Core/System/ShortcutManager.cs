/*
 * Creates desktop and Start Menu .lnk files that point at an installed executable, doing the work
 * on a thread-pool thread. CreateShortcutsAsync works out the target, the working directory and
 * the icon once. For each requested location it then calls CreateShortcutFileWithFallback, which
 * first tries WScript.Shell through late-bound COM and otherwise runs a PowerShell script that
 * drives the same COM object. Each saved shortcut, and any Start Menu folder this call creates,
 * gets an undo action in the optional rollback engine. The shell is notified after creation and
 * after each undo that deletes something.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Gartavia.Installer.Core.Engines.Interfaces;
using Gartavia.Shared.Logging;

namespace Gartavia.Installer.Core.System;

/// <summary>
/// Gerencia a criação de atalhos do Windows usando WScript.Shell COM.
/// </summary>
public sealed class ShortcutManager : IShortcutManager
{
    [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    /// <summary>
    /// These are passed to SHChangeNotify: the association-changed event asks the shell to refresh
    /// its icons, and the flush flag makes the call wait until the notification is delivered.
    /// </summary>
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_FLUSH = 0x1000;

    /// <summary>
    /// When this is null, no undo actions are registered for shortcuts or folders.
    /// </summary>
    private readonly IRollbackEngine? _rollbackEngine;
    private readonly IStructuredLogger _logger;

    public ShortcutManager(IStructuredLogger logger, IRollbackEngine? rollbackEngine = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _rollbackEngine = rollbackEngine;
    }

    /// <summary>
    /// Returns the paths of the shortcuts that were actually saved, desktop first and then Start
    /// Menu. A location that fails is logged and left out, so the list can be shorter than
    /// requested or empty. Cancellation is checked before each location. If it fires after the
    /// desktop shortcut was saved, that file stays on disk and its undo action is already
    /// registered.
    /// </summary>
    public async Task<IReadOnlyList<string>> CreateShortcutsAsync(
        string targetExePath,
        string applicationName,
        bool createDesktopShortcut,
        bool createStartMenuShortcut,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(targetExePath))
        {
            _logger.Warning("Caminho do executável vazio. Nenhum atalho será criado.");
            return Array.Empty<string>();
        }

        if (!createDesktopShortcut && !createStartMenuShortcut)
        {
            _logger.Info("Nenhum atalho solicitado nas opções de instalação.");
            return Array.Empty<string>();
        }

        // COM calls and the child process block, so the work runs on the thread pool. If the token
        // is cancelled before the work starts, the task is cancelled without running it.
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var createdShortcuts = new List<string>();
            string fullTargetPath = Path.GetFullPath(targetExePath);
            // The target is made absolute so the shortcut does not depend on the installer's
            // current directory. The executable's folder becomes the working directory, or an
            // empty string for a root path, where GetDirectoryName returns null.
            string workingDirectory = Path.GetDirectoryName(fullTargetPath) ?? string.Empty;

            // Resolve icon locations using fallback chain
            string iconLocation = ResolveBestIconPath(workingDirectory, fullTargetPath);

            // 1. Atalho na Área de Trabalho
            if (createDesktopShortcut)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    if (!Directory.Exists(desktopPath))
                    {
                        Directory.CreateDirectory(desktopPath);
                    }

                    // The application name is used unchanged as the file name, so "App" gives
                    // Desktop\App.lnk. The Start Menu branch uses the same name for both its
                    // folder and its file.
                    string shortcutPath = Path.Combine(desktopPath, $"{applicationName}.lnk");
                    CreateShortcutFileWithFallback(shortcutPath, fullTargetPath, workingDirectory, applicationName, iconLocation);
                    createdShortcuts.Add(shortcutPath);

                    _logger.Info($"Atalho criado com sucesso na Área de Trabalho: '{shortcutPath}'");

                    _rollbackEngine?.RegisterAction(() =>
                    {
                        if (File.Exists(shortcutPath))
                        {
                            File.Delete(shortcutPath);
                            NotifyShell();
                        }
                        return Task.CompletedTask;
                    }, $"Remover atalho na Área de Trabalho: {shortcutPath}");
                }
                catch (Exception ex)
                {
                    _logger.Error("Falha ao criar atalho na Área de Trabalho.", ex);
                }
            }

            // 2. Atalho no Menu Iniciar
            if (createStartMenuShortcut)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    string programsPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                    string appStartMenuFolder = Path.Combine(programsPath, applicationName);

                    // The folder removal is registered only when this call creates the folder, so
                    // an existing folder is not targeted. At rollback the folder is deleted only
                    // if it is empty.
                    if (!Directory.Exists(appStartMenuFolder))
                    {
                        Directory.CreateDirectory(appStartMenuFolder);
                        _rollbackEngine?.RegisterAction(() =>
                        {
                            if (Directory.Exists(appStartMenuFolder) && !Directory.EnumerateFileSystemEntries(appStartMenuFolder).Any())
                            {
                                Directory.Delete(appStartMenuFolder);
                                NotifyShell();
                            }
                            return Task.CompletedTask;
                        }, $"Remover pasta do Menu Iniciar: {appStartMenuFolder}");
                    }

                    string shortcutPath = Path.Combine(appStartMenuFolder, $"{applicationName}.lnk");
                    CreateShortcutFileWithFallback(shortcutPath, fullTargetPath, workingDirectory, applicationName, iconLocation);
                    createdShortcuts.Add(shortcutPath);

                    _logger.Info($"Atalho criado com sucesso no Menu Iniciar: '{shortcutPath}'");

                    _rollbackEngine?.RegisterAction(() =>
                    {
                        if (File.Exists(shortcutPath))
                        {
                            File.Delete(shortcutPath);
                            NotifyShell();
                        }
                        return Task.CompletedTask;
                    }, $"Remover atalho no Menu Iniciar: {shortcutPath}");
                }
                catch (Exception ex)
                {
                    _logger.Error("Falha ao criar atalho no Menu Iniciar.", ex);
                }
            }

            // One notification covers every new shortcut; nothing is sent when all locations
            // failed.
            if (createdShortcuts.Count > 0)
            {
                NotifyShell();
            }

            return createdShortcuts;
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the first icon file found in the executable's folder, checked in the listed order,
    /// so Gartavia.ico wins over app.ico when both exist. If none is found, or the lookup throws,
    /// it returns "target,0", which selects the first icon embedded in the executable.
    /// </summary>
    private static string ResolveBestIconPath(string workingDirectory, string targetExePath)
    {
        try
        {
            if (Directory.Exists(workingDirectory))
            {
                var candidates = new[]
                {
                    "Gartavia.ico",
                    "app.ico",
                    "application.ico",
                    "icon.ico"
                };

                foreach (var candidate in candidates)
                {
                    string path = Path.Combine(workingDirectory, candidate);
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }
        }
        catch
        {
            // Ignorar falhas na busca por ícones; usar fallback
        }

        return $"{targetExePath},0";
    }

    /// <summary>
    /// The parent folder is created first because both creation methods need it in order to save. A
    /// COM failure is only logged as a warning. A PowerShell failure throws IOException back to
    /// CreateShortcutsAsync, which logs that location as failed.
    /// </summary>
    private void CreateShortcutFileWithFallback(string shortcutPath, string targetPath, string workingDirectory, string description, string iconLocation)
    {
        string? directory = Path.GetDirectoryName(shortcutPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        try
        {
            CreateShortcutViaCom(shortcutPath, targetPath, workingDirectory, description, iconLocation);
        }
        catch (Exception comEx)
        {
            _logger.Warning($"Falha na criação COM de atalho em '{shortcutPath}': {comEx.Message}. Tentando contingência...");

            // Fallback to PowerShell scripting
            CreateShortcutViaPowerShell(shortcutPath, targetPath, workingDirectory, description, iconLocation);
        }
    }

    /// <summary>
    /// Throws when WScript.Shell is not registered or cannot be created, which sends the caller to
    /// the PowerShell path. Properties set on the late-bound object are written to disk only by
    /// Save.
    /// </summary>
    private static void CreateShortcutViaCom(string shortcutPath, string targetPath, string workingDirectory, string description, string iconLocation)
    {
        Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            throw new PlatformNotSupportedException("WScript.Shell COM não está disponível neste ambiente Windows.");
        }

        object? shell = Activator.CreateInstance(shellType);
        if (shell is null)
        {
            throw new InvalidOperationException("Não foi possível criar instância do WScript.Shell.");
        }

        object? shortcut = null;

        try
        {
            // Utilizamos late binding para evitar adicionar referências COM principais (Interop) pesadas
            dynamic dynamicShell = shell;
            shortcut = dynamicShell.CreateShortcut(shortcutPath);
            
            dynamic dynamicShortcut = shortcut!;
            dynamicShortcut.TargetPath = targetPath;
            dynamicShortcut.WorkingDirectory = workingDirectory;
            dynamicShortcut.Description = description;
            dynamicShortcut.WindowStyle = 1; // WshNormalFocus

            if (!string.IsNullOrWhiteSpace(iconLocation))
            {
                dynamicShortcut.IconLocation = iconLocation;
            }

            dynamicShortcut.Save();
        }
        finally
        {
            // The wrappers are released in finally, so both COM objects are freed even when a
            // property assignment or Save throws.
            if (shortcut is not null && Marshal.IsComObject(shortcut))
            {
                Marshal.FinalReleaseComObject(shortcut);
            }

            if (Marshal.IsComObject(shell))
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    /// <summary>
    /// Runs the same WScript.Shell steps in a hidden PowerShell process. Each value goes into a
    /// single-quoted PowerShell string with any embedded quotes doubled, so It's App becomes 'It''s
    /// App'. The icon is set only when its string is non-empty. Success requires exit code 0 and
    /// the .lnk file present on disk; anything else, including a process that never started, ends
    /// in IOException.
    /// </summary>
    private void CreateShortcutViaPowerShell(string shortcutPath, string targetPath, string workingDirectory, string description, string iconLocation)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"$ws = New-Object -ComObject WScript.Shell; $s = $ws.CreateShortcut('{shortcutPath.Replace("'", "''")}'); $s.TargetPath = '{targetPath.Replace("'", "''")}'; $s.WorkingDirectory = '{workingDirectory.Replace("'", "''")}'; $s.Description = '{description.Replace("'", "''")}'; if ('{iconLocation.Replace("'", "''")}') {{ $s.IconLocation = '{iconLocation.Replace("'", "''")}' }}; $s.Save()\"",
            CreateNoWindow = true,
            UseShellExecute = false
        };

        using var process = Process.Start(psi);
        if (process is not null)
        {
            // A script still running after 5 s is ended, so it cannot write an unlisted shortcut
            // later; the shortcut then counts as failed with this method's IOException.
            if (!process.WaitForExit(5000))
            {
                process.Kill();
                // After Kill, this second wait lets the process finish exiting so that ExitCode
                // can be read.
                process.WaitForExit();
            }
            if (process.ExitCode == 0 && File.Exists(shortcutPath))
            {
                _logger.Info($"Atalho criado com sucesso via contingência PowerShell: '{shortcutPath}'");
                return;
            }
        }

        throw new IOException($"Falha ao criar o arquivo de atalho em '{shortcutPath}'.");
    }

    /// <summary>
    /// Failures of the native call are swallowed, so a refresh problem never fails shortcut
    /// creation or rollback.
    /// </summary>
    private static void NotifyShell()
    {
        try
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
            // Ignorar falhas na notificação de shell
        }
    }
}
