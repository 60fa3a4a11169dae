using System;
using Gartavia.Shared.Logging;

namespace Gartavia.Installer.Core.State
{
    /// <summary>
    /// Argumentos passados no evento de mudança de passo.
    /// </summary>
    public sealed class StepChangedEventArgs : EventArgs
    {
        public InstallerStep PreviousStep { get; }
        public InstallerStep CurrentStep { get; }

        public StepChangedEventArgs(InstallerStep previousStep, InstallerStep currentStep)
        {
            PreviousStep = previousStep;
            CurrentStep = currentStep;
        }
    }

    /// <summary>
    /// Máquina de estados do instalador, responsável pelo avanço sequencial determinístico e claro
    /// das etapas de onboarding, configuração e execução do instalador.
    /// </summary>
    public sealed class InstallerStateMachine
    {
        private readonly IStructuredLogger _logger;
        private readonly object _syncLock = new();

        public InstallerStep CurrentStep { get; private set; }
        public InstallationContext Context { get; }

        /// <summary>
        /// Evento disparado quando a máquina de estados transita para um novo passo.
        /// </summary>
        public event EventHandler<StepChangedEventArgs> StepChanged;

        public InstallerStateMachine(InstallationContext context, IStructuredLogger logger)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Indica se o utilizador pode avançar para o passo seguinte a partir do passo atual.
        /// </summary>
        public bool CanGoNext()
        {
            lock (_syncLock)
            {
                // Only Location and Components depend on user input: an empty or whitespace target
                // directory, or no selected components, blocks the move forward.
                return CurrentStep switch
                {
                    InstallerStep.Welcome => true,
                    InstallerStep.SystemCheck => true,
                    InstallerStep.Location => !string.IsNullOrWhiteSpace(Context.Options.TargetDirectory),
                    InstallerStep.Components => Context.Options.SelectedComponents.Count > 0,
                    InstallerStep.Shortcuts => true,
                    InstallerStep.Summary => true,
                    InstallerStep.Installing => false, // Não permite avanço manual enquanto está a instalar
                    InstallerStep.Complete => true,
                    InstallerStep.Error => false,
                    _ => false
                };
            }
        }

        /// <summary>
        /// Indica se o utilizador pode retroceder para o passo anterior a partir do passo atual.
        /// </summary>
        public bool CanGoBack()
        {
            lock (_syncLock)
            {
                // Going back is only possible during configuration; once Installing starts, the
                // wizard can only move forward to Complete or Error.
                return CurrentStep switch
                {
                    InstallerStep.Welcome => false,
                    InstallerStep.SystemCheck => true,
                    InstallerStep.Location => true,
                    InstallerStep.Components => true,
                    InstallerStep.Shortcuts => true,
                    InstallerStep.Summary => true,
                    InstallerStep.Installing => false,
                    InstallerStep.Complete => false,
                    InstallerStep.Error => false,
                    _ => false
                };
            }
        }

        /// <summary>
        /// Move para o passo seguinte caso as condições de transição sejam cumpridas.
        /// </summary>
        /// <returns>True se a transição foi executada; false caso negado por regras de validação.</returns>
        public bool MoveNext()
        {
            lock (_syncLock)
            {
                // CanGoNext takes the same lock again; C# locks are re-entrant on the same thread,
                // so this does not deadlock.
                if (!CanGoNext())
                {
                    _logger.Warning($"Tentativa de avanço inválida a partir do estado: {CurrentStep}");
                    return false;
                }

                // Steps with no next step keep the current one; TransitionTo then does nothing.
                var nextStep = CurrentStep switch
                {
                    InstallerStep.Welcome => InstallerStep.SystemCheck,
                    InstallerStep.SystemCheck => InstallerStep.Location,
                    InstallerStep.Location => InstallerStep.Components,
                    InstallerStep.Components => InstallerStep.Shortcuts,
                    InstallerStep.Shortcuts => InstallerStep.Summary,
                    InstallerStep.Summary => InstallerStep.Installing,
                    _ => CurrentStep
                };

                TransitionTo(nextStep);
                return true;
            }
        }

        /// <summary>
        /// Move para o passo anterior caso as condições o permitam.
        /// </summary>
        /// <returns>True se o retrocesso foi bem-sucedido; false caso negado.</returns>
        public bool MoveBack()
        {
            lock (_syncLock)
            {
                if (!CanGoBack())
                {
                    _logger.Warning($"Tentativa de retrocesso inválida a partir do estado: {CurrentStep}");
                    return false;
                }

                var nextStep = CurrentStep switch
                {
                    InstallerStep.SystemCheck => InstallerStep.Welcome,
                    InstallerStep.Location => InstallerStep.SystemCheck,
                    InstallerStep.Components => InstallerStep.Location,
                    InstallerStep.Shortcuts => InstallerStep.Components,
                    InstallerStep.Summary => InstallerStep.Shortcuts,
                    _ => CurrentStep
                };

                TransitionTo(nextStep);
                return true;
            }
        }

        /// <summary>
        /// Move forçadamente para o estado de sucesso finalizado.
        /// </summary>
        public void MoveToComplete()
        {
            lock (_syncLock)
            {
                _logger.Info("Instalação concluída com êxito. Transicionando para Complete.");
                TransitionTo(InstallerStep.Complete);
            }
        }

        /// <summary>
        /// Move forçadamente para o estado de falha capturando o erro.
        /// </summary>
        public void MoveToError(string errorMessage, Exception exception = null)
        {
            lock (_syncLock)
            {
                // Error details are stored before the transition so StepChanged handlers can read
                // them from Context.
                Context.ErrorMessage = errorMessage;
                Context.FatalException = exception;
                _logger.Error($"Instalação interrompida com erro: {errorMessage}", exception);
                TransitionTo(InstallerStep.Error);
            }
        }

        /// <summary>
        /// Reseta a máquina de estados para o passo inicial de boas-vindas.
        /// </summary>
        public void ResetToWelcome()
        {
            lock (_syncLock)
            {
                _logger.Info("Reiniciando máquina de estados para Welcome.");
                // The error fields are cleared so a new attempt does not show the message from the
                // failed one.
                Context.ErrorMessage = null;
                Context.FatalException = null;
                TransitionTo(InstallerStep.Welcome);
            }
        }

        private void TransitionTo(InstallerStep nextStep)
        {
            // Moving to the step the machine is already on raises no event, so handlers never see
            // PreviousStep equal to CurrentStep.
            if (CurrentStep == nextStep)
            {
                return;
            }

            var previousStep = CurrentStep;
            CurrentStep = nextStep;

            _logger.Info($"[MÁQUINA DE ESTADOS] Transição: {previousStep} -> {nextStep}");
            // The event is raised while the lock is held; a handler that waits on another thread
            // that calls into this machine can deadlock.
            StepChanged?.Invoke(this, new StepChangedEventArgs(previousStep, nextStep));
        }
    }
}
