namespace Gartavia.Shared.Utilities;

/// <summary>
/// Formata tamanhos em bytes para leitura humana (B, KB, MB, GB, TB).
/// </summary>
public static class ByteSizeFormatter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>
    /// Formata um tamanho em bytes, por exemplo <c>1,5 MB</c>.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return $"{value:0.##} {Units[unit]}";
    }

    /// <summary>
    /// Formata uma velocidade em bytes por segundo, por exemplo <c>2,5 MB/s</c>.
    /// </summary>
    public static string FormatSpeed(double bytesPerSecond) => $"{FormatBytes((long)bytesPerSecond)}/s";
}
