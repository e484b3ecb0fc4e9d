using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelvaVan.Win.Models;
using MelvaVan.Win.Services;

namespace MelvaVan.Win.UI;

/// <summary>
/// Key provisioning: the user sends the generated public key to the server's administrator, who
/// answers with the API key encrypted to it as an EncryptedBlob. Only the private key held by this
/// panel can open that blob, so the API key never travels in plain text.
/// </summary>
public sealed class SetupPanel : UserControl
{
    private const string AppName = "MelvaVan";

    private readonly CredentialService _credentials = new();
    private readonly KeyProvisioningService _provisioning = new();

    private readonly TextBox _publicKeyTextBox;
    private readonly TextBox _blobTextBox;

    public event EventHandler? ProvisioningComplete;

    public SetupPanel()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(24);

        var titleLabel = new Label
        {
            Text = AppName,
            Font = new Font(Font.FontFamily, 18f, FontStyle.Bold),
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 20)
        };

        var publicKeyLabel = new Label
        {
            Text = "1. Generate a public key and send it to your administrator.",
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 8)
        };

        var generateButton = new Button
        {
            Text = "Generate Public Key",
            Height = 30,
            Width = 180,
            Margin = new Padding(0, 0, 0, 8)
        };
        generateButton.Click += OnGenerateClick;

        _publicKeyTextBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Height = 80,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 16)
        };

        var blobLabel = new Label
        {
            Text = "2. Paste the encrypted key blob you received, then Save.",
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 8)
        };

        _blobTextBox = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Height = 120,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 8)
        };

        var saveButton = new Button
        {
            Text = "Save",
            Height = 30,
            Width = 120,
            Margin = new Padding(0, 0, 0, 8)
        };
        saveButton.Click += OnSaveClick;

        var generateRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        generateRow.Controls.Add(generateButton);
        var saveRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        saveRow.Controls.Add(saveButton);

        // Controls docked to the top stack in reverse order of adding, so the title, added last,
        // appears at the top.
        Controls.Add(saveRow);
        Controls.Add(_blobTextBox);
        Controls.Add(blobLabel);
        Controls.Add(_publicKeyTextBox);
        Controls.Add(generateRow);
        Controls.Add(publicKeyLabel);
        Controls.Add(titleLabel);
    }

    private async void OnGenerateClick(object? sender, EventArgs e)
    {
        // A new key replaces the old one, so a blob made for an earlier key no longer opens.
        _publicKeyTextBox.Text = await _provisioning.GeneratePublicKeyBase64Async();
    }

    private async void OnSaveClick(object? sender, EventArgs e)
    {
        var blobText = _blobTextBox.Text.Trim();
        if (blobText.Length == 0)
        {
            ShowError("Paste the encrypted key blob first.");
            return;
        }

        EncryptedBlob? blob;
        try
        {
            blob = JsonSerializer.Deserialize(blobText, CredentialsJsonContext.Default.EncryptedBlob);
        }
        catch (JsonException)
        {
            blob = null;
        }

        if (blob is null || new[] { blob.Kid, blob.Url, blob.Ct, blob.N, blob.T, blob.D }.Any(string.IsNullOrWhiteSpace))
        {
            ShowError("The key blob is not valid. Paste the whole blob you received.");
            return;
        }

        byte[]? apiKeyBytes = null;
        try
        {
            // Throws when no public key was generated or the blob was made for another key.
            apiKeyBytes = await _provisioning.DecryptPayloadAsync(blob.Ct, blob.N, blob.T, blob.D);
            _credentials.Save(new Credentials
            {
                ApiUrl = blob.Url,
                ApiKey = Encoding.UTF8.GetString(apiKeyBytes),
                KeyId = blob.Kid
            });
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            return;
        }
        finally
        {
            if (apiKeyBytes is not null)
            {
                CryptographicOperations.ZeroMemory(apiKeyBytes);
            }
        }

        ProvisioningComplete?.Invoke(this, EventArgs.Empty);
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _provisioning.Dispose();
        }

        base.Dispose(disposing);
    }
}
