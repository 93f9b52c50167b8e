namespace ObviRo.Helpers;

public static class IDFormatter
{
    /// <summary>
    /// Shows a 9-digit ID in groups of three ("123 456 789"); anything else is returned as it is.
    /// </summary>
    public static string Format(string id)
        => id.Length == 9 && id.All(char.IsAsciiDigit) ? $"{id[..3]} {id[3..6]} {id[6..]}" : id;
}
