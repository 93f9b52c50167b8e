using ObviRo.Helpers;
using ObviRo.Models;
using ObviRo.Networking;
using ObviRo.Protocol;

namespace ObviRo.Services;

/// <summary>
/// Checks licence keys with the licence server, which answers on the relay's socket.
/// </summary>
public class LicenseService
{
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Asks the server about a key. Throws when the server can't be reached or gives no answer.
    /// </summary>
    public Task<LicenseResultMessage> ValidateAsync(string key) => ValidateAsync(key, AppSettings.Load().RelayUrl);

    /// <summary>
    /// Asks again about the stored key: a refusal clears the licence, an unreachable server keeps it.
    /// </summary>
    public async Task RevalidateOnStartupAsync(AppSettings settings)
    {
        if (string.IsNullOrEmpty(settings.LicenseKey)) return;
        try
        {
            var result = await ValidateAsync(settings.LicenseKey, settings.RelayUrl);
            if (result.Valid)
            {
                settings.Licensee = result.Licensee ?? settings.Licensee;
                settings.LicenseExpiresAt = result.ExpiresAt ?? "";
                settings.Save();
            }
            else
            {
                DebugLog.Log("License", $"Licentie geweigerd: {result.Message}");
                settings.ClearLicense();
            }
        }
        catch (Exception ex)
        {
            DebugLog.Error("License", "Licentieserver niet bereikbaar; licentie blijft behouden", ex);
        }
    }

    private static async Task<LicenseResultMessage> ValidateAsync(string key, string relayUrl)
    {
        using var ws = new WebSocketManager(relayUrl);
        var answer = new TaskCompletionSource<LicenseResultMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        ws.OnTextMessage += json =>
        {
            if (ProtocolEncoder.DecodeType(json) == "license_result"
                && ProtocolEncoder.Decode<LicenseResultMessage>(json) is { } result)
                answer.TrySetResult(result);
        };
        ws.OnDisconnected += _ => answer.TrySetException(new IOException("Verbinding met de licentieserver verbroken"));

        using var cts = new CancellationTokenSource(AnswerTimeout);
        await ws.ConnectAsync(cts.Token);
        try
        {
            await ws.SendTextAsync(ProtocolEncoder.Encode(new ValidateLicenseMessage { Key = key }));
            return await answer.Task.WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException("Geen antwoord van de licentieserver");
        }
        finally
        {
            await ws.DisconnectAsync();
        }
    }
}
