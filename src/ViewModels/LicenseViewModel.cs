/*
 * Backs a license dialog. Validate trims the typed key and sends it to the license service. On
 * success it writes the result into the shared AppSettings and saves them. It then fires
 * OnLicenseChanged and, after a one-second pause, OnCloseRequested. RemoveLicense clears the
 * stored license and notifies the same way. The read-only properties read AppSettings directly
 * rather than backing fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObviRo.Models;

namespace ObviRo.ViewModels;

public partial class LicenseViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly ObviRo.Services.LicenseService _licenseService = new ObviRo.Services.LicenseService();

    [ObservableProperty] private string _keyInput = "";
    [ObservableProperty] private bool _isValidating;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _validationSuccess;

    public bool IsLicensed => _settings.IsLicensed;
    public string? LicenseeName => _settings.Licensee;
    
    public string? FormattedExpiry
    {
        get
        {
            // Parses the stored expiry only in the exact yyyy-MM-dd form and shows it as day,
            // Dutch month name and year. Any value that fails to parse, including an empty string,
            // is returned as stored.
            if (DateTime.TryParseExact(_settings.LicenseExpiresAt, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var expiry))
                return expiry.ToString("d MMMM yyyy", new System.Globalization.CultureInfo("nl-NL"));
            return _settings.LicenseExpiresAt;
        }
    }

    public string MaskedKey
    {
        get
        {
            var key = _settings.LicenseKey;
            // Keys of eight characters or fewer are shown in full. Longer keys keep only their
            // first and last four characters, so ABCD1234WXYZ shows as ABCD-****-WXYZ.
            if (key.Length <= 8) return key;
            var start = key[..4];
            var end = key[^4..];
            return $"{start}-****-{end}";
        }
    }

    // Action that the View can hook to close the dialog
    public Action? OnCloseRequested { get; set; }
    public Action? OnLicenseChanged { get; set; }

    public LicenseViewModel(AppSettings settings)
    {
        _settings = settings;
        _keyInput = settings.LicenseKey;
    }

    [RelayCommand]
    private async Task Validate()
    {
        // Trimming first means whitespace-only input gets the prompt message without a service
        // call.
        string key = KeyInput.Trim();
        if (string.IsNullOrEmpty(key))
        {
            ErrorMessage = "Voer een licentiesleutel in";
            return;
        }

        // Clearing the previous error and success state before the await keeps a retry from
        // showing a stale result.
        IsValidating = true;
        ErrorMessage = null;
        ValidationSuccess = false;

        try
        {
            var result = await _licenseService.ValidateAsync(key);

            if (result.Valid)
            {
                // Settings are written only after a valid result, so a rejected key or a thrown
                // exception leaves the stored license unchanged.
                _settings.LicenseKey = key;
                _settings.Licensee = result.Licensee ?? "Onbekend";
                _settings.LicenseExpiresAt = result.ExpiresAt ?? "";
                _settings.Save();
                
                ValidationSuccess = true;
                ErrorMessage = null;

                // These properties have no backing fields, so the view sees the new settings only
                // through explicit notifications.
                OnPropertyChanged(nameof(IsLicensed));
                OnPropertyChanged(nameof(LicenseeName));
                OnPropertyChanged(nameof(FormattedExpiry));
                OnPropertyChanged(nameof(MaskedKey));
                OnLicenseChanged?.Invoke();

                // Kort wachten zodat de gebruiker de succesmelding ziet, dan sluiten
                await Task.Delay(1000);
                OnCloseRequested?.Invoke();
            }
            else
            {
                ErrorMessage = result.Message ?? "Ongeldige licentiesleutel";
            }
        }
        catch (Exception ex)
        {
            // Every exception from the service call is reported as a connection failure, with the
            // exception's message appended.
            ErrorMessage = $"Kan niet verbinden met server: {ex.Message}";
        }
        finally
        {
            // Runs on every path, so the busy flag is also reset after a successful validation's
            // delay and close callback.
            IsValidating = false;
        }
    }

    [RelayCommand]
    private void RemoveLicense()
    {
        _settings.ClearLicense();
        KeyInput = "";
        ValidationSuccess = false;
        ErrorMessage = null;

        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(LicenseeName));
        OnLicenseChanged?.Invoke();
    }
}
