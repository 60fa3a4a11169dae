/*
 * Starts the uninstaller by reading a silent flag and an optional --dir= argument, with the
 * executable's base directory as the default target. Silent mode runs the uninstall engine without
 * progress reporting, schedules deletion of the target directory and exits with code 0. Otherwise
 * it opens the interactive window for that directory.
 */
using System;
using System.Linq;
using System.Windows;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Maintenance;

namespace Gartavia.Uninstaller;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var logger = new StructuredFileLogger(null);
        logger.Info("Gartavia Uninstaller iniciado. Args: " + string.Join(" ", e.Args));

        bool isSilent = e.Args.Any(arg =>
            arg.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("-s", StringComparison.OrdinalIgnoreCase));

        string? dirArgument = e.Args.FirstOrDefault(arg => arg.StartsWith("--dir=", StringComparison.OrdinalIgnoreCase));
        // "--dir=" is six characters, so Substring(6) keeps only the path; for example,
        // --dir="C:\App" becomes C:\App once the quotes are trimmed.
        string targetDir = dirArgument != null ? dirArgument.Substring(6).Trim('"') : AppContext.BaseDirectory;

        if (isSilent)
        {
            logger.Info($"Executando desinstalação silenciosa no diretório: '{targetDir}'");
            await new UninstallationEngine(logger).UninstallAsync(targetDir, null);
            SelfDeleteManager.ScheduleDirectorySelfDeletion(targetDir, logger);
            Shutdown(0);
            return;
        }

        new MainWindow(targetDir, logger).Show();
    }
}
