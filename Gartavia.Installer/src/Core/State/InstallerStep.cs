namespace Gartavia.Installer.Core.State;

/// <summary>
/// Representa as etapas sequenciais do assistente de instalação Gartavia.
/// </summary>
public enum InstallerStep
{
    Welcome,
    SystemCheck,
    Location,
    Components,
    Shortcuts,
    Summary,
    Installing,
    Complete,
    Error
}
