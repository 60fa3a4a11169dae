/*
 * Checks whether the host can run an install: whether a DNS port is reachable, whether the process
 * is an administrator, and whether there is free space for the downloaded package and the
 * extracted files. PerformCheckAsync runs these checks in sequence and packs the results into a
 * SystemCheckResult. Only the disk and internet results set FailureReason, and a disk message
 * takes priority. A missing administrator role is reported but is not a failure.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using Gartavia.Installer.Core.Engines.Interfaces;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Utilities;

namespace Gartavia.Installer.Core.System;

/// <summary>
/// Motor de verificações de sistema e recursos do host Windows.
/// </summary>
public sealed class SystemCheckEngine : ISystemCheckEngine
{
    /// <summary>
    /// This margin is added to the estimated extracted size. When temp and install share a drive it
    /// is the only margin applied, and the separate 125 MB temp margin is not added.
    /// </summary>
    private const long SafetyMarginBytes = 262_144_000L; // 250 MB margem de segurança

    private readonly ITempStorageManager _tempStorageManager;
    private readonly IStructuredLogger _logger;

    /// <summary>
    /// Endereço sondado primeiro na verificação de conectividade (padrão: 1.1.1.1).
    /// </summary>
    public string PrimaryProbeAddress { get; set; } = "1.1.1.1";

    /// <summary>
    /// Endereço sondado por TCP na porta 53 quando a primeira sonda falha (padrão: 8.8.8.8).
    /// </summary>
    public string SecondaryProbeAddress { get; set; } = "8.8.8.8";

    public SystemCheckEngine(ITempStorageManager tempStorageManager, IStructuredLogger logger)
    {
        _tempStorageManager = tempStorageManager ?? throw new ArgumentNullException(nameof(tempStorageManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<SystemCheckResult> PerformCheckAsync(string targetDirectory, long packageZipSizeBytes, long estimatedUncompressedSizeBytes, CancellationToken cancellationToken = default)
    {
        _logger.Info("Iniciando verificação de pré-requisitos do sistema...");

        // 1. Conectividade
        bool isInternetAvailable = await CheckInternetConnectivityAsync(cancellationToken);
        _logger.Info($"[SYSTEM CHECK] Conectividade com a internet: {(isInternetAvailable ? "OK" : "INDISPONÍVEL")}");

        // 2. Privilégios de Administrador
        bool hasAdminPrivileges = CheckAdministratorPrivileges();
        _logger.Info($"[SYSTEM CHECK] Privilégios de Administrador (UAC): {(hasAdminPrivileges ? "SIM" : "NÃO (Modo Usuário)")}");

        // 3. Espaço em Disco
        string tempPath = _tempStorageManager.SessionTempDirectory;
        // A blank target directory is checked against the default folder under
        // LocalApplicationData, so free space is measured on that drive.
        string appPath = string.IsNullOrWhiteSpace(targetDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gartavia_Client")
            : targetDirectory;

        // Requisitos para download + margem de 125 MB
        long requiredTempBytes = packageZipSizeBytes + 131_072_000L;
        long requiredTargetBytes = estimatedUncompressedSizeBytes + SafetyMarginBytes;

        long availableTempBytes = GetAvailableDiskSpace(tempPath);
        long availableTargetBytes = GetAvailableDiskSpace(appPath);

        string tempRoot = Path.GetPathRoot(Path.GetFullPath(tempPath)) ?? string.Empty;
        string targetRoot = Path.GetPathRoot(Path.GetFullPath(appPath)) ?? string.Empty;

        // The roots are compared case-insensitively. On a shared drive both payloads come out of
        // the same free space, so they are summed rather than checked separately.
        bool sameDrive = string.Equals(tempRoot, targetRoot, StringComparison.OrdinalIgnoreCase);
        bool hasSpace;
        string? failureReason = null;

        if (sameDrive)
        {
            // Example: a 100 MiB zip and 400 MiB of extracted files need 100 + 400 + 250 = 750 MiB
            // free. The result still reports the separate temp requirement of 225 MiB.
            long combinedRequired = packageZipSizeBytes + estimatedUncompressedSizeBytes + SafetyMarginBytes;
            hasSpace = availableTargetBytes >= combinedRequired;
            if (!hasSpace)
            {
                failureReason = $"Espaço insuficiente na unidade '{targetRoot}'. " +
                                $"Necessário: {ByteSizeFormatter.FormatBytes(combinedRequired)}, " +
                                $"Disponível: {ByteSizeFormatter.FormatBytes(availableTargetBytes)}.";
            }
        }
        else
        {
            bool sufficientTemp = availableTempBytes >= requiredTempBytes;
            bool sufficientTarget = availableTargetBytes >= requiredTargetBytes;
            hasSpace = sufficientTemp && sufficientTarget;

            // Only one reason is kept, so a short temp drive is reported even when the install
            // drive is also short.
            if (!sufficientTemp)
            {
                failureReason = $"Espaço insuficiente na unidade temporária '{tempRoot}'. " +
                                $"Necessário: {ByteSizeFormatter.FormatBytes(requiredTempBytes)}, " +
                                $"Disponível: {ByteSizeFormatter.FormatBytes(availableTempBytes)}.";
            }
            else if (!sufficientTarget)
            {
                failureReason = $"Espaço insuficiente na unidade de instalação '{targetRoot}'. " +
                                $"Necessário: {ByteSizeFormatter.FormatBytes(requiredTargetBytes)}, " +
                                $"Disponível: {ByteSizeFormatter.FormatBytes(availableTargetBytes)}.";
            }
        }

        _logger.Info($"[SYSTEM CHECK] Espaço em disco: {(hasSpace ? "OK" : "INSUFICIENTE - " + failureReason)}");

        // Lack of connectivity becomes the reason only when the disk check passed, so a disk
        // message hides it.
        if (!isInternetAvailable && failureReason == null)
        {
            failureReason = "Sem conexão ativa com a internet para download do pacote da aplicação.";
        }

        return new SystemCheckResult
        {
            IsInternetAvailable = isInternetAvailable,
            HasAdministratorPrivileges = hasAdminPrivileges,
            HasSufficientDiskSpace = hasSpace,
            RequiredTempSpaceBytes = requiredTempBytes,
            AvailableTempSpaceBytes = availableTempBytes,
            RequiredTargetSpaceBytes = requiredTargetBytes,
            AvailableTargetSpaceBytes = availableTargetBytes,
            FailureReason = failureReason
        };
    }

    /// <summary>
    /// Returns true when a TCP connection to port 53 succeeds on either probe address. The first
    /// attempt is limited to 3 seconds through a linked token. Any exception, including that
    /// timeout or the caller's cancellation, moves on to the second address, which races its
    /// connect against a 3-second delay, so the whole check takes up to about 6 seconds. Failures
    /// return false instead of throwing.
    /// </summary>
    private async Task<bool> CheckInternetConnectivityAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(3));

            // Primeira tentativa: TCP Socket Connection para Cloudflare DNS na porta 53 (resolver
            // um IP literal devolve o próprio endereço sem usar a rede)
            using var client = new TcpClient();
            await client.ConnectAsync(PrimaryProbeAddress, 53, cts.Token);
            return client.Connected;
        }
        catch
        {
            // Segunda tentativa: TCP Socket Connection para Google DNS na porta 53
            try
            {
                using var client = new TcpClient();
                var connectTask = client.ConnectAsync(SecondaryProbeAddress, 53);
                var completed = await Task.WhenAny(connectTask, Task.Delay(3000, cancellationToken));

                return completed == connectTask && client.Connected;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Checks the role of the current process token, so an administrator running without elevation
    /// under UAC usually gets false here. Any error also counts as no administrator rights.
    /// </summary>
    private static bool CheckAdministratorPrivileges()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the free space available to the current user on the drive that holds the path; the
    /// folder itself need not exist. A failure returns 0, which counts as no free space.
    /// </summary>
    private static long GetAvailableDiskSpace(string path)
    {
        try
        {
            string fullPath = Path.GetFullPath(path);
            var driveInfo = new DriveInfo(Path.GetPathRoot(fullPath) ?? "C:\\");
            return driveInfo.AvailableFreeSpace;
        }
        catch
        {
            return 0L;
        }
    }
}
