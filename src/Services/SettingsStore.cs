using System.Text.Json;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Keeps the settings as settings.json in the app-data folder. A missing or unreadable file gives
/// the defaults, because Load runs in the window constructor.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _path;

    public SettingsStore(string? directory = null)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderSpaceDetective");
        _path = Path.Combine(directory, "settings.json");
    }

    public AppSettings Load()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(_path))
            {
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Options);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
        }

        settings ??= new AppSettings();
        settings.SizeColorRules ??= new SizeColorRules();
        settings.SizeColorRules.Normalize();
        return settings;
    }

    public void Save(AppSettings settings) => JsonFile.Write(_path, settings, Options);
}

/// <summary>
/// Writes through a temporary file, so an interrupted save never leaves a half-written file.
/// </summary>
internal static class JsonFile
{
    public static void Write<T>(string path, T value, JsonSerializerOptions options)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, options));
        File.Move(temp, path, overwrite: true);
    }
}
