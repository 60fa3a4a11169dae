using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Gartavia.Shared.Logging;

/// <summary>
/// Implementação do logger estruturado em arquivo, thread-safe via lock exclusivo,
/// com fallback para LocalApplicationData quando ProgramData não permite escrita,
/// autoflush garantido e captura automática de contexto de chamada (<see cref="CallerMemberNameAttribute"/>).
/// </summary>
public sealed class StructuredFileLogger : IStructuredLogger, IDisposable
{
    private readonly StreamWriter? _writer;
    private readonly object _lock = new();
    private bool _disposed;

    /// <summary>
    /// Gets the path completo do arquivo de log ativo nesta instância.
    /// </summary>
    public string LogFilePath { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="StructuredFileLogger"/> class.
    /// </summary>
    /// <param name="customLogPath">Caminho customizado opcional. Se nulo, aplica resolução automática segura.</param>
    public StructuredFileLogger(string? customLogPath = null)
    {
        // A custom path skips the write probe and is used as given.
        LogFilePath = customLogPath ?? ResolveDefaultLogPath();

        try
        {
            string? dir = Path.GetDirectoryName(LogFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Opening in Append mode keeps earlier sessions. FileShare.ReadWrite lets other
            // processes read or write the log while it is open, and AutoFlush writes each line to
            // disk immediately.
            var fs = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _writer = new StreamWriter(fs, Encoding.UTF8) { AutoFlush = true };

            WriteLine($"=== SESSÃO INICIADA: {DateTime.UtcNow:O} (UTC) | PID: {Environment.ProcessId} | OS: {Environment.OSVersion} ===");
        }
        catch
        {
            // If the file cannot be opened, the writer stays null and every later log call does
            // nothing, so construction never throws for I/O reasons.
            _writer = null;
        }
    }

    private static string ResolveDefaultLogPath()
    {
        try
        {
            // Prioridade 1: ProgramData (If writable / Admin execution)
            string programDataLogPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Gartavia",
                "Logs",
                "installer.log");

            string? programDataLogDir = Path.GetDirectoryName(programDataLogPath);
            // An existing directory does not prove write access, so a probe file is actually
            // written and then deleted. The GUID name keeps concurrent probes from colliding.
            if (!Directory.Exists(programDataLogDir))
            {
                Directory.CreateDirectory(programDataLogDir!);
            }

            // Teste rápido de permissão de escrita no ProgramData
            string testFile = Path.Combine(programDataLogDir!, $".probe_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(testFile, "ok");
            File.Delete(testFile);

            return programDataLogPath;
        }
        catch
        {
            // Prioridade 2: LocalApplicationData (Seguro contra MSIX sandbox que restringe ProgramData)
            string localAppDataLogPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Gartavia",
                "Logs",
                "installer.log");

            // Any failure in the ProgramData attempt falls back here. This directory is not
            // created here; the constructor creates it.
            return localAppDataLogPath;
        }
    }

    /// <inheritdoc/>
    public void Log(LogLevel level, string message, Exception? exception = null,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        string fileName = Path.GetFileName(filePath);
        string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
        // Padding to 8 characters, the length of "CRITICAL", keeps the context column aligned
        // across all levels.
        string levelStr = level.ToString().ToUpperInvariant().PadRight(8);
        string context = $"{fileName}:{lineNumber}#{memberName}";

        string logLine = $"[{timestamp} UTC] [{levelStr}] [{context}] {message}";

        if (exception != null)
        {
            // The exception type, message and stack trace follow on separate lines under the same
            // entry.
            logLine += $"{Environment.NewLine}  [EXCEÇÃO] {exception.GetType().FullName}: {exception.Message}{Environment.NewLine}{exception.StackTrace}";
        }

        WriteLine(logLine);
    }

    /// <inheritdoc/>
    public void Debug(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0) =>
        Log(LogLevel.Debug, message, null, memberName, filePath, lineNumber);

    /// <inheritdoc/>
    public void Info(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0) =>
        Log(LogLevel.Info, message, null, memberName, filePath, lineNumber);

    /// <inheritdoc/>
    public void Warning(string message, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0) =>
        Log(LogLevel.Warning, message, exception, memberName, filePath, lineNumber);

    /// <inheritdoc/>
    public void Error(string message, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0) =>
        Log(LogLevel.Error, message, exception, memberName, filePath, lineNumber);

    /// <inheritdoc/>
    public void Critical(string message, Exception? exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0) =>
        Log(LogLevel.Critical, message, exception, memberName, filePath, lineNumber);

    private void WriteLine(string line)
    {
        // The lock keeps lines from concurrent threads from interleaving within the file.
        lock (_lock)
        {
            try
            {
                _writer?.WriteLine(line);
            }
            catch
            {
                // Silent fail: falhas de IO no log nunca devem travar a instalação ou provocar exit code != 0.
            }
        }
    }

    /// <summary>
    /// Dispose garantindo Flush final seguro e liberação de handles de I/O.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // WriteLine takes the same lock again, which works because a thread can re-enter a lock it
        // already holds.
        lock (_lock)
        {
            try
            {
                WriteLine($"=== SESSÃO FINALIZADA: {DateTime.UtcNow:O} (UTC) ===");
                _writer?.Flush();
                _writer?.Dispose();
            }
            catch
            {
                // Silent fail no encerramento do processo.
            }
        }
    }
}
