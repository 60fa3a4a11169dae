namespace Gartavia.Installer.Security;

/// <summary>
/// Interface para operações de validação criptográfica SHA-256.
/// </summary>
public interface IHashValidator
{
    /// <summary>
    /// Calcula o hash SHA-256 de um arquivo local de forma assíncrona.
    /// </summary>
    Task<string> ComputeFileSha256Async(string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Compara o hash SHA-256 calculado de um arquivo com o esperado e retorna resultado booleano.
    /// </summary>
    Task<bool> VerifyFileSha256Async(string filePath, string expectedSha256, CancellationToken cancellationToken = default);
}
