/*
 * Carries the outcome of the machine check as init-only values. Each disk-space flag is paired
 * with the required and available byte counts for both the temporary and the target locations.
 */
namespace Gartavia.Installer.Core.System
{
    /// <summary>
    /// Representa o resultado da verificação estrutural de requisitos do computador do usuário.
    /// </summary>
    public sealed class SystemCheckResult
    {
        public bool IsInternetAvailable { get; init; }

        public bool HasAdministratorPrivileges { get; init; }

        public bool HasSufficientDiskSpace { get; init; }

        public long RequiredTempSpaceBytes { get; init; }

        public long AvailableTempSpaceBytes { get; init; }

        public long RequiredTargetSpaceBytes { get; init; }

        public long AvailableTargetSpaceBytes { get; init; }

        public string? FailureReason { get; init; }

        /// <summary>
        /// CanProceed needs only internet access and enough disk space. HasAdministratorPrivileges
        /// is reported but never blocks it.
        /// </summary>
        public bool CanProceed => IsInternetAvailable && HasSufficientDiskSpace;
    }
}
