using System;
using System.Diagnostics;
using System.IO;
using Gartavia.Shared.Logging;

namespace Gartavia.Uninstaller;

/// <summary>
/// Agenda a remoção do diretório de instalação, que ainda contém o desinstalador em execução,
/// para depois do encerramento deste processo.
/// </summary>
public static class SelfDeleteManager
{
    /// <summary>
    /// Inicia um cmd.exe oculto que aguarda alguns segundos e remove o diretório inteiro.
    /// Uma falha ao iniciá-lo é registrada no log, nunca lançada.
    /// </summary>
    /// <param name="directory">Diretório de instalação a remover.</param>
    /// <param name="logger">Logger estruturado.</param>
    public static void ScheduleDirectorySelfDeletion(string directory, IStructuredLogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        try
        {
            string fullDir = Path.GetFullPath(directory).TrimEnd('\\', '/');
            var startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/C timeout /T 3 /NOBREAK > NUL & rmdir /S /Q \"{fullDir}\"",
                // The working directory must lie outside the folder, or cmd.exe would keep it in use.
                WorkingDirectory = Path.GetTempPath(),
                // A hidden console window (not CreateNoWindow) gives timeout the console input it needs.
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            Process.Start(startInfo)?.Dispose();
            logger.Info($"Remoção do diretório '{fullDir}' agendada para após o encerramento do desinstalador.");
        }
        catch (Exception ex)
        {
            logger.Warning($"Não foi possível agendar a remoção do diretório '{directory}'.", ex);
        }
    }
}
