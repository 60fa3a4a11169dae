/*
 * Computes a file's SHA-256 as lowercase hex and compares it with an expected digest, logging the
 * outcome. VerifyFileSha256Async builds on ComputeFileSha256Async, so a missing file surfaces as
 * FileNotFoundException rather than a false result. A blank expected hash returns false without
 * reading the file at all.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Gartavia.Shared.Logging;

namespace Gartavia.Installer.Security
{
    /// <summary>
    /// Implementação segura e otimizada de validação de hash SHA-256.
    /// </summary>
    public sealed class HashValidator : IHashValidator
    {
        private readonly IStructuredLogger _logger;

        public HashValidator(IStructuredLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Calcula o hash assíncrono de forma não bloqueante.
        /// </summary>
        public async Task<string> ComputeFileSha256Async(string filePath, CancellationToken cancellationToken = default)
        {
            // The check makes the error carry the path, but the file can still disappear before
            // the stream below opens it.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"Arquivo não encontrado para cálculo de hash: {filePath}", filePath);
            }

            using var sha256 = SHA256.Create();
            // A buffer of 81920 bytes with useAsync set to true routes reads through asynchronous
            // I/O. FileShare.Read lets other readers keep or open the file meanwhile.
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);

            var hashBytes = await sha256.ComputeHashAsync(stream, cancellationToken);
            // Convert.ToHexString yields uppercase digits, so they are lowercased; bytes 0xAB 0x01
            // become "ab01".
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        /// <summary>
        /// Valida e compara o hash calculado com o esperado, ignorando maiúsculas e minúsculas.
        /// </summary>
        public async Task<bool> VerifyFileSha256Async(string filePath, string expectedSha256, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(expectedSha256))
            {
                _logger.Warning("[HASH] Hash esperado está vazio. Validação falhou.");
                return false;
            }

            var actualHash = await ComputeFileSha256Async(filePath, cancellationToken);
            // Trimming strips surrounding whitespace. The ordinal ignore-case comparison below
            // would already tolerate case differences on its own.
            var normalizedExpected = expectedSha256.Trim().ToLowerInvariant();

            var isValid = string.Equals(actualHash, normalizedExpected, StringComparison.OrdinalIgnoreCase);
            if (isValid)
            {
                // Only the file name is logged, not the full path.
                _logger.Info($"[HASH OK] Arquivo {Path.GetFileName(filePath)} validado com sucesso: {actualHash}");
            }
            else
            {
                _logger.Error($"[HASH DIVERGENTE] Arquivo {Path.GetFileName(filePath)} corrompido! " +
                             $"Esperado: {normalizedExpected}, Atual: {actualHash}");
            }

            return isValid;
        }
    }
}
