namespace Gartavia.Installer.Core.Engines.Interfaces;

/// <summary>
/// Contrato para gerenciamento do armazenamento temporário de instalação.
/// </summary>
public interface ITempStorageManager
{
    /// <summary>
    /// Diretório base de sessão temporária isolado para este processo de setup.
    /// </summary>
    string SessionTempDirectory { get; }

    /// <summary>
    /// Diretório de staging dentro da sessão temporária.
    /// </summary>
    string StagingDirectory { get; }

    /// <summary>
    /// Gera um caminho seguro na pasta temporária para download de um pacote.
    /// </summary>
    string GetTemporaryDownloadFilePath(string packageFileName);

    /// <summary>
    /// Limpa completamente a pasta temporária da sessão de instalação.
    /// </summary>
    void CleanupSession();
}
