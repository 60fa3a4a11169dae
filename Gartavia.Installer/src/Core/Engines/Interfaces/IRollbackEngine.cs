namespace Gartavia.Installer.Core.Engines.Interfaces;

/// <summary>
/// Interface do motor de recuperação e limpeza (rollback) em caso de falha.
/// </summary>
public interface IRollbackEngine
{
    /// <summary>
    /// Registra uma ação de desfazimento a ser executada caso o pipeline falhe.
    /// </summary>
    void RegisterAction(Func<Task> rollbackAction, string description);

    /// <summary>
    /// Executa as ações de rollback registradas.
    /// </summary>
    Task ExecuteRollbackAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Número de ações de rollback pendentes.
    /// </summary>
    int RegisteredActionsCount { get; }

    /// <summary>
    /// Limpa todas as ações registradas.
    /// </summary>
    void Clear();
}
