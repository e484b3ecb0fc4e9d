using MelvaVan.Win.Models;
using MelvaVan.Win.Services;
using MelvaVan.Win.UI;

namespace MelvaVan.Win.Tests;

public class MainFormTests : UiTest
{
    /// <summary>
    /// The KeyId is long enough to be shortened on screen.
    /// </summary>
    private static readonly Credentials Saved = new() { ApiUrl = "http://127.0.0.1:9/", ApiKey = "key", KeyId = "abcdef123456", CurrentProfileId = "p1" };

    [Fact]
    public void Start_shows_setup_without_credentials_and_the_connection_screen_with_them()
    {
        using (var form = ShowMainForm())
        {
            Assert.IsType<SetupPanel>(Assert.Single(form.Controls.Cast<Control>()));
        }

        new CredentialService().Save(Saved);
        using (var form = ShowMainForm())
        {
            Assert.IsType<ConnectionPanel>(Assert.Single(form.Controls.Cast<Control>()));
        }
    }

    [Fact]
    public void Credentials_round_trip_and_a_file_that_lacks_fields_loads_them_empty()
    {
        var service = new CredentialService();
        Assert.Null(service.Load());
        service.Save(Saved);
        Assert.Equal("abcdef123456", service.Load()!.KeyId);

        // Missing keyId and currentProfileId load as empty strings, not null.
        File.WriteAllText(CredentialsFile, "{\"apiUrl\":\"http://h/\",\"apiKey\":\"k\"}");
        var loaded = service.Load()!;
        Assert.Equal(("http://h/", "k", "", ""), (loaded.ApiUrl, loaded.ApiKey, loaded.KeyId, loaded.CurrentProfileId));

        // Malformed JSON loads as null, the same as no file.
        File.WriteAllText(CredentialsFile, "{not json");
        Assert.Null(service.Load());
    }

    [Fact]
    public void Connection_info_masks_the_key_id_and_tells_whether_OpenVPN_was_found()
    {
        new CredentialService().Save(Saved);
        using var form = ShowMainForm();
        var panel = (ConnectionPanel)form.Controls[0];
        // Only the first eight characters of the KeyId are shown, followed by "...".
        Assert.True(Shows(panel, $"Key ID: abcdef12...  |  API: http://127.0.0.1:9/{Environment.NewLine}Profile: p1"));
        Assert.True(Shows(panel, "OpenVPN not found. Install from openvpn.net or browse manually."));
        // Connect stays disabled while OpenVPN is not found.
        Assert.False(Find<Button>(panel, button => button.Text == "Connect").Enabled);

        var exe = InstallOpenVpn(OpenVpnStandIn);
        // RefreshInfo repeats detection after the install.
        panel.RefreshInfo();
        Assert.True(Shows(panel, "OpenVPN: " + exe));
        Assert.True(Find<Button>(panel, button => button.Text == "Connect").Enabled);
    }

    [Fact]
    public void Reprovision_asks_then_shows_setup_and_keeps_the_saved_key()
    {
        new CredentialService().Save(Saved);
        var before = File.ReadAllText(CredentialsFile);
        using var form = ShowMainForm();

        // Answers the confirmation question.
        DialogAnswer = DialogResult.Yes;
        Click(form, "Re-provision API Key...");
        PumpUntil(() => form.Controls.Count == 1 && form.Controls[0] is SetupPanel);
        Assert.Contains("The old key will remain active until the new one is saved.", Assert.Single(DialogMessages));
        // The credentials file is untouched until a new key is saved.
        Assert.Equal(before, File.ReadAllText(CredentialsFile));
    }
}
