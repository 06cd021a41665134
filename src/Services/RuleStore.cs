using System.Text.Json;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Keeps the cleanup rules as rules.json beside the settings. No file, or an unreadable one,
/// gives an empty list.
/// </summary>
public sealed class RuleStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _path;

    public RuleStore(string? directory = null)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderSpaceDetective");
        _path = Path.Combine(directory, "rules.json");
    }

    public List<CleanupRule> Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                return JsonSerializer.Deserialize<List<CleanupRule>>(File.ReadAllText(_path), Options) ?? new List<CleanupRule>();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
        }

        return new List<CleanupRule>();
    }
}
