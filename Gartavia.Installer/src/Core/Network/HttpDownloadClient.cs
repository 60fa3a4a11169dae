using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Gartavia.Shared.Logging;
using Gartavia.Shared.Models;
using Gartavia.Shared.Utilities;

namespace Gartavia.Installer.Core.Network;

/// <summary>
/// Cliente HTTP que baixa um arquivo em streaming para o disco, relatando bytes, velocidade e tempo restante.
/// </summary>
public sealed class HttpDownloadClient : IHttpDownloadClient
{
    private readonly IStructuredLogger _logger;
    private readonly HttpClient _httpClient = new();

    public HttpDownloadClient(IStructuredLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc/>
    public async Task<string> DownloadFileAsync(
        string downloadUrl,
        string destinationFilePath,
        IProgress<InstallationProgressReport>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFilePath);

        // The response is read with ResponseHeadersRead, so the body streams to disk in chunks and
        // is never buffered whole in memory.
        _logger.Info($"Iniciando download de '{downloadUrl}' para '{destinationFilePath}'");

        using HttpResponseMessage response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // An HTTP error status throws HttpRequestException before anything is written.
        response.EnsureSuccessStatusCode();

        // With no Content-Length the total stays 0. The report then counts as indeterminate, and
        // only the 250 ms throttle triggers reports, because the equality check can never match
        // after a read.
        long totalBytes = response.Content.Headers.ContentLength ?? 0;
        long downloadedBytes = 0;
        var stopwatch = Stopwatch.StartNew();
        var lastReport = TimeSpan.Zero;
        // 81920 bytes stays under the 85,000-byte large-object threshold, so the buffer is an
        // ordinary heap allocation.
        byte[] buffer = new byte[81920];

        // FileMode.Create truncates any existing file at the path. FileShare.None keeps other
        // openers out until the stream is disposed.
        await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (FileStream destination = new(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
        {
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                downloadedBytes += read;

                // Reports are throttled to about four per second, plus the final one.
                if (stopwatch.Elapsed - lastReport >= TimeSpan.FromMilliseconds(250) || downloadedBytes == totalBytes)
                {
                    // The mark is moved before reporting, so a slow handler does not shorten the
                    // next 250 ms window.
                    lastReport = stopwatch.Elapsed;
                    progress?.Report(CreateReport(downloadedBytes, totalBytes, stopwatch.Elapsed));
                }
            }
        }

        _logger.Info($"Download concluído: {downloadedBytes} bytes em {stopwatch.ElapsedMilliseconds} ms.");
        return destinationFilePath;
    }

    private static InstallationProgressReport CreateReport(long downloadedBytes, long totalBytes, TimeSpan elapsed)
    {
        // Speed is the average over the whole download. For example, 40 MB in 20 s is 2 MB/s, and
        // with 100 MB total the estimate is (100 - 40) / 2 = 30 s.
        double speed = elapsed.TotalSeconds > 0 ? downloadedBytes / elapsed.TotalSeconds : 0;
        bool isKnownLength = totalBytes > 0;

        return new InstallationProgressReport
        {
            Phase = InstallationPhase.Downloading,
            StatusTitle = "Baixando pacote do Gartavia...",
            StatusMessage = isKnownLength
                ? $"{ByteSizeFormatter.FormatBytes(downloadedBytes)} de {ByteSizeFormatter.FormatBytes(totalBytes)}"
                : ByteSizeFormatter.FormatBytes(downloadedBytes),
            DownloadedBytes = downloadedBytes,
            TotalBytes = totalBytes,
            DownloadSpeedBytesPerSec = speed,
            EstimatedTimeRemaining = isKnownLength && speed > 0 ? TimeSpan.FromSeconds((totalBytes - downloadedBytes) / speed) : null,
            ProgressPercentage = isKnownLength ? downloadedBytes * 100.0 / totalBytes : 0,
            IsIndeterminate = !isKnownLength
        };
    }
}
