namespace ObviRo.Models;

/// <summary>
/// One line in the chat panel; IsOwn marks what this side sent.
/// </summary>
public class ChatMessage
{
    public string Sender { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public bool IsOwn { get; set; }
}
