/*
 * Holds the chat transcript and sends typed text through whichever send delegate was set last, the
 * coordinator's or one supplied by the caller. Outgoing text is trimmed, echoed locally as an own
 * message on the UI dispatcher, then handed to the delegate. Incoming messages are appended
 * through the dispatcher too. Closing clears IsOpen and tells the owner through OnCloseRequested.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObviRo.Models;
using ObviRo.Services;

namespace ObviRo.ViewModels;

public partial class ChatViewModel : ObservableObject
{
    private AppCoordinator? _coordinator;
    private Func<string, Task>? _sendAction;
    /// <summary>
    /// Sender label for locally echoed messages. SetCoordinator resets it to "host" and
    /// SetSendAction overrides it, so whichever call runs last wins.
    /// </summary>
    private string _senderRole = "host";

    public ObservableCollection<ChatMessage> Messages { get; } = new();

    public void SetCoordinator(AppCoordinator coordinator)
    {
        _coordinator = coordinator;
        _sendAction = coordinator.SendChatAsync;
        _senderRole = "host";
    }

    public void SetSendAction(Func<string, Task> sendAction, string senderRole = "viewer")
    {
        _sendAction = sendAction;
        _senderRole = senderRole;
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _inputText = "";

    [ObservableProperty]
    private bool _isOpen;

    public Action? OnCloseRequested { get; set; }

    public bool CanSend => !string.IsNullOrWhiteSpace(InputText);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task Send()
    {
        // CanExecute already checks the text, but a direct call or a missing delegate still lands
        // here. Without a delegate nothing is shown or sent.
        if (_sendAction == null || string.IsNullOrWhiteSpace(InputText)) return;

        var text = InputText.Trim();
        // Clearing the input re-evaluates CanSend through NotifyCanExecuteChangedFor, so the send
        // button disables until new text is typed.
        InputText = "";

        // Add to local display
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            Messages.Add(new ChatMessage
            {
                Sender = _senderRole,
                Text = text,
                Timestamp = DateTime.Now,
                IsOwn = true
            });
        });

        await _sendAction!.Invoke(text);
    }

    public void AddReceivedMessage(string sender, string text, ulong timestamp)
    {
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            Messages.Add(new ChatMessage
            {
                Sender = sender,
                Text = text,
                Timestamp = DateTimeOffset.FromUnixTimeMilliseconds((long)timestamp).LocalDateTime
            });
        });
    }

    [RelayCommand]
    private void Close()
    {
        IsOpen = false;
        OnCloseRequested?.Invoke();
    }
}
