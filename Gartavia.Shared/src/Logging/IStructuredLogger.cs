using System;
using System.Runtime.CompilerServices;

namespace Gartavia.Shared.Logging;

/// <summary>
/// Representa níveis de severidade suportados pelo logger estruturado do Instalador Gartavia.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Informações ultra-detalhadas de diagnóstico técnico.
    /// </summary>
    Debug,

    /// <summary>
    /// Marcos operacionais e transições de estado da instalação.
    /// </summary>
    Info,

    /// <summary>
    /// Condições degradadas, retentativas em curso ou ausência de componentes opcionais.
    /// </summary>
    Warning,

    /// <summary>
    /// Falhas operacionais graves que impedem a conclusão de tarefas específicas.
    /// </summary>
    Error,

    /// <summary>
    /// Falhas catastróficas que necessitam de aborto imediato e rollback automático.
    /// </summary>
    Critical
}

/// <summary>
/// Contrato do logger estruturado thread-safe para pipelines de instalação.
/// Suporta captura automática de caller info para rastreabilidade total.
/// </summary>
public interface IStructuredLogger
{
    /// <summary>
    /// Gets the caminho absoluto do arquivo de log de sessão ativo no disco.
    /// </summary>
    string LogFilePath { get; }

    /// <summary>
    /// Regista um evento estruturado no log de forma thread-safe com autoflush imediato.
    /// </summary>
    /// <param name="level">Severidade do evento.</param>
    /// <param name="message">Mensagem descritiva do evento.</param>
    /// <param name="exception">Exceção capturada opcional.</param>
    /// <param name="memberName">Nome do método chamador (CallerMemberName).</param>
    /// <param name="filePath">Caminho do arquivo fonte do chamador (CallerFilePath).</param>
    /// <param name="lineNumber">Linha do arquivo fonte onde a chamada ocorreu (CallerLineNumber).</param>
    void Log(LogLevel level, string message, Exception? exception = null,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);

    /// <summary>
    /// Atalho para registrar mensagem de nível <see cref="LogLevel.Debug"/>.
    /// </summary>
    void Debug(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0);

    /// <summary>
    /// Atalho para registrar mensagem de nível <see cref="LogLevel.Info"/>.
    /// </summary>
    void Info(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0);

    /// <summary>
    /// Atalho para registrar mensagem de nível <see cref="LogLevel.Warning"/>.
    /// </summary>
    void Warning(string message, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0);

    /// <summary>
    /// Atalho para registrar mensagem de nível <see cref="LogLevel.Error"/>.
    /// </summary>
    void Error(string message, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0);

    /// <summary>
    /// Atalho para registrar mensagem de nível <see cref="LogLevel.Critical"/>.
    /// </summary>
    void Critical(string message, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0);
}
