/*
 * Tests LicenseService against the test relay, which refuses keys, and against an address where
 * nothing answers. The Settings collection stops these tests running in parallel with ModelTests,
 * since both save and load the same settings file.
 */
using ObviRo.Models;
using ObviRo.Services;

namespace ObviRo.Tests;

[Collection("Settings")]
public class LicenseTests
{
    [Fact]
    public async Task TheLicenceServerRefusesAndNothingIsStored()
    {
        using var relay = new RelayFixture();
        // ValidateAsync gets no address, so it must find this relay through the saved settings.
        new AppSettings { RelayUrl = relay.Url }.Save();

        var result = await new LicenseService().ValidateAsync("ABCD-EFGH-IJKL-MNOP");

        Assert.False(result.Valid);
        Assert.False(string.IsNullOrEmpty(result.Message));
        Assert.False(AppSettings.Load().IsLicensed);
    }

    [Fact]
    public async Task RevalidationClearsARefusedKeyAndKeepsItWhenTheServerIsAway()
    {
        var unreachable = new AppSettings { RelayUrl = "ws://127.0.0.1:9", LicenseKey = "ABCD-EFGH-IJKL-MNOP", Licensee = "Jansen BV" };
        await new LicenseService().RevalidateOnStartupAsync(unreachable);
        // When the server cannot be reached, the stored key stays, so an offline start keeps the
        // licence.
        Assert.True(unreachable.IsLicensed);

        using var relay = new RelayFixture();
        var refused = new AppSettings { RelayUrl = relay.Url, LicenseKey = "ABCD-EFGH-IJKL-MNOP", Licensee = "Jansen BV" };
        await new LicenseService().RevalidateOnStartupAsync(refused);
        Assert.False(refused.IsLicensed);
        // The refusal is persisted, not only set on the object.
        Assert.False(AppSettings.Load().IsLicensed);
    }

    [Fact]
    public async Task ValidationThrowsWhenTheServerCannotBeReached()
    {
        new AppSettings { RelayUrl = "ws://127.0.0.1:9" }.Save();
        await Assert.ThrowsAnyAsync<Exception>(() => new LicenseService().ValidateAsync("ABCD"));
    }
}
