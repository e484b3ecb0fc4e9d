/*
 * Builds a WinForms panel that turns a stored API credential into either a running OpenVPN session
 * or a saved .ovpn file, and keeps the server-side profile assignment in step with the locally
 * saved one. A connect revokes any recorded profile, generates a fresh public key, asks the API
 * for an encrypted profile, decrypts it in memory, then launches OpenVPN or writes the bytes to
 * disk. The issued profile id is written into the saved credentials only after that launch or save
 * succeeds. Disconnect, the Revoke button and a 1.5 s timer that notices a vanished OpenVPN
 * process each revoke the recorded profile and clear it. The _isBusy flag and _state feed
 * RefreshInfo, which sets labels and button enablement and is called on entry to and exit from
 * each long operation.
 */
using MelvaVan.Win.Models;
using MelvaVan.Win.Services;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelvaVan.Win.UI;

public sealed partial class ConnectionPanel : UserControl
{
    private const string AppName = "MelvaVan";
    /// <summary>
    /// With a value of 2, one user click can run ConnectAsync at most three times: retryCount 0
    /// fails and retries with 1, that fails and retries with 2, and at 2 the check 2 &lt; 2 is
    /// false, so the error is shown.
    /// </summary>
    private const int MaxAssignmentConflictRetries = 2;

    /// <summary>
    /// Each panel owns its own service instances; Dispose at the end of this class releases the
    /// provisioning and OpenVPN ones.
    /// </summary>
    private readonly CredentialService _credentials = new();
    private readonly OpenVpnService _openVpn = new();
    private readonly KeyProvisioningService _provisioning = new();
    private readonly VpnApiService _vpnApi = new();

    private readonly Label _titleLabel;
    private readonly Label _statusLabel;
    private readonly Label _credInfoLabel;
    private readonly Label _openVpnInfoLabel;
    private readonly CheckBox _enableLoggingCheckBox;
    private readonly TextBox _logTextBox;
    private readonly Button _connectButton;
    private readonly Button _browseOpenVpnButton;
    private readonly Button _reprovisionButton;
    private readonly Button _revokeButton;
    private readonly CheckBox _saveProfileCheckBox;
    private readonly System.Windows.Forms.Timer _stateTimer;

    /// <summary>
    /// Read live from the checkbox on every use. It decides whether OpenVPN must be detected, what
    /// the OpenVPN label says, and whether a decrypted profile is saved or launched.
    /// </summary>
    private bool SaveProfileModeEnabled => _saveProfileCheckBox.Checked;

    /// <summary>
    /// Raised only by the re-provision button. The panel does no re-provisioning itself; whoever
    /// subscribes handles it.
    /// </summary>
    public event EventHandler? ReprovisionRequested;

    /// <summary>
    /// Drives the status label and the Connect/Disconnect caption, and tells the timer whether a
    /// live connection is expected.
    /// </summary>
    private ConnectionState _state = ConnectionState.Disconnected;
    /// <summary>
    /// Set for the whole of a connect, disconnect or revoke. Click handlers and the timer return
    /// early while it is true, and RefreshInfo disables the buttons.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Guards the timer handler across its awaits, so a later tick cannot start a second
    /// unexpected-disconnect cleanup while one is still running.
    /// </summary>
    private bool _handlingUnexpectedDisconnect;

    public ConnectionPanel()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(24);

        _titleLabel = new Label
        {
            Text = AppName,
            Font = new Font(Font.FontFamily, 18f, FontStyle.Bold),
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 20)
        };

        _statusLabel = new Label
        {
            Text = "Disconnected",
            Font = new Font(Font.FontFamily, 13f, FontStyle.Regular),
            AutoSize = true,
            Dock = DockStyle.Top,
            ForeColor = Color.Gray,
            Margin = new Padding(0, 0, 0, 16)
        };

        // Starts disabled. The RefreshInfo call at the end of the constructor enables it once
        // credentials exist and OpenVPN is found or save mode is on.
        _connectButton = new Button
        {
            Text = "Connect",
            Height = 44,
            Width = 200,
            Font = new Font(Font.FontFamily, 11f, FontStyle.Bold),
            Enabled = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Margin = new Padding(0, 0, 0, 20)
        };
        _connectButton.Click += OnConnectClick;

        _credInfoLabel = new Label
        {
            Text = "",
            AutoSize = true,
            Dock = DockStyle.Top,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 0, 0, 4)
        };

        _openVpnInfoLabel = new Label
        {
            Text = "",
            AutoSize = true,
            Dock = DockStyle.Top,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 0, 0, 16)
        };

        _enableLoggingCheckBox = new CheckBox
        {
            Text = "Enable Logging",
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 8)
        };
        _enableLoggingCheckBox.CheckedChanged += OnLoggingCheckedChanged;

        // Hidden until logging is enabled. AppendLog writes nothing while the checkbox is clear,
        // so the box only ever holds lines logged while it was on.
        _logTextBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = false,
            Height = 120,
            Dock = DockStyle.Top,
            Visible = false,
            Font = new Font("Consolas", 9f, FontStyle.Regular),
            Margin = new Padding(0, 0, 0, 12)
        };

        _reprovisionButton = new Button
        {
            Text = "Re-provision API Key...",
            Height = 30,
            Width = 180,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Margin = new Padding(0, 0, 8, 8)
        };
        // Only forwards the click as an event with this panel as sender.
        _reprovisionButton.Click += (_, _) => ReprovisionRequested?.Invoke(this, EventArgs.Empty);

        _revokeButton = new Button
        {
            Text = "Revoke Current Profile",
            Height = 30,
            Width = 180,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Margin = new Padding(0, 0, 8, 8)
        };
        _revokeButton.Click += OnRevokeClick;

        _saveProfileCheckBox = new CheckBox
        {
            Text = "Save .ovpn file instead of connecting",
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 8)
        };
        _saveProfileCheckBox.CheckedChanged += OnSaveProfileCheckBoxChanged;

        _browseOpenVpnButton = new Button
        {
            Text = "Browse for OpenVPN...",
            Height = 30,
            Width = 180,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Margin = new Padding(0, 0, 0, 8)
        };
        _browseOpenVpnButton.Click += OnBrowseOpenVpn;

        // The three secondary buttons use anchoring rather than docking, so they are placed in a
        // wrapping flow row that is itself docked to the top.
        var buttonRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 12)
        };
        buttonRow.Controls.Add(_reprovisionButton);
        buttonRow.Controls.Add(_revokeButton);
        buttonRow.Controls.Add(_browseOpenVpnButton);

        var primaryRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 16)
        };
        primaryRow.Controls.Add(_connectButton);

        // Controls are added in the reverse of their on-screen order. With DockStyle.Top the
        // control added last is docked first and sits highest, so the title ends up at the top and
        // the log box at the bottom.
        Controls.Add(_logTextBox);
        Controls.Add(_enableLoggingCheckBox);
        Controls.Add(_saveProfileCheckBox);
        Controls.Add(buttonRow);
        Controls.Add(_openVpnInfoLabel);
        Controls.Add(_credInfoLabel);
        Controls.Add(primaryRow);
        Controls.Add(_statusLabel);
        Controls.Add(_titleLabel);

        // AppendLog posts to the UI thread when it is called from another thread, so this handler
        // works whichever thread raises the event.
        _openVpn.OutputReceived += OnOpenVpnOutputReceived;

        // A WinForms timer ticks on the UI thread, so its handler can read state and touch
        // controls directly. The 1500 ms interval is how long an exited OpenVPN process can go
        // unnoticed.
        _stateTimer = new System.Windows.Forms.Timer();
        _stateTimer.Interval = 1500;
        _stateTimer.Tick += OnStateTimerTick;
        _stateTimer.Start();

        RefreshInfo();
    }

    /// <summary>
    /// Reloads credentials from the store on every call instead of caching them, so the labels and
    /// buttons reflect whatever the connect and revoke flows last saved.
    /// </summary>
    public void RefreshInfo()
    {
        var cred = _credentials.Load();

        if (cred is not null)
        {
            // Shows at most the first eight characters of the key id. For example, "abcdefghij"
            // becomes "abcdefgh...", while an id of eight characters or fewer is shown whole.
            var masked = cred.KeyId.Length > 8 ? cred.KeyId[..8] + "..." : cred.KeyId;
            var profile = string.IsNullOrWhiteSpace(cred.CurrentProfileId)
                ? "Profile: none"
                : "Profile: " + cred.CurrentProfileId;
            _credInfoLabel.Text = $"Key ID: {masked}  |  API: {cred.ApiUrl}{Environment.NewLine}{profile}";
        }
        else
        {
            _credInfoLabel.Text = "No credentials loaded.";
        }

        // Detection is skipped while a process is running, which leaves the current detection
        // result and path as they are.
        if (!_openVpn.IsRunning)
        {
            _openVpn.Detect();
        }

        if (_openVpn.IsDetected)
        {
            _openVpnInfoLabel.Text = "OpenVPN: " + _openVpn.OpenVpnExePath;
            _openVpnInfoLabel.ForeColor = SystemColors.GrayText;
        }
        else if (SaveProfileModeEnabled)
        {
            _openVpnInfoLabel.Text = "OpenVPN not required when saving profile to file.";
            _openVpnInfoLabel.ForeColor = SystemColors.GrayText;
        }
        else
        {
            _openVpnInfoLabel.Text = "OpenVPN not found. Install from openvpn.net or browse manually.";
            _openVpnInfoLabel.ForeColor = Color.OrangeRed;
        }

        // A running process also enables the button, because the same button then acts as
        // Disconnect.
        _connectButton.Enabled =
            !_isBusy &&
            cred is not null &&
            (_openVpn.IsDetected || _openVpn.IsRunning || SaveProfileModeEnabled);
        // Revoke needs a recorded profile id. Empty strings written by ClearAssignedProfile count
        // as none.
        _revokeButton.Enabled =
            !_isBusy &&
            cred is not null &&
            !string.IsNullOrWhiteSpace(cred.CurrentProfileId);
        _browseOpenVpnButton.Enabled = !_isBusy;
        _reprovisionButton.Enabled = !_isBusy;

        UpdateStateDisplay();
    }

    private void UpdateStateDisplay()
    {
        var (text, color) = _state switch
        {
            ConnectionState.Disconnected => ("Disconnected", Color.Gray),
            ConnectionState.Connecting => ("Connecting...", Color.Orange),
            ConnectionState.Connected => ("Connected", Color.Green),
            ConnectionState.Disconnecting => ("Disconnecting...", Color.Orange),
            ConnectionState.Error => ("Error", Color.Red),
            _ => ("Unknown", Color.Gray)
        };

        _statusLabel.Text = text;
        _statusLabel.ForeColor = color;
        // Only Connected and Disconnecting show "Disconnect", but OnConnectClick also disconnects
        // whenever a process is running, whatever the caption.
        _connectButton.Text = _state == ConnectionState.Connected || _state == ConnectionState.Disconnecting
            ? "Disconnect"
            : "Connect";
    }

    /// <summary>
    /// async void event handler. The _isBusy check drops clicks that arrive while another operation
    /// is still awaiting.
    /// </summary>
    private async void OnConnectClick(object? sender, EventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        // If connected or OpenVPN process is still running, treat as disconnect
        if (_state == ConnectionState.Connected || _openVpn.IsRunning)
        {
            AppendLog("Disconnect requested by user.");
            await DisconnectAsync();
            return;
        }

        AppendLog("Connect requested by user.");
        await ConnectAsync();
    }

    /// <summary>
    /// retryCount counts only automatic retries after an assignment conflict; user clicks always
    /// start at 0.
    /// </summary>
    private async Task ConnectAsync(int retryCount = 0)
    {
        var cred = _credentials.Load();
        if (cred is null)
        {
            AppendLog("Connect aborted because no saved credentials were found.");
            MessageBox.Show("No credentials are available. Complete the API key setup first.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // OpenVPN is needed only when launching. Detect is run again here so an installation made
        // since the last refresh is picked up.
        if (!SaveProfileModeEnabled)
        {
            _openVpn.Detect();
            if (!_openVpn.IsDetected)
            {
                AppendLog("Connect aborted because OpenVPN was not detected.");
                MessageBox.Show(
                    "OpenVPN was not found. Install it from openvpn.net or browse to openvpn.exe manually.",
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RefreshInfo();
                return;
            }
        }

        // Busy state and Connecting are set before any network call, and RefreshInfo then disables
        // every button for the duration.
        _isBusy = true;
        SetState(ConnectionState.Connecting);
        RefreshInfo();

        // Declared outside the try so the catch can revoke an already issued profile and the
        // finally can wipe the decrypted bytes.
        GetClientProfileResponse? downloadedProfile = null;
        byte[]? ovpnBytes = null;
        try
        {
            // Any recorded profile is revoked before a new one is requested. If this throws,
            // downloadedProfile is still null, so the catch skips the cleanup revoke.
            await RevokePreviousProfileAsync(cred);
            AppendLog("Generating a fresh PQ public key for the VPN profile request.");
            // A new key is generated for every request, and an empty result is treated as failure.
            var publicKeyBase64 = await _provisioning.GeneratePublicKeyBase64Async();
            if (string.IsNullOrWhiteSpace(publicKeyBase64))
            {
                throw new InvalidOperationException("Failed to generate a PQ public key for the VPN request.");
            }

            AppendLog("Requesting an encrypted VPN profile from the API.");
            downloadedProfile = await _vpnApi.DownloadProfileAsync(cred, publicKeyBase64);
            AppendLog("Encrypted VPN profile received. ovpnId=" + downloadedProfile.OvpnId);
            AppendLog("Decrypting the VPN profile payload in memory.");
            // The four response fields are passed unchanged to the provisioning service, which
            // returns the plaintext profile bytes or null.
            ovpnBytes = await _provisioning.DecryptPayloadAsync(downloadedProfile.Ct, downloadedProfile.N, downloadedProfile.T, downloadedProfile.D);
            if (ovpnBytes is null || ovpnBytes.Length == 0)
            {
                throw new InvalidOperationException("Failed to decrypt the VPN profile returned by the server.");
            }

            if (SaveProfileModeEnabled)
            {
                // Returns the written path, or null when the dialog was not confirmed.
                var saved = await SaveProfileToFileAsync(downloadedProfile, ovpnBytes);
                // A cancelled dialog records nothing, so the issued profile is revoked at once, as
                // on a failure, and no assignment is left behind on the server.
                if (saved is null)
                {
                    await TryRevokeIssuedProfileAsync(cred, downloadedProfile.OvpnId);
                    SetState(ConnectionState.Disconnected);
                    AppendLog("VPN profile save was cancelled by the user.");
                    return;
                }

                // Recording the id means the next connect, disconnect or revoke will revoke this
                // saved profile on the server.
                SaveAssignedProfile(cred, downloadedProfile);
                SetState(ConnectionState.Disconnected);
                AppendLog("VPN profile saved to file. Profile ID: " + cred.CurrentProfileId);
                return;
            }

            AppendLog("Launching OpenVPN.");
            // A start failure is turned into an exception so that the catch block revokes the
            // just-issued profile and stops OpenVPN.
            var startResult = await _openVpn.StartAsync(ovpnBytes);
            if (!startResult.Success)
            {
                throw new InvalidOperationException(startResult.Error ?? "OpenVPN failed to start.");
            }

            // The assignment is saved only after OpenVPN has started, so a failed start leaves no
            // id recorded locally.
            SaveAssignedProfile(cred, downloadedProfile);
            SetState(ConnectionState.Connected);
            AppendLog("VPN connected with profile " + cred.CurrentProfileId + ".");
        }
        catch (Exception ex)
        {
            // Cleans up only a profile the server actually issued. TryRevokeIssuedProfileAsync
            // logs its own failure, so ex remains the error reported.
            if (downloadedProfile is not null && !string.IsNullOrWhiteSpace(downloadedProfile.OvpnId))
            {
                AppendLog("Connection failed after profile issue. Attempting cleanup revoke for " + downloadedProfile.OvpnId + ".");
                await TryRevokeIssuedProfileAsync(cred, downloadedProfile.OvpnId);
            }

            // Stops OpenVPN on every failure path, including failures that happen before a launch
            // was attempted.
            await _openVpn.StopAsync();
            SetState(ConnectionState.Disconnected);
            var errorMessage = ex.Message;
            // Conflicts are recognised only from the exception message text; see
            // IsAssignmentConflict.
            if (IsAssignmentConflict(errorMessage))
            {
                AppendLog("Profile assignment conflict: " + errorMessage);
                if (retryCount < MaxAssignmentConflictRetries)
                {
                    AppendLog($"This can happen when multiple requests compete for the same profile. Retrying... (attempt {retryCount + 1}/{MaxAssignmentConflictRetries})");
                    // Clear the current profile assignment to retry
                    if (!string.IsNullOrWhiteSpace(cred.CurrentProfileId))
                    {
                        // Clears only the local record without calling the server, so the retry
                        // does not try to revoke that id again in RevokePreviousProfileAsync.
                        ClearAssignedProfile(cred);
                    }
                    // Brief delay before retry to reduce contention
                    await Task.Delay(1000);
                    // The retry runs inside this catch with its own try/finally. When it returns,
                    // this call's finally still runs, wiping this attempt's bytes and refreshing
                    // the UI a second time.
                    await ConnectAsync(retryCount + 1);
                    return;
                }

                AppendLog("Max retry attempts reached for assignment conflict. Please try again manually.");
            }
            // Reached for every non-conflict error and for a conflict that has used up its
            // retries.
            AppendLog("Connection failed: " + errorMessage);
            MessageBox.Show(errorMessage, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // On every exit path (saved, launched, cancelled or failed) the decrypted profile held
            // in this array is overwritten with zeros.
            if (ovpnBytes is not null)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(ovpnBytes);
            }
            _provisioning.Dispose();
            _isBusy = false;
            RefreshInfo();
        }
    }

    /// <summary>
    /// Stops the process first and then revokes. A revoke failure becomes a warning, and the state
    /// still ends as Disconnected.
    /// </summary>
    private async Task DisconnectAsync()
    {
        _isBusy = true;
        SetState(ConnectionState.Disconnecting);
        RefreshInfo();

        string? warningMessage = null;

        try
        {
            AppendLog("Stopping OpenVPN.");
            await _openVpn.StopAsync();

            // Credentials are reloaded from the store rather than taken from the connect call, so
            // the revoke uses the most recently saved profile id.
            var cred = _credentials.Load();
            if (cred is not null && !string.IsNullOrWhiteSpace(cred.CurrentProfileId))
            {
                try
                {
                    AppendLog("Revoking assigned profile " + cred.CurrentProfileId + ".");
                    await RevokeAssignedProfileAsync(cred);
                }
                catch (Exception ex)
                {
                    warningMessage = ex.Message;
                }
            }

            SetState(ConnectionState.Disconnected);
            AppendLog("VPN disconnected.");
        }
        catch (Exception ex)
        {
            SetState(ConnectionState.Disconnected);
            warningMessage = ex.Message;
        }
        finally
        {
            _isBusy = false;
            RefreshInfo();
        }

        // Shown after the finally block, so busy is already cleared and the buttons are re-enabled
        // before the modal box appears.
        if (!string.IsNullOrWhiteSpace(warningMessage))
        {
            AppendLog("Disconnect completed with warning: " + warningMessage);
            MessageBox.Show(
                "Disconnected, but the VPN profile could not be fully revoked." + Environment.NewLine + Environment.NewLine + warningMessage,
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// While connected or while a process runs, the work goes to DisconnectAsync, which both stops
    /// OpenVPN and revokes. Otherwise only the stored profile is revoked.
    /// </summary>
    private async void OnRevokeClick(object? sender, EventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        if (_state == ConnectionState.Connected || _openVpn.IsRunning)
        {
            await DisconnectAsync();
            return;
        }

        var cred = _credentials.Load();
        if (cred is null || string.IsNullOrWhiteSpace(cred.CurrentProfileId))
        {
            AppendLog("Revoke requested but no current profile was assigned.");
            MessageBox.Show("No VPN profile is currently assigned.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _isBusy = true;
        RefreshInfo();
        try
        {
            AppendLog("Revoking assigned profile " + cred.CurrentProfileId + ".");
            await RevokeAssignedProfileAsync(cred);
            // Has no effect when the state is already Disconnected, because SetState ignores a
            // repeated state.
            SetState(ConnectionState.Disconnected);
            AppendLog("Assigned profile revoked.");
            MessageBox.Show("The current VPN profile was revoked.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            AppendLog("Profile revoke failed: " + ex.Message);
            MessageBox.Show(ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _isBusy = false;
            RefreshInfo();
        }
    }

    /// <summary>
    /// Does nothing without a recorded id. The local record is cleared only if the server call did
    /// not throw, so a failed revoke keeps the id and it can be revoked again later.
    /// </summary>
    private async Task RevokeAssignedProfileAsync(Credentials credentials)
    {
        if (string.IsNullOrWhiteSpace(credentials.CurrentProfileId))
        {
            return;
        }

        // The id is captured before clearing so the log line can still name it.
        var profileId = credentials.CurrentProfileId;
        await _vpnApi.RevokeProfileAsync(credentials, credentials.CurrentProfileId);
        ClearAssignedProfile(credentials);
        AppendLog("Profile " + profileId + " revoked and cleared from local credentials.");
    }

    /// <summary>
    /// Used for a profile that was issued but not yet recorded in credentials. Exceptions are
    /// logged and swallowed so they cannot replace the caller's original error.
    /// </summary>
    private async Task TryRevokeIssuedProfileAsync(Credentials credentials, string ovpnId)
    {
        try
        {
            await _vpnApi.RevokeProfileAsync(credentials, ovpnId);
            AppendLog("Cleanup revoke succeeded for profile " + ovpnId + ".");
        }
        catch (Exception ex)
        {
            AppendLog("Cleanup revoke failed for profile " + ovpnId + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Exceptions propagate to the caller, so a failed revoke stops the connect before any new
    /// profile is requested.
    /// </summary>
    private async Task RevokePreviousProfileAsync(Credentials credentials)
    {
        // Revoke the current profile if one is assigned
        if (!string.IsNullOrWhiteSpace(credentials.CurrentProfileId))
        {
            AppendLog("Revoking current profile " + credentials.CurrentProfileId + " before requesting a new one.");
            await RevokeAssignedProfileAsync(credentials);
        }

        AppendLog("Clean state ensured for new profile request.");
    }

    /// <summary>
    /// Any exception while writing the file propagates to ConnectAsync, whose catch then revokes
    /// the issued profile.
    /// </summary>
    private async Task<string?> SaveProfileToFileAsync(GetClientProfileResponse profile, byte[] ovpnBytes)
    {
        using var saveDialog = new SaveFileDialog
        {
            Filter = "OpenVPN Profile (*.ovpn)|*.ovpn|All files (*.*)|*.*",
            FileName = BuildProfileFileName(profile),
            Title = "Save VPN Profile"
        };

        if (saveDialog.ShowDialog() != DialogResult.OK)
        {
            return null;
        }

        await File.WriteAllBytesAsync(saveDialog.FileName, ovpnBytes);
        AppendLog("VPN profile saved to: " + saveDialog.FileName);
        MessageBox.Show(
            "VPN profile saved successfully to:\n" + saveDialog.FileName,
            AppName,
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        return saveDialog.FileName;
    }

    /// <summary>
    /// Handles the case where the state is still Connected but the OpenVPN process is no longer
    /// running, for example after it exits on its own.
    /// </summary>
    private async void OnStateTimerTick(object? sender, EventArgs e)
    {
        if (_isBusy || _handlingUnexpectedDisconnect)
        {
            return;
        }

        // Returns on every tick except when the state is Connected and no process is running.
        if (_state != ConnectionState.Connected || _openVpn.IsRunning)
        {
            return;
        }

        // State is set to Disconnected before the first await, so later ticks also stop at the
        // state check; the flag adds a guard for the duration of the cleanup.
        _handlingUnexpectedDisconnect = true;
        SetState(ConnectionState.Disconnected);
        AppendLog("OpenVPN process ended unexpectedly.");
        RefreshInfo();

        try
        {
            var cred = _credentials.Load();
            if (cred is not null && !string.IsNullOrWhiteSpace(cred.CurrentProfileId))
            {
                try
                {
                    AppendLog("Revoking assigned profile " + cred.CurrentProfileId + " after unexpected disconnect.");
                    await RevokeAssignedProfileAsync(cred);
                }
                catch (Exception ex)
                {
                    AppendLog("Failed to revoke assigned profile after unexpected disconnect: " + ex.Message);
                    MessageBox.Show(
                        "The VPN connection ended, but the assigned profile could not be revoked." + Environment.NewLine + Environment.NewLine + ex.Message,
                        AppName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }
        finally
        {
            _handlingUnexpectedDisconnect = false;
            RefreshInfo();
        }
    }

    /// <summary>
    /// SetManualPath decides whether the chosen file is acceptable. On rejection nothing is
    /// refreshed and the label keeps its previous text.
    /// </summary>
    private void OnBrowseOpenVpn(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Locate openvpn.exe",
            Filter = "openvpn.exe|openvpn.exe|All executables (*.exe)|*.exe",
            FileName = "openvpn.exe"
        };

        if (dialog.ShowDialog() == DialogResult.OK)
        {
            if (_openVpn.SetManualPath(dialog.FileName))
            {
                AppendLog("Manual OpenVPN path selected: " + dialog.FileName);
                RefreshInfo();
            }
            else
            {
                AppendLog("Rejected manual OpenVPN path: " + dialog.FileName);
                MessageBox.Show(
                    "The selected file does not appear to be a valid openvpn.exe.",
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    private void OnLoggingCheckedChanged(object? sender, EventArgs e)
    {
        _logTextBox.Visible = _enableLoggingCheckBox.Checked;
        if (_enableLoggingCheckBox.Checked)
        {
            AppendLog("Logging enabled.");
        }
    }

    /// <summary>
    /// Refreshes because both the Connect enablement and the OpenVPN label depend on the mode.
    /// </summary>
    private void OnSaveProfileCheckBoxChanged(object? sender, EventArgs e)
    {
        RefreshInfo();
        AppendLog(SaveProfileModeEnabled
            ? "Profile save mode enabled."
            : "Connection mode enabled.");
    }

    /// <summary>
    /// Mutates the caller's credentials object and persists it. The name falls back to the id when
    /// the server sent no profile name.
    /// </summary>
    private void SaveAssignedProfile(Credentials credentials, GetClientProfileResponse profile)
    {
        credentials.CurrentProfileId = profile.OvpnId;
        credentials.CurrentProfileName = string.IsNullOrWhiteSpace(profile.ProfileName)
            ? profile.OvpnId
            : profile.ProfileName;
        _credentials.Save(credentials);
    }

    /// <summary>
    /// Empty strings are used for "no profile", and every check in this class tests for them with
    /// IsNullOrWhiteSpace.
    /// </summary>
    private void ClearAssignedProfile(Credentials credentials)
    {
        credentials.CurrentProfileId = string.Empty;
        credentials.CurrentProfileName = string.Empty;
        _credentials.Save(credentials);
    }

    /// <summary>
    /// Case-insensitive substring match. For example, "Profile ALREADY ASSIGNED to key" matches,
    /// while "assigned already" does not.
    /// </summary>
    private static bool IsAssignmentConflict(string errorMessage)
    {
        return errorMessage.Contains("already assigned", StringComparison.OrdinalIgnoreCase) ||
               errorMessage.Contains("AssignmentConflict", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Split drops invalid filename characters, and RemoveEmptyEntries collapses each run of them
    /// into one underscore. For example, ProfileName "a/b" becomes "a_b.ovpn" and "x//y" becomes
    /// "x_y.ovpn".
    /// </summary>
    private static string BuildProfileFileName(GetClientProfileResponse profile)
    {
        var preferredName = string.IsNullOrWhiteSpace(profile.ProfileName)
            ? "melvavan-" + profile.OvpnId + ".ovpn"
            : profile.ProfileName + ".ovpn";

        preferredName = string.Join("_", preferredName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        if (!string.IsNullOrWhiteSpace(preferredName))
        {
            return preferredName;
        }

        return "melvavan-" + profile.OvpnId + ".ovpn";
    }

    private void OnOpenVpnOutputReceived(object? sender, string line)
    {
        AppendLog("[OpenVPN] " + line);
    }

    /// <summary>
    /// Ignores a repeat of the current state, so no duplicate log line is written. It does not
    /// repaint anything; callers rely on RefreshInfo, which ends in UpdateStateDisplay.
    /// </summary>
    private void SetState(ConnectionState state)
    {
        if (_state == state)
        {
            return;
        }

        _state = state;
        AppendLog($"State changed to {_state}.");
    }

    /// <summary>
    /// The timestamp is taken on the calling thread. Calls from other threads are posted with
    /// BeginInvoke and do not wait for the line to appear.
    /// </summary>
    private void AppendLog(string message)
    {
        if (!_enableLoggingCheckBox.Checked || IsDisposed)
        {
            return;
        }

        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action<string>(AppendLogCore), line);
            }
            catch (ObjectDisposedException)
            {
            }

            return;
        }

        AppendLogCore(line);
    }

    /// <summary>
    /// A newline is added only between lines, so the box never starts with a blank line. Moving the
    /// caret to the end scrolls the newest line into view.
    /// </summary>
    private void AppendLogCore(string line)
    {
        if (IsDisposed)
        {
            return;
        }

        if (_logTextBox.TextLength > 0)
        {
            _logTextBox.AppendText(Environment.NewLine);
        }

        _logTextBox.AppendText(line);
        _logTextBox.SelectionStart = _logTextBox.TextLength;
        _logTextBox.ScrollToCaret();
    }

    /// <summary>
    /// The output handler is unsubscribed first so no further lines arrive for a disposed control,
    /// and the timer is stopped so no tick runs during teardown.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _openVpn.OutputReceived -= OnOpenVpnOutputReceived;
            _stateTimer.Stop();
            _stateTimer.Dispose();
            _provisioning.Dispose();
            _openVpn.Dispose();
        }

        base.Dispose(disposing);
    }
}
