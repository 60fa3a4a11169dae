using System;
using System.Collections.Generic;
using System.IO;

namespace Gartavia.Shared.Models;

/// <summary>
/// Opções da instalação definidas pelo assistente ou pela linha de comando.
/// </summary>
public sealed class InstallationOptions
{
    /// <summary>
    /// Gets or sets the diretório de destino (padrão: <c>%LOCALAPPDATA%\Gartavia_Client</c>).
    /// </summary>
    public string TargetDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gartavia_Client");

    /// <summary>
    /// Gets or sets the URL http(s) do pacote; vazia, o pacote é local.
    /// </summary>
    public string PackageUrl { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the caminho de um pacote .zip local (modo offline).
    /// </summary>
    public string? LocalPackageZipPath { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a instalação roda sem interface gráfica.
    /// </summary>
    public bool IsSilent { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether processos do Gartavia em execução são encerrados.
    /// </summary>
    public bool ForceCloseProcesses { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether o atalho na Área de Trabalho é criado.
    /// </summary>
    public bool CreateDesktopShortcut { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether o atalho no Menu Iniciar é criado.
    /// </summary>
    public bool CreateStartMenuShortcut { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether pedidos de reinicialização são suprimidos.
    /// </summary>
    public bool NoRestart { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether o aplicativo é iniciado ao finalizar o assistente.
    /// </summary>
    public bool LaunchAfterInstall { get; set; } = true;

    /// <summary>
    /// Gets or sets the componentes a instalar; o pacote tem um único componente.
    /// </summary>
    public List<string> SelectedComponents { get; set; } = ["Gartavia Client"];
}
