/*
 * Checks the setup panel's key provisioning from end to end. It shows a public key, seals an API
 * key to it and pastes the JSON blob twice: first with an empty kid, which must raise an error
 * dialog and write no credentials file, then intact, which must open the connection panel and save
 * the decrypted key.
 */
using System.Text;
using System.Text.Json;
using MelvaVan.Win.Services;
using MelvaVan.Win.UI;
using MelvaVanApi;

namespace MelvaVan.Win.Tests;

public class SetupPanelTests : UiTest
{
    [Fact]
    public void Provisioning_saves_the_decrypted_key_and_refuses_a_broken_blob()
    {
        using var form = ShowMainForm();
        Click(form, "Generate Public Key");
        var publicKey = Find<TextBox>(form, box => box.ReadOnly).Text;
        var sealedKey = PayloadSealer.Seal(publicKey, Encoding.UTF8.GetBytes("the-api-key"));
        var blob = new Dictionary<string, object> { ["v"] = 1, ["kid"] = "kid-1", ["url"] = "http://127.0.0.1:5080/", ["ct"] = sealedKey.Ct, ["n"] = sealedKey.N, ["t"] = sealedKey.T, ["d"] = sealedKey.D };
        var blobBox = Find<TextBox>(form, box => !box.ReadOnly);

        // Only kid is blanked, so the rejection comes from that field alone.
        blob["kid"] = "";
        blobBox.Text = JsonSerializer.Serialize(blob);
        Click(form, "Save");
        // The base class's dialog timer records the message box text, and pumping lets the async
        // save handler finish.
        PumpUntil(() => DialogMessages.Count == 1);
        Assert.Equal("The key blob is not valid. Paste the whole blob you received.", DialogMessages[0]);
        Assert.False(File.Exists(CredentialsFile));

        blob["kid"] = "kid-1";
        blobBox.Text = JsonSerializer.Serialize(blob);
        Click(form, "Save");
        // Reaching ConnectionPanel signals that the save succeeded.
        PumpUntil(() => form.Controls[0] is ConnectionPanel);
        var saved = new CredentialService().Load()!;
        Assert.Equal(("http://127.0.0.1:5080/", "kid-1", "the-api-key"), (saved.ApiUrl, saved.KeyId, saved.ApiKey));
    }
}
