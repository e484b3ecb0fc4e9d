// Designer partial for ConnectionPanel.

namespace MelvaVan.Win.UI;

public sealed partial class ConnectionPanel
{
    private void InitializeComponent()
    {
        // Intentionally empty - all layout is done programmatically in ConnectionPanel.cs
    }
}
