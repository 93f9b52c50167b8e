/*
 * Loads AppSettings once and hands that same instance to the host and viewer view models. Keeps
 * host and viewer mode flags from both being true and mirrors the host's sharing flag. On
 * construction, a background task revalidates the license. It then runs RefreshLicenseState on the
 * UI dispatcher, which leaves viewer mode when the license is no longer valid.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ObviRo.Models;
using ObviRo.Services;

namespace ObviRo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // Gedeelde settings
    public AppSettings Settings { get; }

    public HostViewModel HostVM { get; }
    public ViewerViewModel ViewerVM { get; }

    [ObservableProperty] private bool _isHostMode = true;
    [ObservableProperty] private bool _isViewerMode;
    [ObservableProperty] private bool _isLicensed;
    [ObservableProperty] private string _licenseText = "";

    public bool IsHostSharing => HostVM.IsSharing;

    public MainViewModel()
    {
        Settings = AppSettings.Load();
        // Sets the backing field directly, so no change notification is raised during
        // construction.
        _isLicensed = Settings.IsLicensed;
        UpdateLicenseText();

        HostVM = new HostViewModel(Settings);
        ViewerVM = new ViewerViewModel(Settings);

        // Re-raises the host's IsSharing change as IsHostSharing so bindings on this view model
        // refresh.
        HostVM.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(HostViewModel.IsSharing))
                OnPropertyChanged(nameof(IsHostSharing));
        };

        // Revalidate licentie op achtergrond (async, non-blocking)
        Task.Run(async () =>
        {
            // This runs on a thread-pool thread, so the refresh afterwards goes through the
            // Dispatcher. It is skipped when Application.Current is null.
            var licenseService = new LicenseService();
            await licenseService.RevalidateOnStartupAsync(Settings);
            
            // Update UI op main thread
            System.Windows.Application.Current?.Dispatcher.Invoke(() => RefreshLicenseState());
        });
    }

    public void RefreshLicenseState()
    {
        IsLicensed = Settings.IsLicensed;
        UpdateLicenseText();

        // Als licentie helemaal niet meer geldig is én we zitten in viewer-modus,
        // dan forceren we terug naar host-modus
        if (!IsLicensed && IsViewerMode)
        {
            IsHostMode = true;
            IsViewerMode = false;
        }
    }

    private void UpdateLicenseText()
    {
        LicenseText = Settings.IsLicensed
            ? $"Licentie voor {Settings.Licensee}"
            : "";
    }

    public async Task CleanupAsync()
    {
        await HostVM.CleanupAsync();
        ViewerVM.Cleanup();
    }

    /// <summary>
    /// Together with the hook below, setting either flag true clears the other. Setting one false
    /// leaves the other unchanged, so both can be false.
    /// </summary>
    partial void OnIsHostModeChanged(bool value)
    {
        if (value) IsViewerMode = false;
    }

    partial void OnIsViewerModeChanged(bool value)
    {
        if (value) IsHostMode = false;
    }
}
