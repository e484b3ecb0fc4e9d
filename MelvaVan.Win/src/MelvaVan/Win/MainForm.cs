/*
 * The main window hosts one panel at a time, picked by whether the credential service loads stored
 * credentials: the connection panel if it does, otherwise the setup panel. ShowActivePanel
 * disposes whatever panel is present and rebuilds, and runs again when setup raises
 * ProvisioningComplete. Re-provisioning from the connection panel, after a Yes in the confirmation
 * box, switches straight to setup without clearing stored credentials.
 */
using MelvaVan.Win.Services;
using MelvaVan.Win.UI;

namespace MelvaVan.Win
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// At most one of these two panels is non-null; every path nulls or disposes the other
        /// before creating one.
        /// </summary>
        private SetupPanel? _setupPanel;
        private ConnectionPanel? _connectionPanel;
        private readonly CredentialService _credentials = new CredentialService();

        public MainForm()
        {
            Text = "MelvaVan";
            Width = 520;
            Height = 540;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(480, 380);

            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            ShowActivePanel();
        }

        private void ShowActivePanel()
        {
            // Suspending layout lets the clear and the add settle in one layout pass at
            // ResumeLayout(true).
            SuspendLayout();
            // Controls.Clear only detaches the controls, so the old panels are disposed explicitly
            // next.
            Controls.Clear();
            _setupPanel?.Dispose();
            _setupPanel = null;
            _connectionPanel?.Dispose();
            _connectionPanel = null;

            // A non-null result from Load is the only test; the credential contents are not
            // examined here.
            if (_credentials.Load() != null)
            {
                ShowConnectionPanel();
            }
            else
            {
                ShowSetupPanel();
            }

            ResumeLayout(true);
        }

        private void ShowSetupPanel()
        {
            _setupPanel = new SetupPanel();
            // Rebuilding through ShowActivePanel re-reads credentials, so if Load still returns
            // null a fresh setup panel is shown again.
            _setupPanel.ProvisioningComplete += (_, _) => ShowActivePanel();
            Controls.Add(_setupPanel);
        }

        private void ShowConnectionPanel()
        {
            _connectionPanel = new ConnectionPanel();
            _connectionPanel.ReprovisionRequested += (_, _) =>
            {
                // Answering No leaves the connection panel untouched.
                if (MessageBox.Show(
                        "This will start a new key provisioning flow.\n" +
                        "The old key will remain active until the new one is saved.\n\n" +
                        "Continue?",
                        "Re-provision API Key",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // ShowActivePanel is bypassed here because credentials still load, so it would
                    // show the connection panel again.
                    SuspendLayout();
                    Controls.Clear();
                    _connectionPanel?.Dispose();
                    _connectionPanel = null;
                    ShowSetupPanel();
                    ResumeLayout(true);
                }
            };
            Controls.Add(_connectionPanel);
            _connectionPanel.RefreshInfo();
        }

        private void InitializeComponent()
        {

        }

        /// <summary>
        /// Either panel field may be null; the null-conditional calls dispose only the one still
        /// held.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _setupPanel?.Dispose();
                _connectionPanel?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
