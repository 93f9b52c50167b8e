/*
 * Drives the host screen. It owns one AppCoordinator, shows the local ID and password, and starts
 * or stops sharing through it. Coordinator events are marshalled onto the UI dispatcher before
 * bound properties change. Credential and auto-start toggles are written to AppSettings and saved
 * at once, so a fixed ID and password persist and can start hosting at launch. A delayed
 * background update check may show a dialog whose skip choice is also saved. CleanupAsync stops
 * sharing before disposing the coordinator.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObviRo.Helpers;
using ObviRo.Models;
using ObviRo.Services;

namespace ObviRo.ViewModels;

public partial class HostViewModel : ObservableObject
{
    private readonly AppCoordinator _coordinator = new();
    private readonly AppSettings _settings;

    [ObservableProperty]
    private ConnectionStatus _status = ConnectionStatus.Disconnected;

    [ObservableProperty]
    private string _statusText = "Niet verbonden";

    [ObservableProperty]
    private string _localID = "";

    [ObservableProperty]
    private string _localPassword = "";

    [ObservableProperty]
    private bool _isSharing;

    [ObservableProperty]
    private bool _useFixedCredentials;

    [ObservableProperty]
    private bool _autoStartHosting;

    [ObservableProperty]
    private double _latencyMs;

    [ObservableProperty]
    private bool _showChat;

    [ObservableProperty]
    private int _unreadChatCount;

    public ChatViewModel ChatVM { get; } = new();

    public HostViewModel(AppSettings settings)
    {
        _settings = settings;
        // Backing fields are set directly so the generated change hooks do not run. Going through
        // UseFixedCredentials here would save settings and could replace the password during
        // construction.
        _useFixedCredentials = _settings.UseFixedCredentials;
        _autoStartHosting = _settings.AutoStartHosting;

        // Generate initial password
        if (_settings.UseFixedCredentials && !string.IsNullOrEmpty(_settings.FixedPassword))
        {
            _localPassword = _settings.FixedPassword;
        }
        else
        {
            // Outside fixed mode, a fresh password from PasswordGenerator is made on every launch.
            _localPassword = PasswordGenerator.Generate(6);
        }

        SetupCoordinator();
        InitChatVM();
        // Fire-and-forget; CheckForUpdateAsync catches its own exceptions.
        _ = CheckForUpdateAsync();

        // Auto-start hosting if enabled and we have fixed credentials
        if (_settings.AutoStartHosting && _settings.UseFixedCredentials &&
            !string.IsNullOrEmpty(_settings.FixedPassword))
        {
            // Queued on the dispatcher, so it runs after the constructor returns. IsSharing is set
            // before the await so the button shows the stop state at once. The text and icon are
            // raised by hand because they are computed from IsSharing.
            _ = Application.Current?.Dispatcher.InvokeAsync(async () =>
            {
                IsSharing = true;
                OnPropertyChanged(nameof(ShareButtonText));
                OnPropertyChanged(nameof(ShareButtonIcon));
                await _coordinator.StartHostingAsync(_settings.FixedPassword, _settings.FixedID, _settings);
            });
        }
    }

    private void InitChatVM()
    {
        // The chat panel's close button hides the panel by clearing ShowChat.
        ChatVM.OnCloseRequested = () => ShowChat = false;
    }

    private void SetupCoordinator()
    {
        // Chat sent from this screen goes through the same coordinator and is labelled "host".
        ChatVM.SetCoordinator(_coordinator);

        _coordinator.OnStatusChanged += (status, text) =>
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Status = status;
                StatusText = text;
                OnPropertyChanged(nameof(IsConnected));
            });
        };

        _coordinator.OnIdAssigned += (id) =>
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                LocalID = id;
                OnPropertyChanged(nameof(FormattedID));
                // In fixed mode the assigned ID is stored, so later starts pass it back through
                // FixedID.
                if (UseFixedCredentials)
                {
                    _settings.FixedID = id;
                    _settings.Save();
                }
            });
        };

        _coordinator.OnChatReceived += (msg) =>
        {
            // AddReceivedMessage dispatches by itself. The unread count only grows while the chat
            // is hidden; OnShowChatChanged resets it when the chat opens.
            ChatVM.AddReceivedMessage(msg.Sender, msg.Text, msg.Timestamp);
            if (!ShowChat)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    UnreadChatCount++;
                    OnPropertyChanged(nameof(HasUnreadChat));
                });
            }
        };

        _coordinator.OnLatencyUpdated += (ms) =>
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                LatencyMs = ms;
                OnPropertyChanged(nameof(LatencyText));
            });
        };
    }

    public string FormattedID => IDFormatter.Format(LocalID);
    public string DisplayPassword => string.IsNullOrEmpty(LocalPassword) ? "------" : LocalPassword;
    public bool IsConnected => Status == ConnectionStatus.Connected;
    public bool HasUnreadChat => UnreadChatCount > 0;
    public string ShareButtonText => IsSharing ? "Stop delen" : "Start delen";
    /// <summary>
    /// F0 rounds to whole milliseconds, e.g. 12.6 gives "13 ms".
    /// </summary>
    public string LatencyText => $"{LatencyMs:F0} ms";
    public string ShareButtonIcon => IsSharing ? "\uE71A" : "\uE768"; // Stop : Play

    [RelayCommand]
    private async Task ToggleSharing()
    {
        // The flag flips before the await, so the button changes immediately. A second click
        // during a slow start takes the stop branch.
        IsSharing = !IsSharing;
        OnPropertyChanged(nameof(ShareButtonText));
        OnPropertyChanged(nameof(ShareButtonIcon));
        if (IsSharing)
        {
            // Only fixed mode passes the stored ID; otherwise null is passed.
            var customID = UseFixedCredentials ? _settings.FixedID : null;
            await _coordinator.StartHostingAsync(LocalPassword, customID, _settings);
        }
        else
        {
            await _coordinator.StopHostingAsync();
        }
    }

    [RelayCommand]
    private void RefreshPassword()
    {
        // The password is frozen in fixed mode and while sharing, because a running share was
        // started with the current value.
        if (UseFixedCredentials || IsSharing) return;
        LocalPassword = PasswordGenerator.Generate(6);
        OnPropertyChanged(nameof(DisplayPassword));
    }

    [RelayCommand]
    private void CopyPassword()
    {
        if (!string.IsNullOrEmpty(LocalPassword))
        {
            Clipboard.SetText(LocalPassword);
        }
    }

    public async Task CleanupAsync()
    {
        // Hosting is stopped before Dispose so an active session is ended through the coordinator
        // first.
        if (IsSharing)
        {
            await _coordinator.StopHostingAsync();
            IsSharing = false;
        }
        _coordinator.Dispose();
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            await Task.Delay(3000); // Wait until app is fully started

            var checker = new UpdateChecker();
            var update = await checker.CheckForUpdateAsync();
            if (update == null) return;

            // Check skipped version
            if (!string.IsNullOrEmpty(_settings.SkippedVersion) && _settings.SkippedVersion == update.Version)
            {
                // An update matching the stored skipped version is logged and ignored. An empty
                // stored value never matches.
                DebugLog.Write($"[UpdateChecker] Versie {update.Version} overgeslagen door gebruiker");
                return;
            }

            // Falls back to 1.0.0 when the assembly has no version.
            var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version("1.0.0");
            // Build is -1 when the version has only two parts and is shown as 0, e.g. 2.3 becomes
            // "2.3.0".
            var currentStr = $"{current.Major}.{current.Minor}.{(current.Build < 0 ? 0 : current.Build)}";

            Application.Current?.Dispatcher.Invoke(() =>
            {
                var dlg = new Views.UpdateDialog(update.Version, currentStr, update.DownloadUrl, update.ReleaseNotes);
                dlg.Owner = Application.Current.MainWindow;
                dlg.ShowDialog();

                // ShowDialog blocks until the dialog closes, so SkipThisVersion reflects the
                // user's choice.
                if (dlg.SkipThisVersion)
                {
                    _settings.SkippedVersion = update.Version;
                    _settings.Save();
                }
            });
        }
        catch (Exception ex)
        {
            // Every failure is logged and swallowed, so the fire-and-forget task never faults.
            DebugLog.Write($"[UpdateChecker] Fout: {ex.Message}");
        }
    }

    /// <summary>
    /// Generated change hooks raise the computed properties derived from each field, since those
    /// have no notification of their own.
    /// </summary>
    partial void OnStatusChanged(ConnectionStatus value)
    {
        OnPropertyChanged(nameof(IsConnected));
    }

    partial void OnLocalIDChanged(string value)
    {
        OnPropertyChanged(nameof(FormattedID));
    }

    partial void OnLocalPasswordChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayPassword));
    }

    /// <summary>
    /// Turning fixed mode on stores the current password. Turning it off clears the stored ID and
    /// password and, when not sharing, generates a new password.
    /// </summary>
    partial void OnUseFixedCredentialsChanged(bool value)
    {
        _settings.UseFixedCredentials = value;
        OnPropertyChanged(nameof(LockIcon));
        if (value)
        {
            // The password currently shown becomes the fixed one, so it is reused on the next
            // launch and by auto-start.
            _settings.FixedPassword = LocalPassword;
        }
        else
        {
            _settings.FixedID = "";
            _settings.FixedPassword = "";
            // An active share keeps the password it runs with. A new one also fires
            // OnLocalPasswordChanged, so DisplayPassword is raised twice.
            if (!IsSharing) LocalPassword = PasswordGenerator.Generate(6);
            OnPropertyChanged(nameof(DisplayPassword));
        }
        // Settings are saved in both branches, so the mode survives a restart.
        _settings.Save();
    }

    public string LockIcon => UseFixedCredentials ? "\uE72E" : "\uE785"; // Lock : Unlock

    partial void OnAutoStartHostingChanged(bool value)
    {
        // Saved immediately, but it only takes effect at the next launch, because the constructor
        // is the only place that reads it.
        _settings.AutoStartHosting = value;
        _settings.Save();
    }

    partial void OnShowChatChanged(bool value)
    {
        if (value)
        {
            // Opening the chat counts all messages as read.
            UnreadChatCount = 0;
            OnPropertyChanged(nameof(HasUnreadChat));
        }
    }
}
