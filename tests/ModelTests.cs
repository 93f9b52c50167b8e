/*
 * Network-free checks of settings persistence, licence expiry, the challenge response and the
 * video frame header layout. Shares the Settings collection with LicenseTests so the two never
 * write the settings file at the same time.
 */
using ObviRo.Helpers;
using ObviRo.Models;
using ObviRo.Protocol;

namespace ObviRo.Tests;

[Collection("Settings")]
public class ModelTests
{
    [Fact]
    public void SettingsSurviveSaveAndLoadAndClearLicenseIsSaved()
    {
        // The expiry lies thirty days ahead in yyyy-MM-dd form, so the loaded settings count as
        // licensed.
        var settings = new AppSettings
        {
            RelayUrl = "ws://127.0.0.1:1",
            UseFixedCredentials = true,
            FixedID = "123456789",
            LicenseKey = "KEY-1234-5678",
            Licensee = "Jansen BV",
            LicenseExpiresAt = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"),
            RecentConnections = { new RecentConnection { RemoteId = "987654321" } }
        };
        settings.Save();

        var loaded = AppSettings.Load();
        Assert.Equal("ws://127.0.0.1:1", loaded.RelayUrl);
        Assert.True(loaded.UseFixedCredentials);
        Assert.Equal("123456789", loaded.FixedID);
        Assert.Equal("987654321", Assert.Single(loaded.RecentConnections).RemoteId);
        Assert.True(loaded.IsLicensed);

        // ClearLicense must write the file itself: the next Load no longer sees the licence, while
        // unrelated fields such as FixedID remain.
        loaded.ClearLicense();
        var cleared = AppSettings.Load();
        Assert.False(cleared.IsLicensed);
        Assert.Null(cleared.Licensee);
        Assert.Equal("123456789", cleared.FixedID);
    }

    [Fact]
    public void ExpiredLicenceDoesNotCount()
    {
        // A key with yesterday's expiry date does not count.
        var settings = new AppSettings { LicenseKey = "KEY", LicenseExpiresAt = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") };
        Assert.False(settings.IsLicensed);
    }

    [Fact]
    public void ChallengeResponseDependsOnPasswordAndNonce()
    {
        var answer = CryptoHelper.ChallengeResponse("abc123", "nonce-1");
        Assert.Equal(answer, CryptoHelper.ChallengeResponse("abc123", "nonce-1"));
        Assert.NotEqual(answer, CryptoHelper.ChallengeResponse("abc124", "nonce-1"));
        Assert.NotEqual(answer, CryptoHelper.ChallengeResponse("abc123", "nonce-2"));
        // The response must not contain the password as plain text.
        Assert.DoesNotContain("abc123", answer);
    }

    [Fact]
    public void FrameHeaderIsBigEndianWithPayloadBehind()
    {
        var frame = VideoFrameHeader.BuildFrame(VideoFrameHeader.FlagKeyframe, 0x01020304, 7, new byte[1000]);
        Assert.Equal(VideoFrameHeader.Size + 1000, frame.Length);
        // The header is 14 bytes: the flag as byte 1, then 0x01020304 as 1,2,3,4, then 7 as
        // 0,0,0,7, then the payload length 1000 as 0,0,0x03,0xE8, with the payload after it.
        Assert.Equal(new byte[] { 1, 1, 1, 2, 3, 4, 0, 0, 0, 7, 0, 0, 0x03, 0xE8 }, frame[..VideoFrameHeader.Size]);

        byte[] idrWithSps = { 0, 0, 0, 1, 0x67, 0xAA, 0, 0, 0, 1, 0x65, 0xBB };
        // A sample with two start-code units yields both flags combined, while the single-unit
        // sample yields none.
        Assert.Equal(VideoFrameHeader.FlagKeyframe | VideoFrameHeader.FlagParameterSets, VideoFrameHeader.DetectNalFlags(idrWithSps));
        Assert.Equal(0, VideoFrameHeader.DetectNalFlags(new byte[] { 0, 0, 0, 1, 0x41, 0xCC }));
    }
}
