using System;
using System.IO;
using System.Text.Json;

namespace SmartAwake;

/// <summary>
/// Reads and writes the settings as JSON, by default in the user's application-data folder. Both
/// directions log failures instead of throwing, since saves come from property setters.
/// </summary>
public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    public AppSettingsStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SmartAwake", "settings.json");
    }

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public SmartAwakeSettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return new SmartAwakeSettings();
            return JsonSerializer.Deserialize<SmartAwakeSettings>(File.ReadAllText(_path), JsonOptions)
                   ?? new SmartAwakeSettings();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AppSettingsStore] Unable to read settings, using defaults: {ex.Message}");
            return new SmartAwakeSettings();
        }
    }

    public void Save(SmartAwakeSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AppSettingsStore] Unable to save settings: {ex.Message}");
        }
    }
}
