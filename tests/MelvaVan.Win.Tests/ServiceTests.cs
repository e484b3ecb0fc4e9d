using System.Text;
using MelvaVan.Win.Models;
using MelvaVan.Win.Services;
using MelvaVanApi;

namespace MelvaVan.Win.Tests;

public class ServiceTests : UiTest
{
    // Debian's openvpn runs this without a TUN device or root.
    private static readonly byte[] RunnableProfile = Encoding.UTF8.GetBytes("dev null\nproto udp\nremote 127.0.0.1 1194\nnobind\nverb 3\n");

    [Fact]
    public async Task Key_provisioning_decrypts_for_the_current_key_only()
    {
        using var service = new KeyProvisioningService();
        // The payload is sealed to this service's current public key.
        var payload = PayloadSealer.Seal(await service.GeneratePublicKeyBase64Async(), Encoding.UTF8.GetBytes("secret profile"));
        Assert.Equal("secret profile", Encoding.UTF8.GetString(await service.DecryptPayloadAsync(payload.Ct, payload.N, payload.T, payload.D)));

        var tamperedTag = Convert.FromBase64String(payload.T);
        // Flipping one bit of the tag must make decryption fail.
        tamperedTag[0] ^= 1;
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DecryptPayloadAsync(payload.Ct, payload.N, Convert.ToBase64String(tamperedTag), payload.D));

        // Dispose is called here and again by using, so it must tolerate a second call; afterwards
        // nothing decrypts.
        service.Dispose();
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DecryptPayloadAsync(payload.Ct, payload.N, payload.T, payload.D));
        // A freshly generated key pair still cannot open a payload sealed to the old one.
        await service.GeneratePublicKeyBase64Async();
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DecryptPayloadAsync(payload.Ct, payload.N, payload.T, payload.D));
    }

    [Fact]
    public async Task OpenVpn_starts_reports_its_output_and_stops_with_its_profile_deleted()
    {
        using var service = new OpenVpnService();
        Assert.True(service.SetManualPath(OpenVpnStandIn));
        var lines = new List<string>();
        // Output is raised on another thread, hence the lock.
        service.OutputReceived += (_, line) => { lock (lines) lines.Add(line); };

        var result = await service.StartAsync(RunnableProfile);
        Assert.True(result.Success, result.Error);
        Assert.True(service.IsRunning);
        // Exactly one temp profile must exist, so a leftover melvavan-*.ovpn file fails this test.
        var profile = Directory.GetFiles(Path.GetTempPath(), "melvavan-*.ovpn").Single();
        lock (lines) Assert.Contains(lines, line => line.Contains("OpenVPN"));

        await service.StopAsync();
        Assert.False(service.IsRunning);
        Assert.False(File.Exists(profile));

        // An unknown option makes openvpn exit, and StartAsync reports this as a failure instead
        // of throwing.
        var rejected = await service.StartAsync(Encoding.UTF8.GetBytes("no-such-option\n"));
        Assert.False(rejected.Success);
        Assert.StartsWith("OpenVPN exited with code", rejected.Error);
        await service.StopAsync();
    }

    [Fact]
    public void OpenVpn_is_detected_under_Program_Files_and_a_chosen_path_is_kept()
    {
        var service = new OpenVpnService();
        service.Detect();
        // Nothing is installed yet.
        Assert.False(service.IsDetected);

        var installed = InstallOpenVpn(OpenVpnStandIn);
        service.Detect();
        Assert.Equal(installed, service.OpenVpnExePath);

        var otherName = Path.Combine(Folder, "vpn.exe");
        File.WriteAllText(otherName, "");
        Assert.False(service.SetManualPath(otherName));
        Assert.True(service.SetManualPath(OpenVpnStandIn));
        // A manually set path survives Detect even with an installed copy present.
        service.Detect();
        Assert.Equal(OpenVpnStandIn, service.OpenVpnExePath);
    }

    [Fact]
    public async Task Api_errors_become_messages_and_a_404_revoke_counts_as_revoked()
    {
        // One answer per request, in the order the calls are made.
        var answers = new Queue<(int, string)>(new[] { (401, ""), (404, ""), (400, "{\"error\":\"Profile already assigned.\"}") });
        using var server = Serve(_ => answers.Dequeue(), out var url);
        // The trailing slash is trimmed to check that the client builds URLs without it.
        var credentials = new Credentials { ApiUrl = url.TrimEnd('/'), ApiKey = "key" };
        var api = new VpnApiService();

        var unauthorized = await Assert.ThrowsAsync<InvalidOperationException>(() => api.DownloadProfileAsync(credentials, "public key"));
        Assert.Equal("Server returned 401 (Unauthorized).", unauthorized.Message);
        // A 404 on revoke counts as revoked.
        Assert.True(await api.RevokeProfileAsync(credentials, "p1"));
        var conflict = await Assert.ThrowsAsync<InvalidOperationException>(() => api.RevokeProfileAsync(credentials, "p1"));
        // The body's "error" field becomes the exception message.
        Assert.Equal("Profile already assigned.", conflict.Message);
    }
}
