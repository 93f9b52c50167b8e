namespace ObviRo.Models;

/// <summary>
/// A host ID this viewer connected to before, kept in the settings.
/// </summary>
public class RecentConnection
{
    public string RemoteId { get; set; } = "";
}
