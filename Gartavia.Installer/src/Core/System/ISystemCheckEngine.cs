using Gartavia.Shared.Logging;
using Gartavia.Shared.Models;
using Gartavia.Shared.Utilities;

namespace Gartavia.Installer.Core.System;

/// <summary>
/// Interface do motor de validação de prontidão de sistema antes da instalação.
/// </summary>
public interface ISystemCheckEngine
{
    /// <summary>
    /// Both sizes are passed so the check can weigh the download against the extracted footprint in
    /// the target directory.
    /// </summary>
    Task<SystemCheckResult> PerformCheckAsync(string targetDirectory, long packageZipSizeBytes, long estimatedUncompressedSizeBytes, CancellationToken cancellationToken = default);
}
