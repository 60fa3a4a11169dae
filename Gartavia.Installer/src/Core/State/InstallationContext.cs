using System;

namespace Gartavia.Installer.Core.State
{
    /// <summary>
    /// Armazena o contexto completo e vivo da instalação em curso.
    /// </summary>
    public sealed class InstallationContext
    {
        /// <summary>
        /// Caminho absoluto do pacote ZIP resolvido.
        /// </summary>
        public string ResolvedPackageZipPath { get; set; }

        /// <summary>
        /// Diretório temporário único desta sessão de instalação.
        /// </summary>
        public string SessionTempDirectory { get; set; }

        /// <summary>
        /// Diretório de staging interno onde a extração ocorre antes da transferencia para o diretório final.
        /// </summary>
        public string StagingDirectory { get; set; }

        /// <summary>
        /// Exceção fatal capturada durante a instalação.
        /// </summary>
        public Exception FatalException { get; set; }

        /// <summary>
        /// Mensagem de erro amigável caso ocorra falha.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Indica se a instalação está em fase de processamento irreversível.
        /// </summary>
        public bool IsInstallationActive => CurrentProgress.Phase is > Shared.Models.InstallationPhase.Pending and < Shared.Models.InstallationPhase.Completed;

        /// <summary>
        /// Opções configuradas pelo utilizador no passo de localização e componentes.
        /// </summary>
        public Shared.Models.InstallationOptions Options { get; set; } = new();

        /// <summary>
        /// Metadados obtidos do servidor remoto (ou gerados localmente para validação offline).
        /// </summary>
        public Shared.Models.PackageMetadata RemoteMetadata { get; set; } = new();

        /// <summary>
        /// Manifesto gerado localmente que indexa todos os ficheiros instalados.
        /// </summary>
        public Shared.Models.InstallationManifest Manifest { get; set; } = new();

        /// <summary>
        /// Progresso principal corrente da instalação.
        /// </summary>
        public Shared.Models.InstallationProgressReport CurrentProgress { get; set; } = new();
    }
}
