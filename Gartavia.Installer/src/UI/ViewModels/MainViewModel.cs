/*
 * Drives the installer wizard screen from the state machine's current step. Each StepChanged event
 * swaps in the matching step view and restarts a per-step countdown that holds Next disabled. On
 * the system-check step it also runs the check engine and publishes the results as bindable
 * properties. UpdateNavigationState recomputes button availability, labels and the step indicator
 * from the state machine and the countdown, and most changes route through it. Option properties
 * write straight into the shared InstallationContext. Next on Summary advances to Installing and
 * runs the pipeline with a token that Cancel can signal; Next on Complete optionally launches the
 * installed app and raises RequestClose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Gartavia.Installer.Core.State;
using Gartavia.Installer.Core.Pipeline;
using Gartavia.Installer.Core.System;
using Gartavia.Installer.UI.Views.Steps;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Models;
using Gartavia.Shared.Utilities;

namespace Gartavia.Installer.UI.ViewModels
{
    /// <summary>
    /// Main view model coordinating the multi-step installation wizard state machine.
    /// </summary>
    public sealed class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Owns the current step; this class calls its navigation methods and listens to
        /// StepChanged instead of keeping its own step value.
        /// </summary>
        private readonly InstallerStateMachine _stateMachine;
        private readonly InstallationContext _context;
        private readonly IStructuredLogger _logger;
        /// <summary>
        /// Holds one of the step view instances created in the constructor; views are reused, so
        /// their content survives moving back and forward.
        /// </summary>
        private UserControl _currentStepView;
        private string _nextButtonText = "Avançar";
        /// <summary>
        /// Matches what UpdateNavigationState produces for the Welcome step; the constructor
        /// recomputes it anyway.
        /// </summary>
        private string _stepIndicatorText = "Etapa 1 de 6 · Início";
        private bool _canGoBack;
        private bool _canGoNext = true;
        private bool _isFooterVisible = true;
        private bool _isBusy;
        
        /// <summary>
        /// True only while RunSystemCheckAsync is awaiting the engine or mapping its result.
        /// </summary>
        private bool _isSystemCheckRunning;
        /// <summary>
        /// Check rows start with positive defaults and are overwritten only when
        /// RunSystemCheckAsync runs; without an engine these defaults stay on screen.
        /// </summary>
        private bool _isSystemCheckPassed = true;
        private string? _systemCheckWarning;

        private string _osCheckStatus = "Compatível";
        private string _osCheckDetails = "Windows 10/11 x64 detectado";
        private bool _osCheckValid = true;

        private string _internetCheckStatus = "Online";
        private string _internetCheckDetails = "Acesso disponível aos servidores de pacotes .zip";
        private bool _internetCheckValid = true;

        private string _diskSpaceCheckStatus = "Suficiente";
        private string _diskSpaceCheckDetails = "Espaço em disco validado para instalação";
        private bool _diskSpaceCheckValid = true;

        private string _permissionsCheckStatus = "Autorizado";
        private string _permissionsCheckDetails = "Permissões de gravação confirmadas";
        private bool _permissionsCheckValid = true;

        private readonly WelcomeStepView _welcomeView;
        private readonly SystemCheckStepView _systemCheckView;
        private readonly LocationStepView _locationView;
        private readonly ComponentsStepView _componentsView;
        private readonly ShortcutsStepView _shortcutsView;
        private readonly SummaryStepView _summaryView;
        private readonly ProgressStepView _progressView;
        private readonly CompleteStepView _completeView;
        private readonly ErrorStepView _errorView;

        /// <summary>
        /// Optional: when null, the Installing step completes after a short delay instead of
        /// running a pipeline.
        /// </summary>
        private readonly IInstallationPipeline? _pipeline;
        private readonly ISystemCheckEngine? _systemCheckEngine;
        /// <summary>
        /// Seconds the Next button stays locked after entering a step; zero or negative turns the
        /// countdown off.
        /// </summary>
        private readonly int _stepCountdownDuration;
        /// <summary>
        /// Replaced on every step entry; only the most recent timer is kept and stopped.
        /// </summary>
        private DispatcherTimer? _stepCountdownTimer;
        private int _countdownSecondsRemaining;
        /// <summary>
        /// Created for each installation run so CancelCommand can signal it; null until the first
        /// run starts.
        /// </summary>
        private System.Threading.CancellationTokenSource? _installationCts;

        /// <summary>
        /// Raised when the window should close: after finishing on Complete or after Cancel.
        /// </summary>
        public event Action? RequestClose;

        public bool IsBusy
        {
            get => _isBusy;
            // Busy feeds the command predicates, so navigation is recomputed only when the value
            // actually changes.
            private set { if (SetProperty(ref _isBusy, value)) UpdateNavigationState(); }
        }

        public UserControl CurrentStepView
        {
            get => _currentStepView;
            private set => SetProperty(ref _currentStepView, value);
        }

        public string NextButtonText
        {
            get => _nextButtonText;
            private set => SetProperty(ref _nextButtonText, value);
        }

        public string StepIndicatorText
        {
            get => _stepIndicatorText;
            private set => SetProperty(ref _stepIndicatorText, value);
        }

        /// <summary>
        /// Cancel and Back are hidden during installation and on the final screen; both are
        /// computed, so UpdateNavigationState raises their notifications explicitly.
        /// </summary>
        public bool IsCancelVisible => CurrentStep != InstallerStep.Complete && CurrentStep != InstallerStep.Installing;
        public bool IsBackVisible => CurrentStep != InstallerStep.Complete && CurrentStep != InstallerStep.Installing;

        public bool CanGoBack
        {
            get => _canGoBack;
            private set => SetProperty(ref _canGoBack, value);
        }

        public bool CanGoNext
        {
            get => _canGoNext;
            private set => SetProperty(ref _canGoNext, value);
        }

        public bool IsFooterVisible
        {
            get => _isFooterVisible;
            private set => SetProperty(ref _isFooterVisible, value);
        }

        /// <summary>
        /// Passthrough to the state machine; UpdateViewForStep raises its notification because the
        /// value changes outside this class.
        /// </summary>
        public InstallerStep CurrentStep => _stateMachine.CurrentStep;

        public bool IsSystemCheckRunning
        {
            get => _isSystemCheckRunning;
            private set => SetProperty(ref _isSystemCheckRunning, value);
        }

        public bool IsSystemCheckPassed
        {
            get => _isSystemCheckPassed;
            private set => SetProperty(ref _isSystemCheckPassed, value);
        }

        public string OsCheckStatus { get => _osCheckStatus; private set => SetProperty(ref _osCheckStatus, value); }
        public string OsCheckDetails { get => _osCheckDetails; private set => SetProperty(ref _osCheckDetails, value); }
        public bool OsCheckValid { get => _osCheckValid; private set => SetProperty(ref _osCheckValid, value); }

        public string InternetCheckStatus { get => _internetCheckStatus; private set => SetProperty(ref _internetCheckStatus, value); }
        public string InternetCheckDetails { get => _internetCheckDetails; private set => SetProperty(ref _internetCheckDetails, value); }
        public bool InternetCheckValid { get => _internetCheckValid; private set => SetProperty(ref _internetCheckValid, value); }

        public string DiskSpaceCheckStatus { get => _diskSpaceCheckStatus; private set => SetProperty(ref _diskSpaceCheckStatus, value); }
        public string DiskSpaceCheckDetails { get => _diskSpaceCheckDetails; private set => SetProperty(ref _diskSpaceCheckDetails, value); }
        public bool DiskSpaceCheckValid { get => _diskSpaceCheckValid; private set => SetProperty(ref _diskSpaceCheckValid, value); }

        public string PermissionsCheckStatus { get => _permissionsCheckStatus; private set => SetProperty(ref _permissionsCheckStatus, value); }
        public string PermissionsCheckDetails { get => _permissionsCheckDetails; private set => SetProperty(ref _permissionsCheckDetails, value); }
        public bool PermissionsCheckValid { get => _permissionsCheckValid; private set => SetProperty(ref _permissionsCheckValid, value); }
        /// <summary>
        /// Carries the engine's failure reason, or an error text when the check itself threw; null
        /// when the engine reported none.
        /// </summary>
        public string? SystemCheckWarning { get => _systemCheckWarning; private set => SetProperty(ref _systemCheckWarning, value); }

        public MainViewModel(
            InstallerStateMachine stateMachine, 
            InstallationContext context, 
            IStructuredLogger logger,
            IInstallationPipeline? pipeline = null,
            ISystemCheckEngine? systemCheckEngine = null,
            int stepCountdownDuration = 2)
        {
            _stateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _pipeline = pipeline;
            _systemCheckEngine = systemCheckEngine;
            _stepCountdownDuration = stepCountdownDuration;

            // Initialize step views
            _welcomeView = new WelcomeStepView { DataContext = this };
            _systemCheckView = new SystemCheckStepView { DataContext = this };
            _locationView = new LocationStepView { DataContext = this };
            _componentsView = new ComponentsStepView { DataContext = this };
            _shortcutsView = new ShortcutsStepView { DataContext = this };
            _summaryView = new SummaryStepView { DataContext = this };
            _progressView = new ProgressStepView { DataContext = this };
            _completeView = new CompleteStepView { DataContext = this };
            // The error view alone receives the state machine and logger directly, in addition to
            // this DataContext.
            _errorView = new ErrorStepView(_stateMachine, _logger) { DataContext = this };

            _currentStepView = _welcomeView;

            // Predicates combine navigation flags with IsBusy; Cancel stays enabled while busy
            // only if the context reports an active installation, so it can abort the pipeline.
            NextCommand = new AsyncRelayCommand(OnNextAsync, () => CanGoNext && !IsBusy, _logger);
            BackCommand = new AsyncRelayCommand(OnBackAsync, () => CanGoBack && !IsBusy, _logger);
            CancelCommand = new AsyncRelayCommand(OnCancelAsync, () => !IsBusy || _context.IsInstallationActive, _logger);

            // Subscribed after views and commands exist, because the handler swaps views and
            // recomputes command state.
            _stateMachine.StepChanged += OnStepChanged;
            UpdateNavigationState();
            // Starts the countdown for the initial step, for which no StepChanged event fires.
            StartStepCountdown();
        }

        private void StartStepCountdown()
        {
            // The previous step's timer is stopped first so two timers never decrement the same
            // counter.
            _stepCountdownTimer?.Stop();
            
            // Skipped on Installing, Complete and Error and when the duration is zero or negative;
            // the counter is zeroed so it cannot hold Next back.
            if (_stepCountdownDuration <= 0 || CurrentStep == InstallerStep.Installing || CurrentStep == InstallerStep.Complete || CurrentStep == InstallerStep.Error)
            {
                CountdownSecondsRemaining = 0;
                UpdateNavigationState();
                return;
            }

            CountdownSecondsRemaining = _stepCountdownDuration;
            UpdateNavigationState();

            // Example with the default duration of 2: the button reads "Avançar (2s)", after one
            // tick "Avançar (1s)", and on the second tick the counter reaches 0, the timer stops
            // and Next becomes available with the plain label. DispatcherTimer ticks run on the UI
            // thread, so properties are set directly.
            _stepCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _stepCountdownTimer.Tick += (s, e) =>
            {
                CountdownSecondsRemaining--;
                // The clamp to zero keeps the counter from going negative if a tick arrives after
                // reaching zero.
                if (CountdownSecondsRemaining <= 0)
                {
                    _stepCountdownTimer.Stop();
                    CountdownSecondsRemaining = 0;
                }
                UpdateNavigationState();
            };
            _stepCountdownTimer.Start();
        }

        /// <summary>
        /// Runs on every step change, forward or back, so the countdown restarts each time a step
        /// is entered and the system check reruns each time its step is shown.
        /// </summary>
        private void OnStepChanged(object? sender, StepChangedEventArgs e)
        {
            UpdateViewForStep(e.CurrentStep);
            StartStepCountdown();

            if (e.CurrentStep == InstallerStep.SystemCheck && _systemCheckEngine != null)
            {
                // Not awaited, so the handler returns immediately; RunSystemCheckAsync handles
                // failures of the check in its own catch block.
                _ = RunSystemCheckAsync();
            }
        }

        public async Task RunSystemCheckAsync()
        {
            if (_systemCheckEngine == null) 
                return;

            try
            {
                IsSystemCheckRunning = true;
                
                string targetDir = _context.Options.TargetDirectory;
                // Package sizes of zero or less fall back to fixed estimates: 350 MiB for the
                // download (350 × 1024 × 1024 = 367,001,600 bytes) and 1200 MiB for the extracted
                // files.
                long requiredCompressed = _context.RemoteMetadata.Package.CompressedSizeBytes > 0 
                    ? _context.RemoteMetadata.Package.CompressedSizeBytes 
                    : 350L * 1024 * 1024;
                long requiredUncompressed = _context.RemoteMetadata.Package.UncompressedSizeBytes > 0 
                    ? _context.RemoteMetadata.Package.UncompressedSizeBytes 
                    : 1200L * 1024 * 1024;

                var result = await _systemCheckEngine.PerformCheckAsync(
                    targetDir,
                    requiredCompressed, 
                    requiredUncompressed);

                // 1. OS Check
                OsCheckStatus = "Compatível";
                // The OS row is always marked valid; only the operating system's bitness is read.
                OsCheckDetails = $"Windows {(Environment.Is64BitOperatingSystem ? "x64" : "x86")} detectado";
                OsCheckValid = true;

                // 2. Internet Check
                InternetCheckStatus = result.IsInternetAvailable ? "Online" : "Offline (Modo Local)";
                InternetCheckDetails = result.IsInternetAvailable 
                    ? "Acesso disponível aos servidores de pacotes .zip" 
                    : "Sem internet detectada. Pacote local será necessário.";
                // Being offline marks only the internet row; it does not affect
                // IsSystemCheckPassed.
                InternetCheckValid = result.IsInternetAvailable;

                // 3. Disk Space Check
                DiskSpaceCheckStatus = result.HasSufficientDiskSpace ? "Suficiente" : "Insuficiente";
                // Sizes shown come from the engine's result, not from the values passed in, so the
                // row shows what the engine compared.
                string reqStr = ByteSizeFormatter.FormatBytes(result.RequiredTargetSpaceBytes);
                string availStr = ByteSizeFormatter.FormatBytes(result.AvailableTargetSpaceBytes);
                DiskSpaceCheckDetails = $"Necessário: {reqStr} · Disponível: {availStr}";
                DiskSpaceCheckValid = result.HasSufficientDiskSpace;

                // 4. Write Permissions Check
                PermissionsCheckStatus = result.HasAdministratorPrivileges ? "Administrador" : "Usuário Padrão";
                PermissionsCheckDetails = result.HasAdministratorPrivileges 
                    ? "Permissões de gravação e UAC confirmadas" 
                    : "Permissões no diretório do usuário confirmadas";
                // Marked valid with and without administrator rights; only the status text
                // differs.
                PermissionsCheckValid = true;

                // Checagens finais
                IsSystemCheckPassed = result.HasSufficientDiskSpace;
                SystemCheckWarning = result.FailureReason;
            }
            catch (Exception ex)
            {
                // A check that could not run is not reported as passed: the internet and disk
                // rows show it as not verified.
                _logger.Error("Erro ao executar verificação assíncrona do sistema.", ex);
                InternetCheckStatus = DiskSpaceCheckStatus = "Não verificado";
                InternetCheckValid = DiskSpaceCheckValid = false;
                IsSystemCheckPassed = false;
                SystemCheckWarning = $"Não foi possível verificar o sistema: {ex.Message}";
            }
            finally
            {
                IsSystemCheckRunning = false;
                // Navigation is recomputed once the check ends, whether it succeeded or threw.
                UpdateNavigationState();
            }
        }

        private void UpdateViewForStep(InstallerStep step)
        {
            // Any step not listed falls back to the welcome view.
            CurrentStepView = step switch
            {
                InstallerStep.Welcome => _welcomeView,
                InstallerStep.SystemCheck => _systemCheckView,
                InstallerStep.Location => _locationView,
                InstallerStep.Components => _componentsView,
                InstallerStep.Shortcuts => _shortcutsView,
                InstallerStep.Summary => _summaryView,
                InstallerStep.Installing => _progressView,
                InstallerStep.Complete => _completeView,
                InstallerStep.Error => _errorView,
                _ => _welcomeView
            };
            
            OnPropertyChanged(nameof(CurrentStep));
            // ErrorMessage reads the context, which raises nothing here, so a step change,
            // including entering Error, is when bindings refresh it.
            OnPropertyChanged(nameof(ErrorMessage));
        }

        public void UpdateProgressReport(InstallationProgressReport report)
        {
            // Called from the Progress callback created in StartInstallationPipelineAsync.
            _progressView.UpdateProgress(report);
        }

        private void UpdateNavigationState()
        {
            // Back comes straight from the state machine; Next also requires the countdown to have
            // finished.
            CanGoBack = _stateMachine.CanGoBack();
            bool stateCanNext = _stateMachine.CanGoNext();
            CanGoNext = stateCanNext && _countdownSecondsRemaining <= 0;

            // Labels dinâmicos
            string nextLabel = _stateMachine.CurrentStep switch
            {
                InstallerStep.Summary => "Instalar",
                InstallerStep.Complete => "Finalizar",
                _ => "Avançar"
            };
            
            // Example: on Summary with 1 second left the label is "Instalar (1s)"; on Complete no
            // seconds are ever appended.
            if (CountdownSecondsRemaining > 0 && _stateMachine.CurrentStep != InstallerStep.Complete)
            {
                NextButtonText = $"{nextLabel} ({CountdownSecondsRemaining}s)";
            }
            else
            {
                NextButtonText = nextLabel;
            }

            // Ordem das etapas
            StepIndicatorText = _stateMachine.CurrentStep switch
            {
                InstallerStep.Welcome => "Etapa 1 de 6 · Início",
                InstallerStep.SystemCheck => "Etapa 2 de 6 · Verificação",
                InstallerStep.Location => "Etapa 3 de 6 · Diretório",
                InstallerStep.Components => "Etapa 4 de 6 · Componentes",
                InstallerStep.Shortcuts => "Etapa 5 de 6 · Atalhos",
                InstallerStep.Summary => "Etapa 6 de 6 · Resumo",
                InstallerStep.Installing => "Instalação em Andamento...",
                InstallerStep.Complete => "Instalação Concluída",
                InstallerStep.Error => "Falha na Instalação",
                _ => string.Empty
            };

            // The footer is hidden only on the Error step.
            IsFooterVisible = _stateMachine.CurrentStep != InstallerStep.Error;

            // The computed visibility flags need explicit notifications, and the requery that
            // follows makes WPF reevaluate command predicates that read CanGoNext, CanGoBack and
            // IsBusy, which it does not observe.
            OnPropertyChanged(nameof(IsCancelVisible));
            OnPropertyChanged(nameof(IsBackVisible));

            // Forçar reavaliação do estado dos comandos assíncronos na UI
            (NextCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (BackCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (CancelCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }

        public string TargetDirectory
        {
            get => _context.Options.TargetDirectory;
            set
            {
                // Assigning the same path does nothing; a new path is written into the shared
                // options and navigation is recomputed.
                if (_context.Options.TargetDirectory != value)
                {
                    _context.Options.TargetDirectory = value;
                    OnPropertyChanged();
                    UpdateNavigationState();
                }
            }
        }

        public bool CreateDesktopShortcut
        {
            // Shortcut and launch options live only in the context and do not trigger a navigation
            // recompute.
            get => _context.Options.CreateDesktopShortcut;
            set
            {
                if (_context.Options.CreateDesktopShortcut != value)
                {
                    _context.Options.CreateDesktopShortcut = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool CreateStartMenuShortcut
        {
            get => _context.Options.CreateStartMenuShortcut;
            set
            {
                if (_context.Options.CreateStartMenuShortcut != value)
                {
                    _context.Options.CreateStartMenuShortcut = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool LaunchAfterInstall
        {
            get => _context.Options.LaunchAfterInstall;
            set
            {
                if (_context.Options.LaunchAfterInstall != value)
                {
                    _context.Options.LaunchAfterInstall = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Not backed by a field; bindings see new values only through the notification raised in
        /// UpdateViewForStep.
        /// </summary>
        public string? ErrorMessage => _context.ErrorMessage;

        public int CountdownSecondsRemaining
        {
            get => _countdownSecondsRemaining;
            private set
            {
                // IsCountdownActive derives from this counter, so its notification accompanies
                // every change.
                if (SetProperty(ref _countdownSecondsRemaining, value))
                {
                    OnPropertyChanged(nameof(IsCountdownActive));
                }
            }
        }

        public bool IsCountdownActive => _countdownSecondsRemaining > 0;

        public ICommand NextCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand CancelCommand { get; }

        private async Task OnNextAsync()
        {
            // Next on Complete acts as Finish: optionally launch the installed app, then request
            // closing without moving the state machine.
            if (_stateMachine.CurrentStep == InstallerStep.Complete)
            {
                // Passo de finalização da tela de conclusão
                if (_context.Options.LaunchAfterInstall)
                {
                    TryLaunchApplication();
                }
                
                _logger.Info("Instalador finalizado pelo usuário na tela de conclusão.");
                RequestClose?.Invoke();
                return;
            }

            if (_stateMachine.CurrentStep == InstallerStep.Summary)
            {
                _logger.Info("Iniciando esteira de instalação a partir da confirmação do usuário.");
                // Moves to Installing first so the progress view is shown before the pipeline
                // starts; the command stays executing until the pipeline returns.
                _stateMachine.MoveNext(); // Move para Installing
                await StartInstallationPipelineAsync();
                return;
            }

            // Every other step simply advances; the state machine decides the target.
            _stateMachine.MoveNext();
        }

        /// <summary>
        /// Tenta localizar e iniciar o executável da aplicação instalada.
        /// </summary>
        private void TryLaunchApplication()
        {
            try
            {
                string targetDir = _context.Options.TargetDirectory;
                // A missing target directory skips launching without logging.
                if (Directory.Exists(targetDir))
                {
                    // Procurar executáveis comuns
                    string? exePath = new[] 
                    { 
                        "Inicializador.exe", 
                        "Gartavia.exe", 
                        "Gartavia_Launcher.exe", 
                        "Launcher.exe" 
                    }.Select(n => Path.Combine(targetDir, n))
                     .FirstOrDefault(File.Exists);

                    // Known names are tried in order first; if none exists, the first top-level
                    // .exe other than the two uninstaller names is taken, in file system
                    // enumeration order.
                    if (exePath is null)
                    {
                        // Procurar qualquer outro EXE que não seja o instalador/desinstalador
                        exePath = Directory.EnumerateFiles(targetDir, "*.exe", SearchOption.TopDirectoryOnly)
                            .FirstOrDefault(f => 
                                !Path.GetFileName(f).Equals("uninstaller.exe", StringComparison.OrdinalIgnoreCase) &&
                                !Path.GetFileName(f).Equals("Gartavia.Uninstaller.exe", StringComparison.OrdinalIgnoreCase));
                    }

                    if (exePath != null)
                    {
                        _logger.Info($"[LAUNCH] Iniciando aplicativo principal instalado: '{exePath}'");
                        // Started through the shell with the install folder as working directory.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = exePath,
                            WorkingDirectory = targetDir,
                            UseShellExecute = true
                        });
                    }
                    else
                    {
                        _logger.Warning($"Nenhum executável principal encontrado em '{targetDir}' para iniciar.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Launch failures are logged and swallowed, so the close request still follows.
                _logger.Error($"Falha ao iniciar aplicação pós-instalação: {ex.Message}", ex);
            }
        }
        private async Task StartInstallationPipelineAsync()
        {
            // A new source for each run; CancelCommand signals this token.
            _installationCts = new System.Threading.CancellationTokenSource();
            // Progress<T> captures the synchronization context current at construction, here the
            // UI thread running the command, so reports are delivered there.
            var progress = new Progress<InstallationProgressReport>(report =>
            {
                UpdateProgressReport(report);
            });

            if (_pipeline != null)
            {
                try
                {
                    IsBusy = true;
                    // Whether the pipeline returns, throws or is cancelled, this method only logs
                    // and clears IsBusy; it does not move the state machine itself.
                    await _pipeline.ExecuteAsync(progress, _installationCts.Token);
                }
                catch (OperationCanceledException)
                {
                    _logger.Warning("Operação cancelada pelo usuário durante a instalação.");
                }
                catch (Exception ex)
                {
                    _logger.Error("Erro reportado durante a execução da esteira pelo pipeline.", ex);
                }
                finally
                {
                    IsBusy = false;
                }
            }
            else
            {
                // Fallback para UI se pipeline não estiver injetado (Design/Tests)
                await Task.Delay(500);
                // Without a pipeline the step completes after a 500 ms delay by jumping straight
                // to Complete.
                _stateMachine.MoveToComplete();
            }
        }

        private Task OnBackAsync()
        {
            // Returns a completed task because AsyncRelayCommand expects a Task-returning
            // delegate.
            _stateMachine.MoveBack();
            return Task.CompletedTask;
        }

        private async Task OnCancelAsync()
        {
            // The countdown timer is stopped first so it cannot tick after the close request.
            _stepCountdownTimer?.Stop();
            if (_context.IsInstallationActive)
            {
                // Cancellation is signalled only while the context reports an active installation;
                // the fixed 200 ms wait gives the pipeline time to react before closing.
                _installationCts?.Cancel();
                await Task.Delay(200); // Aguarda desmontagem segura no pipeline
            }
            RequestClose?.Invoke();
        }
    }
}
