using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using MelvaVan.Win.Models;
using MelvaVan.Win.Services;
using MelvaVan.Win.UI;

namespace MelvaVan.Win.Tests;

/// <summary>
/// The connection jobs, driven through ConnectionPanel's buttons as MainForm shows it, against the
/// stand-in API server and Debian's openvpn behind the stand-in openvpn.exe.
/// </summary>
public class ConnectionPanelTests : UiTest, IClassFixture<StubServer>
{
    private readonly StubServer _server;

    public ConnectionPanelTests(StubServer server) => _server = server;

    /// <summary>
    /// Reads the credentials file again on every access, so each assertion sees what the panel last
    /// saved.
    /// </summary>
    private static Credentials Saved => new CredentialService().Load()!;

    /// <summary>
    /// Provisions through the setup screen, as a user does with the key the administrator sends.
    /// </summary>
    private MainForm ShowConnectionPanel()
    {
        var form = ShowMainForm();
        Click(form, "Generate Public Key");
        // The generated public key is in the read-only box; the server's provisioning answer is
        // pasted into the editable one, as a user would paste the blob.
        Find<TextBox>(form, box => !box.ReadOnly).Text = _server.Post("admin/provision", Find<TextBox>(form, box => box.ReadOnly).Text).Body;
        Click(form, "Save");
        // Saving finishes asynchronously, and the connection panel then replaces the setup panel.
        PumpUntil(() => form.Controls[0] is ConnectionPanel);
        // Tests below read profile ids and OpenVPN output from the log box, so logging is switched
        // on here.
        Find<CheckBox>(form, box => box.Text == "Enable Logging").Checked = true;
        return form;
    }

    private MainForm Connect()
    {
        InstallOpenVpn(OpenVpnStandIn);
        // OpenVPN is installed before the panel is shown; a later install is only picked up by
        // RefreshInfo, and Connect stays disabled until then.
        var form = ShowConnectionPanel();
        Click(form, "Connect");
        PumpUntil(() => Shows(form, "Connected"));
        return form;
    }

    /// <summary>
    /// The log is identified as the multiline read-only box.
    /// </summary>
    private static string Log(Control form) => Find<TextBox>(form, box => box.Multiline && box.ReadOnly).Text;

    /// <summary>
    /// A revoke answering NotFound shows the profile was already revoked by the panel.
    /// </summary>
    private HttpStatusCode RevokeOnServer(string ovpnId) =>
        _server.Post("api/client/profile/revoke", $"{{\"ovpnId\":\"{ovpnId}\"}}", Saved.ApiKey).Status;

    [Fact]
    public void Connect_starts_OpenVPN_records_the_profile_and_logs_its_output()
    {
        using var form = Connect();
        Assert.True(OpenVpnOf(form.Controls[0]).IsRunning);
        Assert.NotEmpty(Saved.CurrentProfileId);
        Assert.True(Shows(form, "Disconnect"));
        // Output arrives asynchronously; each line carries a "[yyyy-MM-dd HH:mm:ss] [OpenVPN] "
        // prefix.
        PumpUntil(() => Regex.IsMatch(Log(form), @"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] \[OpenVPN\] ", RegexOptions.Multiline));
    }

    [Fact]
    public void Disconnect_stops_OpenVPN_and_revokes_the_profile()
    {
        using var form = Connect();
        var ovpnId = Saved.CurrentProfileId;
        Click(form, "Disconnect");
        PumpUntil(() => Shows(form, "Connect"));
        Assert.False(OpenVpnOf(form.Controls[0]).IsRunning);
        Assert.Empty(Saved.CurrentProfileId);
        Assert.Equal(HttpStatusCode.NotFound, RevokeOnServer(ovpnId));
        // A normal disconnect shows no dialog.
        Assert.Empty(DialogMessages);
    }

    [Fact]
    public void OpenVPN_ending_by_itself_revokes_the_profile()
    {
        using var form = Connect();
        var ovpnId = Saved.CurrentProfileId;
        var openVpn = OpenVpnOf(form.Controls[0]);
        ((Process)openVpn.GetType().GetField("_process", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(openVpn)).Kill();
        // Cleanup after an unexpected exit runs asynchronously.
        PumpUntil(() => Saved.CurrentProfileId.Length == 0);
        Assert.True(Shows(form, "Disconnected"));
        Assert.Equal(HttpStatusCode.NotFound, RevokeOnServer(ovpnId));
    }

    [Fact]
    public void A_failed_start_revokes_the_issued_profile_and_shows_the_error()
    {
        // /bin/false exits at once with code 1, so the start fails after a profile was issued.
        InstallOpenVpn("/bin/false");
        using var form = ShowConnectionPanel();
        Click(form, "Connect");
        PumpUntil(() => DialogMessages.Count == 1);
        Assert.Equal("OpenVPN exited with code 1.", DialogMessages[0]);
        Assert.Empty(Saved.CurrentProfileId);
        // With CurrentProfileId cleared, the issued id is only found in the log.
        var ovpnId = Regex.Match(Log(form), @"ovpnId=(\w+)").Groups[1].Value;
        // The cleanup revoke can finish after the error dialog, so wait for its log line.
        PumpUntil(() => Log(form).Contains("Cleanup revoke succeeded for profile " + ovpnId));
        Assert.Equal(HttpStatusCode.NotFound, RevokeOnServer(ovpnId));
    }

    [Fact]
    public void An_assignment_conflict_is_retried_twice()
    {
        var requests = 0;
        // Every request answers 409, and the counter shows which attempt's error reached the
        // dialog: 3 means the first try plus two retries. Interlocked because requests may be
        // served on other threads.
        using var server = Serve(_ => (409, $"{{\"error\":\"Profile already assigned ({Interlocked.Increment(ref requests)}).\"}}"), out var url);
        // Saved credentials make MainForm open straight on the connection panel, aimed at this
        // server.
        new CredentialService().Save(new Credentials { ApiUrl = url, ApiKey = "key", KeyId = "kid" });
        InstallOpenVpn(OpenVpnStandIn);
        using var form = ShowMainForm();
        Click(form, "Connect");
        PumpUntil(() => DialogMessages.Count == 1);
        Assert.Equal("Profile already assigned (3).", DialogMessages[0]);
    }

    /// <summary>
    /// Saves the profile to a file in save mode, without OpenVPN.
    /// </summary>
    private (MainForm Form, string File) SaveProfile()
    {
        var form = ShowConnectionPanel();
        Find<CheckBox>(form, box => box.Text == "Save .ovpn file instead of connecting").Checked = true;
        // Save mode needs no OpenVPN, and none is installed here.
        Assert.True(Shows(form, "OpenVPN not required when saving profile to file."));
        FileToChoose = Path.Combine(Folder, "saved.ovpn");
        Click(form, "Connect");
        PumpUntil(() => DialogMessages.Count == 1);
        return (form, FileToChoose);
    }

    [Fact]
    public void Save_writes_the_decrypted_profile_and_records_it()
    {
        var (form, file) = SaveProfile();
        using (form)
        {
            Assert.Equal("VPN profile saved successfully to:\n" + file, DialogMessages[0]);
            // The file starts with the header the server put in the profile, so it holds the
            // decrypted content.
            Assert.StartsWith("# MelvaVan profile " + Saved.CurrentProfileId + "\n", File.ReadAllText(file));
        }
    }

    [Fact]
    public void A_cancelled_save_revokes_the_issued_profile()
    {
        using var form = ShowConnectionPanel();
        Find<CheckBox>(form, box => box.Text == "Save .ovpn file instead of connecting").Checked = true;
        // FileToChoose is left unset here, and the log records the save as cancelled.
        Click(form, "Connect");
        PumpUntil(() => Log(form).Contains("VPN profile save was cancelled by the user."));
        Assert.Empty(Saved.CurrentProfileId);
        Assert.Equal(HttpStatusCode.NotFound, RevokeOnServer(Regex.Match(Log(form), @"ovpnId=(\w+)").Groups[1].Value));
    }

    [Fact]
    public void Revoke_clears_the_current_profile()
    {
        var (form, _) = SaveProfile();
        using (form)
        {
            var ovpnId = Saved.CurrentProfileId;
            Click(form, "Revoke Current Profile");
            // The first dialog was the save confirmation.
            PumpUntil(() => DialogMessages.Count == 2);
            Assert.Equal("The current VPN profile was revoked.", DialogMessages[1]);
            Assert.Empty(Saved.CurrentProfileId);
            Assert.Equal(HttpStatusCode.NotFound, RevokeOnServer(ovpnId));
        }
    }

    [Fact]
    public void Browse_accepts_openvpn_exe_and_refuses_another_file()
    {
        // This test never contacts the API; the credentials only get the form past setup.
        new CredentialService().Save(new Credentials { ApiUrl = "http://127.0.0.1:9/", ApiKey = "key" });
        using var form = ShowMainForm();
        FileToChoose = OpenVpnStandIn;
        Click(form, "Browse for OpenVPN...");
        Assert.True(Shows(form, "OpenVPN: " + OpenVpnStandIn));

        FileToChoose = Path.Combine(Folder, "vpn.exe");
        // The file exists but is refused.
        File.WriteAllText(FileToChoose, "");
        Click(form, "Browse for OpenVPN...");
        Assert.Equal("The selected file does not appear to be a valid openvpn.exe.", Assert.Single(DialogMessages));
        // A refused choice keeps the previous path.
        Assert.True(Shows(form, "OpenVPN: " + OpenVpnStandIn));
    }
}
