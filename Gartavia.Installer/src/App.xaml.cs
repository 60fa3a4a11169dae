/*
 * Starts the WPF installer and picks one of three modes from the command line. It creates the file
 * logger first and hooks the process-wide exception handlers. It then parses the arguments and
 * builds and starts a generic host whose container holds every engine, the pipeline, the view
 * model and the main window as singletons. The parsed options are copied into the shared
 * InstallationContext before anything reads it. After that, help shows a message box and exits,
 * silent mode runs the installation pipeline with no window, and the default mode shows the main
 * window. OnExit stops and disposes the host and logs the exit code.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Gartavia.Installer.Core.CommandLine;
using Gartavia.Installer.Core.Engines;
using Gartavia.Installer.Core.Engines.Interfaces;
using Gartavia.Installer.Core.State;
using Gartavia.Installer.Security;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Processes;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Gartavia.Installer
{
    /// <summary>
    /// Classe principal da Aplicação WPF do Instalador Gartavia.
    /// Configura o Host Genérico, Injeção de Dependência (DI) e o logger estruturado.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Null until OnStartup builds the host, which is why OnExit checks it before stopping and
        /// disposing it.
        /// </summary>
        private IHost? _host;
        /// <summary>
        /// Created before the host exists so that failures while parsing or building are still
        /// logged. The container hands out this same instance, so App and every service write to
        /// one logger.
        /// </summary>
        private IStructuredLogger? _logger;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 1. Logger inicial para capturar exceções imediatas
            _logger = new StructuredFileLogger();
            // The raw arguments are logged before parsing, so an input that parses badly is still
            // on record.
            _logger.Info($"Gartavia Installer iniciando... Argumentos: {string.Join(" ", e.Args)}");

            // 2. Configurar Tratamento de Exceções Globais da UI
            SetupGlobalExceptionHandling();

            // 3. Analisar Argumentos de Linha de Comando CLI
            var cliOptions = InstallerCliOptions.Parse(e.Args);

            // Parsing sits before the try so that cliOptions is in scope in the catch, which reads
            // IsSilent to decide whether to show a dialog.
            try
            {
                // 4. Configurar e Construir o Host genérico de DI
                _host = Host.CreateDefaultBuilder(e.Args)
                    .ConfigureServices((_, services) =>
                    {
                        // The builder context argument is ignored; every registration lives in
                        // ConfigureServices.
                        ConfigureServices(services);
                    })
                    .Build();

                // 5. Iniciar o Host
                await _host.StartAsync();

                // 6. Aplicar Opções CLI ao InstallationContext
                var installationContext = _host.Services.GetRequiredService<InstallationContext>();
                // InstallationContext is a singleton, so writing the CLI values into its Options
                // here means the window, view model and pipeline resolved below all see them.
                cliOptions.ApplyTo(installationContext.Options);

                // Help is tested before silent mode. With both /silent and the help switch, the
                // help box is shown and the process exits with 0 without installing.
                if (cliOptions.ShowHelp)
                {
                    _logger.Info("Modo de Ajuda invocado via CLI.");
                    var helpText = 
                        "Gartavia Installer - Sintaxe de Linha de Comando:" + Environment.NewLine + Environment.NewLine +
                        "  /silent            Executa a instalação em modo silencioso sem interface gráfica" + Environment.NewLine +
                        "  /dir=\"C:\\Path\"     Define o diretório de destino da instalação" + Environment.NewLine +
                        "  /package=\"C:\\...\"  Utiliza um arquivo .zip local (Modo Offline)" + Environment.NewLine +
                        "  /force             Força o encerramento de processos em execução" + Environment.NewLine +
                        "  /desktopshortcut=true|false  Habilita ou desabilita atalho na Área de Trabalho" + Environment.NewLine +
                        "  /startmenushortcut=true|false Habilita ou desabilita atalho no Menu Iniciar" + Environment.NewLine +
                        "  /norestart         Desativa qualquer solicitação de reinicialização";

                    MessageBox.Show(helpText, "Gartavia Installer - Ajuda", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Return after Shutdown so that neither the silent run nor the window starts.
                    Shutdown(0);
                    return;
                }

                // 7. Decidir o Modo de Execução
                if (cliOptions.IsSilent)
                {
                    _logger.Info("Modo silencioso ativado (/silent). Executando esteira de instalação sem interface gráfica...");
                    // No window is created on this path. RunSilentInstallationAsync ends the
                    // process itself with exit code 0 or 1.
                    await RunSilentInstallationAsync();
                }
                else
                {
                    // Obter janela principal via DI
                    var mainWindow = _host.Services.GetRequiredService<MainWindow>();
                    // The window is registered as a singleton, so this is the one instance the
                    // container will ever return.
                    mainWindow.Show();
                }
            }
            catch (Exception ex)
            {
                // Reached when building or starting the host, or resolving the context or window,
                // throws. The silent run catches its own failures.
                _logger?.Critical("Falha fatal na inicialização do instalador.", ex);
                
                // Unattended runs never block on a dialog, so the failure shows only in the log
                // and the exit code 1.
                if (!cliOptions.IsSilent)
                {
                    MessageBox.Show($"Ocorreu um erro crítico durante a inicialização do instalador:{Environment.NewLine}{ex.Message}",
                        "Gartavia Installer - Erro Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                
                Shutdown(1);
            }
        }

        /// <summary>
        /// Resolves the pipeline and runs it to completion, writing each progress report to the log
        /// instead of a UI. The process exit code is 0 on success and 1 on any exception.
        /// </summary>
        private async Task RunSilentInstallationAsync()
        {
            try
            {
                var pipeline = _host!.Services.GetRequiredService<Core.Pipeline.IInstallationPipeline>();
                
                // Progress<T> captures the current SynchronizationContext when it is created.
                // Because it is created on the UI thread here, the logging callbacks run through
                // the dispatcher rather than on pipeline threads.
                var progress = new Progress<Shared.Models.InstallationProgressReport>(report =>
                {
                    // F0 rounds the percentage to a whole number, so a report of 42.6 is logged as
                    // 43%.
                    _logger?.Info($"[SILENT PROGRESS {report.ProgressPercentage:F0}%] [{report.Phase}] {report.StatusTitle}: {report.StatusMessage}");
                });

                // Passing CancellationToken.None means a silent installation cannot be cancelled
                // from here.
                await pipeline.ExecuteAsync(progress, System.Threading.CancellationToken.None);
                
                _logger?.Info("Instalação em modo silencioso concluída com sucesso.");
                Shutdown(0);
            }
            catch (Exception ex)
            {
                // Only the message goes into the text; the full exception, including the stack, is
                // passed separately.
                _logger?.Critical($"Instalação silenciosa falhou com erro: {ex.Message}", ex);
                Shutdown(1);
            }
        }

        /// <summary>
        /// Every type is a singleton, so the window, view model and pipeline share one context, one
        /// state machine and one instance of each engine for the life of the host.
        /// </summary>
        private void ConfigureServices(IServiceCollection services)
        {
            // Logging
            services.AddSingleton<IStructuredLogger>(_ => _logger ?? new StructuredFileLogger());

            // State Management
            services.AddSingleton<InstallationContext>();
            services.AddSingleton<InstallerStateMachine>();

            // Foundation Engines
            services.AddSingleton<IRollbackEngine, RollbackEngine>();
            services.AddSingleton<ITempStorageManager, TempStorageManager>();
            services.AddSingleton<IHashValidator, HashValidator>();
            services.AddSingleton<ProcessLockDetector>();

            // Network & Archive Engines
            services.AddSingleton<Core.Network.IHttpDownloadClient, Core.Network.HttpDownloadClient>();
            services.AddSingleton<Core.Archive.IZipArchiveExtractor, Core.Archive.ZipArchiveExtractor>();

            // OS Environment & Execution Pipeline
            services.AddSingleton<Core.System.ISystemCheckEngine, Core.System.SystemCheckEngine>();
            services.AddSingleton<Core.System.IShortcutManager, Core.System.ShortcutManager>();
            services.AddSingleton<Core.System.IWindowsRegistryManager, Core.System.WindowsRegistryManager>();
            services.AddSingleton<Core.Pipeline.IInstallationPipeline, Core.Pipeline.InstallationPipeline>();

            // UI ViewModels
            services.AddSingleton<UI.ViewModels.MainViewModel>();

            // UI Windows
            services.AddSingleton<MainWindow>();
        }

        private void SetupGlobalExceptionHandling()
        {
            // Exceptions on the UI thread are logged and shown, then marked handled. The installer
            // keeps running instead of terminating.
            DispatcherUnhandledException += (sender, args) =>
            {
                _logger?.Critical("Exceção não tratada capturada no Dispatcher da UI.", args.Exception);
                MessageBox.Show($"Erro inesperado na interface:{Environment.NewLine}{args.Exception.Message}",
                    "Gartavia Installer - Erro de Execução", MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true;
            };

            // Handles exceptions from threads other than the UI thread. Here they are only logged,
            // because the process still ends. Thrown objects that are not Exception instances are
            // skipped.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                {
                    _logger?.Critical("Exceção fatal no AppDomain.", ex);
                }
            };

            // Marks a faulted task's unobserved exception as observed once it has been logged.
            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                _logger?.Error("Exceção não observada em Task assíncrona.", args.Exception);
                args.SetObserved();
            };
        }

        /// <summary>
        /// The host is stopped and disposed before the final log line, so shutdown of the services
        /// happens first.
        /// </summary>
        protected override async void OnExit(ExitEventArgs e)
        {
            if (_host != null)
            {
                await _host.StopAsync();
                _host.Dispose();
            }

            // ApplicationExitCode is the value passed to Shutdown, for example 1 after a failed
            // silent installation.
            _logger?.Info($"Gartavia Installer finalizado com ExitCode: {e.ApplicationExitCode}");
            base.OnExit(e);
        }
    }
}
