/*
 * These tests check the licensing client without a working licence: the hardware id, the serial
 * checks and a License whose server port has nothing listening on it. Each licence test writes
 * into its own TempDir, and LicenseManager.Configure sets the client before LoadOrCreate reads the
 * file.
 */
using System.Net;
using System.Net.Sockets;
using ValsaRo.Licensing;
using ValsaRo.Licensing.Internal;

namespace SelreNia.Tests;

public class LicensingTests
{
    // Right length and alphabet, wrong checksum: no serial that passes any check is written here.
    const string Serial = "ABCDE-FGHJK-LMNPQ-RSTUV";

    [Fact]
    public void HardwareId_IsStable()
    {
        // Current caches its first result, so both calls return the same string.
        Assert.Equal(HardwareId.Current(), HardwareId.Current());
        Assert.False(string.IsNullOrWhiteSpace(HardwareId.Current()));
    }

    [Theory]
    [InlineData(Serial)] // checksum
    [InlineData("ABCDE-FGHJK-LMNPQ-RSTU")]
    [InlineData("ABCDE-FGHJK-LMNPQ-RST0V")] // 0 is not in the alphabet
    [InlineData(null)]
    public void SerialValidator_Rejects(string? serial) => Assert.False(SerialValidator.IsValid(serial));

    /// <summary>
    /// The worked case: surrounding spaces, dashes, inner spaces and the leading "test" go, and the
    /// rest is upper-cased, which leaves twenty letters.
    /// </summary>
    [Fact]
    public void SerialValidator_Normalizes() =>
        Assert.Equal("ABCDEFGHJKLMNPQRSTUV", SerialValidator.Normalize(" test-abcde-fghjk lmnpq-rstuv "));

    /// <summary>The program's own options (placeholder key), with no server on the port.</summary>
    static License Open(TempDir d)
    {
        // Port 0 lets the system pick a free loopback port. The listener is stopped straight away,
        // so the URL points at a port where no server answers.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        LicenseManager.Configure(new LicenseOptions { ApiBaseUrl = $"http://127.0.0.1:{port}/api/v1", PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n<PUBLIC_KEY_PLACEHOLDER>\n-----END PUBLIC KEY-----" });
        return LicenseManager.LoadOrCreate(d.File("license.json"), "vu-titler");
    }

    [Fact]
    public async Task License_NoFileNoServer()
    {
        using var d = new TempDir();
        var lic = Open(d);

        Assert.False(lic.IsActivated);
        Assert.Equal(LicenseStatus.NotActivated, await lic.CheckAsync());
        // The serial fails here without setting LastError; only the failed ping afterwards records
        // an error.
        Assert.Equal(ActivationResult.InvalidSerial, await lic.ActivateAsync(Serial));
        Assert.Null(lic.LastError);
        Assert.False(await lic.PingAsync(TestContext.Current.CancellationToken));
        Assert.NotNull(lic.LastError);
        // With nothing activated, deactivating still reports success and leaves the licence
        // inactive.
        Assert.True(await lic.DeactivateAsync());
        Assert.False(lic.IsActivated);
    }

    [Fact]
    public async Task License_UnsignedFileIsNotActive()
    {
        using var d = new TempDir();
        // Serial, product and hardware id match this machine and the check-in is current, so only
        // the signature decides whether the licence counts. It does not count, and deactivating it
        // reports failure.
        File.WriteAllText(d.File("license.json"), $$"""
            {"payload":{"serial":"{{Serial}}","product_slug":"vu-titler","hardware_id":"{{HardwareId.Current()}}","last_check_in":"{{DateTime.UtcNow:O}}"},"signature":"AAAA"}
            """);
        var lic = Open(d);

        Assert.False(lic.IsActivated);
        Assert.Equal(LicenseStatus.NotActivated, await lic.CheckAsync());
        Assert.False(await lic.DeactivateAsync());
    }
}
