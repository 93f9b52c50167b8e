/*
 * Runs UpdateChecker against a one-shot HttpListener on a free loopback port that serves a feed
 * naming a given version, and checks that only a newer version is reported.
 */
using System.Net;
using System.Text;
using ObviRo.Services;

namespace ObviRo.Tests;

public class UpdateCheckerTests
{
    [Fact]
    public async Task ReportsOnlyANewerVersion()
    {
        // The program's own version is 1.0.0.
        Assert.Equal("2.1.0", (await CheckWithFeedAsync("2.1.0"))?.Version);
        // An equal version is not an update, so the checker returns null.
        Assert.Null(await CheckWithFeedAsync("1.0.0"));
    }

    private static async Task<UpdateInfo?> CheckWithFeedAsync(string version)
    {
        // Each call gets its own port and listener. The serve task answers one request; awaiting
        // it afterwards surfaces any failure on the listener side.
        int port = RelayFixture.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(
                $"{{\"version\":\"{version}\",\"downloadUrl\":\"https://example.invalid/setup.exe\",\"releaseNotes\":\"Nieuw\"}}");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        var update = await new UpdateChecker($"http://127.0.0.1:{port}/latest.json").CheckForUpdateAsync();
        await serve;
        return update;
    }
}
