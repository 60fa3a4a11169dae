using Gartavia.Shared.Models;

namespace Gartavia.Installer.Core.CommandLine;

/// <summary>
/// Modelo de opções de linha de comando do Gartavia Installer.
/// Suporta instalação silenciosa e automatizada.
/// </summary>
public sealed class InstallerCliOptions
{
    /// <summary>
    /// Ativa a execução sem interface gráfica (silent install).
    /// </summary>
    public bool IsSilent { get; set; }

    /// <summary>
    /// Diretório de destino customizado informado pelo parâmetro /DIR.
    /// </summary>
    public string? TargetDirectory { get; set; }

    /// <summary>
    /// Caminho customizado para o arquivo local do pacote .zip informado pelo parâmetro /PACKAGE.
    /// </summary>
    public string? LocalPackageZipPath { get; set; }

    /// <summary>
    /// Força o fechamento de processos bloqueadores detectados (alias /f /force).
    /// </summary>
    public bool ForceCloseProcesses { get; set; }

    /// <summary>
    /// Força/suprime a criação do atalho na Área de Trabalho.
    /// Valores: true para criar, false para suprimir, null para manter a configuração padrão.
    /// </summary>
    public bool? CreateDesktopShortcut { get; set; }

    /// <summary>
    /// Força/suprime a criação do atalho no Menu Iniciar.
    /// Valores: true para criar, false para suprimir, null para manter a configuração padrão.
    /// </summary>
    public bool? CreateStartMenuShortcut { get; set; }

    /// <summary>
    /// Indica se o reinício automático do computador deve ser suprimido ao término da instalação.
    /// </summary>
    public bool NoRestart { get; set; }

    /// <summary>
    /// Indica que o manual de ajuda da CLI foi solicitado.
    /// </summary>
    public bool ShowHelp { get; set; }

    /// <summary>
    /// Analisa os argumentos brutos em uma instância de <see cref="InstallerCliOptions"/>.
    /// </summary>
    public static InstallerCliOptions Parse(string[] args)
    {
        var options = new InstallerCliOptions();

        // A null or empty args array yields all defaults: nullable shortcut flags stay null, so
        // ApplyTo leaves those profile settings unchanged.
        if (args == null || args.Length == 0) return options;

        foreach (var rawArg in args)
        {
            // Blank entries are skipped, and unrecognized arguments are ignored without error.
            if (string.IsNullOrWhiteSpace(rawArg)) continue;

            var arg = rawArg.Trim();

            // Switches match case-insensitively with a "/", "-" or "--" prefix, e.g. "/S",
            // "-silent" and "--SILENT" all turn on silent mode.
            if (IsSwitch(arg, "silent") || IsSwitch(arg, "s"))
            {
                options.IsSilent = true;
            }
            else if (IsSwitch(arg, "force") || IsSwitch(arg, "f"))
            {
                options.ForceCloseProcesses = true;
            }
            else if (IsSwitch(arg, "norestart"))
            {
                options.NoRestart = true;
            }
            else if (IsSwitch(arg, "help") || IsSwitch(arg, "h") || arg == "/?")
            {
                // "/?" is compared exactly, since IsSwitch would need the switch name "?".
                options.ShowHelp = true;
            }
            else if (TryGetParamValue(arg, "dir", out var dirVal))
            {
                // If a key is repeated, the last occurrence wins because each match overwrites the
                // earlier value.
                options.TargetDirectory = Unquote(dirVal);
            }
            else if (TryGetParamValue(arg, "package", out var pkgVal))
            {
                options.LocalPackageZipPath = Unquote(pkgVal);
            }
            else if (TryGetParamValue(arg, "desktopshortcut", out var deskVal))
            {
                // A value that bool.TryParse cannot read, such as "yes" or "1", leaves the option
                // null rather than false.
                if (bool.TryParse(deskVal, out var deskBool))
                {
                    options.CreateDesktopShortcut = deskBool;
                }
            }
            else if (TryGetParamValue(arg, "startmenushortcut", out var startVal))
            {
                if (bool.TryParse(startVal, out var startBool))
                {
                    options.CreateStartMenuShortcut = startBool;
                }
            }
        }

        return options;
    }

    /// <summary>
    /// Aplica as configurações analisadas da CLI ao perfil de instalação.
    /// </summary>
    public void ApplyTo(InstallationOptions options)
    {
        // IsSilent is always copied, so a profile already set to silent becomes non-silent when
        // the switch is absent.
        ArgumentNullException.ThrowIfNull(options);

        options.IsSilent = IsSilent;

        if (!string.IsNullOrWhiteSpace(TargetDirectory))
        {
            options.TargetDirectory = TargetDirectory;
        }

        if (!string.IsNullOrWhiteSpace(LocalPackageZipPath))
        {
            options.LocalPackageZipPath = LocalPackageZipPath;
        }

        // ForceCloseProcesses and NoRestart can only be switched on from the command line, never
        // switched off.
        if (ForceCloseProcesses)
        {
            options.ForceCloseProcesses = true;
        }

        if (CreateDesktopShortcut.HasValue)
        {
            options.CreateDesktopShortcut = CreateDesktopShortcut.Value;
        }

        if (CreateStartMenuShortcut.HasValue)
        {
            options.CreateStartMenuShortcut = CreateStartMenuShortcut.Value;
        }

        if (NoRestart)
        {
            options.NoRestart = true;
        }
    }

    private static bool IsSwitch(string arg, string switchName)
    {
        return arg.Equals($"/{switchName}", StringComparison.OrdinalIgnoreCase) ||
               arg.Equals($"--{switchName}", StringComparison.OrdinalIgnoreCase) ||
               arg.Equals($"-{switchName}", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetParamValue(string arg, string key, out string value)
    {
        value = string.Empty;

        // Values are accepted only after "/" or "--" with "=" or ":", e.g. "/DIR=C:\\App" or
        // "--dir:C:\\App"; the single "-" form is not recognized for values.
        var prefixes = new[] { $"/{key}=", $"/{key}:", $"--{key}=", $"--{key}:" };

        foreach (var prefix in prefixes)
        {
            if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                value = arg.Substring(prefix.Length).Trim();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only one pair of surrounding double quotes is removed; a lone quote character is returned
    /// unchanged.
    /// </summary>
    private static string Unquote(string str)
    {
        if (str.Length >= 2 && str.StartsWith('"') && str.EndsWith('"'))
        {
            return str.Substring(1, str.Length - 2);
        }
        return str;
    }
}
