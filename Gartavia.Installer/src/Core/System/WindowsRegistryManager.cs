/*
 * Writes an uninstall entry for an application under the Windows Uninstall registry key. It uses
 * HKLM when that key can be opened for writing and HKCU otherwise. The registry work runs on a
 * thread-pool task, and cancellation is checked before the task starts and again inside it. After
 * the values are written, it gives the optional rollback engine an action that deletes the app's
 * subkey from the same root. It returns the full key path as an identifier.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Gartavia.Shared.Logging;
using Gartavia.Installer.Core.Engines.Interfaces;

namespace Gartavia.Installer.Core.System
{
    /// <summary>
    /// Responsável por registar a instalação no Registo do Windows (Programas e Funcionalidades).
    /// Implementa IWindowsRegistryManager e integra-se com IRollbackEngine para reversão automática.
    /// </summary>
    public sealed class WindowsRegistryManager : IWindowsRegistryManager
    {
        /// <summary>
        /// Relative path under the chosen root; the app's subkey is created as a child of it, and
        /// rollback reopens it to delete that child.
        /// </summary>
        private const string UninstallSubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        private readonly IRollbackEngine _rollbackEngine;
        private readonly IStructuredLogger _logger;

        public WindowsRegistryManager(
            IStructuredLogger logger,
            IRollbackEngine rollbackEngine = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // May be null, in which case the null-conditional call below registers no undo action.
            _rollbackEngine = rollbackEngine;
        }

        /// <inheritdoc />
        public async Task<string> RegisterApplicationAsync(
            string appName,
            string version,
            string publisher,
            string installLocation,
            string mainExePath,
            string uninstallerExePath,
            long estimatedSizeKb,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Escolhe HKCU quando não se dispõe de privilégios de Administrador (fallback automático)
                RegistryKey baseKey;
                string rootName;
                try
                {
                    // Probe for write access: a null result or a SecurityException makes the code
                    // fall back to HKCU.
                    using var testKey = Registry.LocalMachine.OpenSubKey(UninstallSubKeyPath, writable: true);
                    if (testKey != null)
                    {
                        baseKey = Registry.LocalMachine;
                        rootName = "HKEY_LOCAL_MACHINE";
                    }
                    else
                    {
                        baseKey = Registry.CurrentUser;
                        rootName = "HKEY_CURRENT_USER";
                    }
                }
                catch (global::System.Security.SecurityException)
                {
                    baseKey = Registry.CurrentUser;
                    rootName = "HKEY_CURRENT_USER";
                }

                // appName is used verbatim as the subkey name, so "Gartavia" gives
                // Uninstall\Gartavia; rollback deletes that same name.
                var subKeyPath = $@"{UninstallSubKeyPath}\{appName}";

                _logger.Info($"Registrando Gartavia no Registro do Windows em: '{rootName}\\{subKeyPath}'");

                using (var key = baseKey.CreateSubKey(subKeyPath, writable: true))
                {
                    if (key == null)
                    {
                        throw new InvalidOperationException($"Não foi possível criar a chave de registro em '{rootName}\\{subKeyPath}'.");
                    }

                    key.SetValue("DisplayName", appName, RegistryValueKind.String);
                    key.SetValue("DisplayVersion", version, RegistryValueKind.String);
                    key.SetValue("Publisher", publisher, RegistryValueKind.String);
                    key.SetValue("InstallLocation", installLocation, RegistryValueKind.String);
                    // Quotes keep a path with spaces read as one executable; the quiet variant
                    // appends /silent after the closing quote.
                    key.SetValue("UninstallString", $"\"{uninstallerExePath}\"", RegistryValueKind.String);
                    key.SetValue("QuietUninstallString", $"\"{uninstallerExePath}\" /silent", RegistryValueKind.String);
                    key.SetValue("DisplayIcon", mainExePath, RegistryValueKind.String);
                    // EstimatedSize is a DWord in kilobytes, so larger values are clamped:
                    // 3,000,000,000 is stored as 2,147,483,647.
                    key.SetValue("EstimatedSize", (int)Math.Min(estimatedSizeKb, int.MaxValue), RegistryValueKind.DWord);
                    // The date is taken in UTC, so near midnight it can differ from the local
                    // calendar day.
                    key.SetValue("InstallDate", DateTime.UtcNow.ToString("yyyyMMdd"), RegistryValueKind.String);
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 0, RegistryValueKind.DWord);
                }

                // Registar reversão automática no Rollback Engine injetado
                var registeredKeyId = $"{rootName}\\{subKeyPath}";
                // The action captures baseKey and appName, so it undoes the entry in the same hive
                // chosen above. Errors are logged and swallowed, so the returned task always
                // completes.
                _rollbackEngine?.RegisterAction(() =>
                {
                    try
                    {
                        using var removeKey = baseKey.OpenSubKey(UninstallSubKeyPath, writable: true);
                        removeKey?.DeleteSubKeyTree(appName, throwOnMissingSubKey: false);
                        _logger.Info($"[ROLLBACK] Chave de registro removida: '{registeredKeyId}'");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Falha no rollback ao remover chave de registro: '{registeredKeyId}'", ex);
                    }
                    return Task.CompletedTask;
                }, $"Remover chave de registro: {registeredKeyId}");

                // Example result:
                // "HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\Gartavia".
                return registeredKeyId;
            }, cancellationToken);
        }
    }
}
