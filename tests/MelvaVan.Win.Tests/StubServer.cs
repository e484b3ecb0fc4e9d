using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MelvaVan.Win.Tests;

/// <summary>
/// Runs the stand-in API server (stubs/MelvaVanApi, built with the solution) on a free loopback port.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;
    private readonly HttpClient _http = new();

    public StubServer()
    {
        // Built in the same configuration as the tests, whose folder is bin/<configuration>/net48.
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
        var dll = Path.Combine(UiTest.RepoRoot, "stubs", "MelvaVanApi", "bin", configuration, "net10.0", "MelvaVanApi.dll");
        var listening = new TaskCompletionSource<string>();
        _process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:0") { UseShellExecute = false, RedirectStandardOutput = true }
        };
        _process.OutputDataReceived += (_, e) =>
        {
            var match = Regex.Match(e.Data ?? "", @"http://127\.0\.0\.1:\d+");
            if (match.Success)
            {
                listening.TrySetResult(match.Value + "/");
            }
        };
        _process.Start();
        _process.BeginOutputReadLine();
        Assert.True(listening.Task.Wait(TimeSpan.FromSeconds(60)), "The stand-in server did not start.");
        Url = listening.Task.Result;
    }

    public string Url { get; }

    public (HttpStatusCode Status, string Body) Post(string path, string body, string apiKey = "")
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Url + path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("X-Api-Key", apiKey);
        // Run off the UI thread's context, which the blocking wait would otherwise deadlock.
        var response = Task.Run(() => _http.SendAsync(request)).Result;
        return (response.StatusCode, Task.Run(() => response.Content.ReadAsStringAsync()).Result);
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
        _http.Dispose();
    }
}
