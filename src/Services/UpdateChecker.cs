using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObviRo.Services;

/// <summary>The newest release as the update feed describes it.</summary>
public class UpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("downloadUrl")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("releaseNotes")] public string ReleaseNotes { get; set; } = "";
}

/// <summary>
/// Reads the update feed, a small JSON document, and reports a release newer than this program.
/// </summary>
public class UpdateChecker
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string _feedUrl;

    public UpdateChecker(string feedUrl = "https://updates.example/obviro/latest.json")
    {
        _feedUrl = feedUrl;
    }

    /// <summary>
    /// The feed's release when its version is newer than the running program's, else null.
    /// Versions compare by major, minor and build.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        var info = JsonSerializer.Deserialize<UpdateInfo>(await Http.GetStringAsync(_feedUrl));
        if (info == null || !System.Version.TryParse(info.Version, out var latest)) return null;

        var current = typeof(UpdateChecker).Assembly.GetName().Version ?? new System.Version(1, 0, 0);
        return Normalize(latest) > Normalize(current) ? info : null;
    }

    private static System.Version Normalize(System.Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
