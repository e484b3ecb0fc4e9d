using System.Text.Json;
using MelvaVan.Win.Models;

namespace MelvaVan.Win.Services;

/// <summary>
/// Keeps the credentials in credentials.json under the user's application data folder. Every call
/// reads or writes the file, so the panels always see what was saved last.
/// </summary>
public sealed class CredentialService
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelvaVan", "credentials.json");

    /// <summary>
    /// Returns null when nothing usable is saved, which sends the user to setup.
    /// </summary>
    public Credentials? Load()
    {
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(FilePath), CredentialsJsonContext.Default.Credentials);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(Credentials credentials)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(credentials, CredentialsJsonContext.Default.Credentials));
    }
}
