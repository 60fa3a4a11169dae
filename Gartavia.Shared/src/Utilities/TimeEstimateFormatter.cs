namespace Gartavia.Shared.Utilities;

/// <summary>
/// Formata o tempo restante estimado de uma operação.
/// </summary>
public static class TimeEstimateFormatter
{
    /// <summary>
    /// Formata o tempo restante, por exemplo <c>2min 05s</c>; sem estimativa devolve <c>Calculando...</c>.
    /// </summary>
    public static string Format(TimeSpan? remaining)
    {
        if (remaining is not { } time || time < TimeSpan.Zero)
        {
            return "Calculando...";
        }

        if (time.TotalHours >= 1)
        {
            return $"{(int)time.TotalHours}h {time.Minutes:00}min";
        }

        return time.TotalMinutes >= 1 ? $"{time.Minutes}min {time.Seconds:00}s" : $"{time.Seconds}s";
    }
}
