/*
 * Tells the user that a new version is available, showing the current and new version numbers and
 * any release notes. Download tries to open DownloadUrl through the shell and closes with
 * DialogResult true even if that fails; Later closes with false. SkipThisVersion reads the
 * checkbox live, so callers read it after ShowDialog returns.
 */
using System.Diagnostics;
using System.Windows;

namespace ObviRo.Views;

public partial class UpdateDialog : Window
{
    public bool SkipThisVersion => SkipCheckBox.IsChecked == true;
    public string NewVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";

    public UpdateDialog(string newVersion, string currentVersion, string downloadUrl, string releaseNotes)
    {
        InitializeComponent();
        NewVersion = newVersion;
        DownloadUrl = downloadUrl;
        ReleaseNotes = releaseNotes;

        VersionText.Text = $"Er is een nieuwe versie van ObviRo beschikbaar.\n\n" +
                          $"Huidige versie: {currentVersion}\nNieuwe versie: {newVersion}";

        // Empty or whitespace notes leave ReleaseNotesText with whatever the XAML sets.
        if (!string.IsNullOrWhiteSpace(releaseNotes))
        {
            ReleaseNotesText.Text = releaseNotes;
        }
    }

    private void OnDownload(object sender, RoutedEventArgs e)
    {
        try
        {
            // With UseShellExecute set to true, the shell opens the URL in the default handler.
            // Any exception is swallowed, so the dialog still closes.
            Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true });
        }
        catch { }
        DialogResult = true;
        Close();
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
