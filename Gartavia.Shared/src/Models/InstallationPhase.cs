namespace Gartavia.Shared.Models;

/// <summary>
/// Representa a fase atual da execução do pipeline de instalação do Gartavia.
/// Cada valor reflete o estado granular da transação para relatórios de progresso e logs estruturados.
/// </summary>
public enum InstallationPhase
{
    /// <summary>
    /// Aguardando início ou estado base antes do processamento de parâmetros.
    /// </summary>
    Pending,

    /// <summary>
    /// Validando requisitos mínimos do sistema operacional Windows (versão, build, arquitetura x64/x86/ARM64).
    /// </summary>
    CheckingSystem,

    /// <summary>
    /// Verificando conectividade externa com o catálogo remoto.
    /// </summary>
    Connecting,

    /// <summary>
    /// Descarregando o pacote ZIP principal, bibliotecas de dependências e assets de forma assíncrona.
    /// </summary>
    Downloading,

    /// <summary>
    /// Verificando a integridade criptográfica dos arquivos descarregados com SHA-256 contra o metadata remoto.
    /// </summary>
    ValidatingHash,

    /// <summary>
    /// Extraindo arquivos do pacote ZIP para o diretório de destino.
    /// </summary>
    Extracting,

    /// <summary>
    /// Instalando dependências silenciosas condicionais (ex.: Microsoft Visual C++ Runtime, .NET Desktop Runtime).
    /// </summary>
    InstallingDependencies,

    /// <summary>
    /// Escrevendo o catálogo de integridade de instalação, manifesto local e registros do Windows.
    /// </summary>
    RegisteringApplication,

    /// <summary>
    /// Criando atalhos no Menu Iniciar e Área de Trabalho.
    /// </summary>
    CreatingShortcuts,

    /// <summary>
    /// Configurando serviços nativos condicionais e arquivos de log.
    /// </summary>
    ConfiguringServices,

    /// <summary>
    /// Gravando o manifesto de instalação final.
    /// </summary>
    WritingManifest,

    /// <summary>
    /// Removendo arquivos temporários e diretórios de staging remanescentes.
    /// </summary>
    CleaningTemp,

    /// <summary>
    /// Instalação concluída com sucesso (Exit Code: 0).
    /// </summary>
    Completed,

    /// <summary>
    /// Detectada falha ou cancelamento; removendo arquivos, chaves de registro e atalhos.
    /// </summary>
    RollingBack,

    /// <summary>
    /// Rollback concluído com sucesso.
    /// </summary>
    RolledBack,

    /// <summary>
    /// Falha terminal irreversível.
    /// </summary>
    Failed,

    /// <summary>
    /// Cancelamento explícito do usuário.
    /// </summary>
    Cancelled
}
