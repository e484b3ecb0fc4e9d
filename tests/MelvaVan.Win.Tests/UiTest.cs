using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using MelvaVan.Win.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvaVan.Win.Tests;

/// <summary>
/// Each test gets its own empty application data folder, so the user's real credentials are never
/// touched, no OpenVPN under Program Files, and a timer that answers every modal dialog (a file
/// dialog gets FileToChoose, or is cancelled without one; a message box DialogAnswer) so that no
/// test waits on one.
/// </summary>
public abstract class UiTest : IDisposable
{
    internal static readonly string RepoRoot = FindRepoRoot(AppDomain.CurrentDomain.BaseDirectory);
    protected static readonly string OpenVpnStandIn = Path.Combine(RepoRoot, "stubs", "openvpn", "openvpn.exe");

    protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melvavan-test-" + Guid.NewGuid().ToString("N"))).FullName;
    protected readonly List<string> DialogMessages = new();
    protected string? FileToChoose;
    protected DialogResult DialogAnswer = DialogResult.OK;
    private readonly System.Windows.Forms.Timer _dialogTimer = new() { Interval = 100 };

    protected UiTest()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        Environment.SetEnvironmentVariable("ProgramFiles", null);
        _dialogTimer.Tick += (_, _) => AnswerDialogs();
        _dialogTimer.Start();
    }

    protected string CredentialsFile => Path.Combine(Folder, "MelvaVan", "credentials.json");

    /// <summary>
    /// Lays out OpenVPN as its Windows installer does, as a link to target, and points ProgramFiles at it.
    /// </summary>
    protected string InstallOpenVpn(string target)
    {
        var programFiles = Path.Combine(Folder, "Program Files");
        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(programFiles, "OpenVPN", "bin")).FullName, "openvpn.exe");
        Process.Start("ln", $"-s \"{target}\" \"{exe}\"")!.WaitForExit();
        Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
        return exe;
    }

    private void AnswerDialogs()
    {
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToArray())
        {
            var accept = dialog.Controls.OfType<Button>().FirstOrDefault(button => button.Text is "Save" or "Open");
            if (accept is not null)
            {
                dialog.Controls.OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = FileToChoose;
                (FileToChoose is null ? dialog.Controls.OfType<Button>().First(button => button.Text == "Cancel") : accept).PerformClick();
            }
            else
            {
                DialogMessages.Add((string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog));
                dialog.DialogResult = DialogAnswer;
            }
        }
    }

    /// <summary>
    /// The panels' async handlers resume here, on the test's thread, when PumpUntil runs them. Mono's
    /// WindowsFormsSynchronizationContext posts to the thread that made the first one, and xunit
    /// may run each test on another thread.
    /// </summary>
    private sealed class PumpedContext : SynchronizationContext
    {
        public readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> Posted = new();

        public override void Post(SendOrPostCallback d, object? state) => Posted.Enqueue((d, state));
    }

    private static readonly PumpedContext UiContext = new();

    protected static MainForm ShowMainForm()
    {
        // Mono's Control constructor would otherwise put a WindowsFormsSynchronizationContext in its place.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(UiContext);
        var form = new MainForm();
        form.Show();
        return form;
    }

    protected static void PumpUntil(Func<bool> done, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the UI.");
            while (UiContext.Posted.TryDequeue(out var posted))
            {
                posted.Callback(posted.State);
            }

            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    protected static IEnumerable<Control> AllControls(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => AllControls(child).Prepend(child));

    protected static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        AllControls(root).OfType<T>().First(match);

    protected static bool Shows(Control root, string text) => AllControls(root).Any(control => control.Text == text);

    protected static void Click(Control root, string text) => Find<Button>(root, button => button.Text == text).PerformClick();

    protected static OpenVpnService OpenVpnOf(Control panel) =>
        (OpenVpnService)panel.GetType().GetField("_openVpn", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(panel);

    /// <summary>
    /// A loopback HTTP server whose handler answers with a status and a body.
    /// </summary>
    protected static HttpListener Serve(Func<HttpListenerRequest, (int Status, string Body)> handler, out string url)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var (status, body) = handler(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
        return listener;
    }

    private static string FindRepoRoot(string folder) =>
        File.Exists(Path.Combine(folder, "MelvaVan.slnx")) ? folder : FindRepoRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))!);

    public virtual void Dispose()
    {
        _dialogTimer.Dispose();
        Directory.Delete(Folder, true);
    }
}
