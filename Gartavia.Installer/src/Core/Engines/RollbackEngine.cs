using Gartavia.Installer.Core.Engines.Interfaces;
using Gartavia.Shared.Logging;

namespace Gartavia.Installer.Core.Engines;

/// <summary>
/// Motor de rollback compensatório: guarda as ações de desfazimento registradas pela instalação
/// e as executa da mais recente para a mais antiga.
/// </summary>
public sealed class RollbackEngine : IRollbackEngine
{
    private readonly IStructuredLogger _logger;
    private readonly List<(Func<Task> Action, string Description)> _actions = [];
    private readonly object _lock = new();

    public RollbackEngine(IStructuredLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc/>
    public int RegisteredActionsCount
    {
        get
        {
            lock (_lock)
            {
                return _actions.Count;
            }
        }
    }

    /// <inheritdoc/>
    public void RegisterAction(Func<Task> rollbackAction, string description)
    {
        ArgumentNullException.ThrowIfNull(rollbackAction);

        lock (_lock)
        {
            _actions.Add((rollbackAction, description));
        }
    }

    /// <inheritdoc/>
    public async Task ExecuteRollbackAsync(CancellationToken cancellationToken = default)
    {
        List<(Func<Task> Action, string Description)> pending;
        lock (_lock)
        {
            // Newest first: a file is removed before the folder that holds it.
            pending = Enumerable.Reverse(_actions).ToList();
            _actions.Clear();
        }

        _logger.Warning($"[ROLLBACK] Executando {pending.Count} ação(ões) de reversão...");
        foreach (var (action, description) in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await action();
                _logger.Info($"[ROLLBACK] {description}");
            }
            catch (Exception ex)
            {
                // One failed action never stops the others.
                _logger.Error($"[ROLLBACK] Falha ao executar: {description}", ex);
            }
        }

        _logger.Info("[ROLLBACK] Reversão concluída.");
    }

    /// <inheritdoc/>
    public void Clear()
    {
        lock (_lock)
        {
            _actions.Clear();
        }
    }
}
