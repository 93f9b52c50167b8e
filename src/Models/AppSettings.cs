using System.Globalization;
using System.IO;
using System.Text.Json;
using ObviRo.Helpers;

namespace ObviRo.Models;

/// <summary>
/// The user's settings, kept as JSON in the app-data folder. One instance is shared by the view
/// models; every change is written back through Save.
/// </summary>
public class AppSettings
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Folder of the settings file and the debug log.</summary>
    public static string DataFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObviRo");

    private static string FilePath => Path.Combine(DataFolder, "settings.json");

    /// <summary>The relay every socket connects to; also the licence server.</summary>
    public string RelayUrl { get; set; } = "wss://relay.example:8766";
    public bool AutoStartHosting { get; set; }
    public bool UseFixedCredentials { get; set; }
    public string FixedID { get; set; } = "";
    public string FixedPassword { get; set; } = "";
    public string? SkippedVersion { get; set; }
    public string LicenseKey { get; set; } = "";
    public string? Licensee { get; set; }
    /// <summary>Expiry date as yyyy-MM-dd, or empty when the licence does not expire.</summary>
    public string LicenseExpiresAt { get; set; } = "";
    /// <summary>Hosts this viewer connected to, newest first.</summary>
    public List<RecentConnection> RecentConnections { get; set; } = new();

    /// <summary>
    /// A stored key counts until its expiry date has passed.
    /// </summary>
    public bool IsLicensed =>
        !string.IsNullOrEmpty(LicenseKey)
        && (!DateTime.TryParseExact(LicenseExpiresAt, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var expiry)
            || expiry.Date >= DateTime.Today);

    public void ClearLicense()
    {
        LicenseKey = "";
        Licensee = null;
        LicenseExpiresAt = "";
        Save();
    }

    /// <summary>
    /// Reads the settings file; a missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            DebugLog.Error("Settings", "Instellingen konden niet worden gelezen", ex);
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }
        catch (Exception ex)
        {
            DebugLog.Error("Settings", "Instellingen konden niet worden opgeslagen", ex);
        }
    }
}
