/*
 * Keeps the program's one AppSettings object in settings.json, written as indented JSON with enum
 * names, under the given data directory or a "QuadaBex" folder in local application data.
 * LoadAsync fills the existing object from the file, and SaveAsync writes its current values back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaBex.Core.Models;

namespace QuadaBex.Core.Services;

public sealed class SettingsService
{
    private readonly string _settingsPath;
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// One object for the program's lifetime: the engine, monitor and scheduler hold it, so loading
    /// copies into it rather than replacing it.
    /// </summary>
    public AppSettings Settings { get; } = new();

    public SettingsService(string? dataDirectory = null)
    {
        var baseDir = dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuadaBex");
        // Created here so every later save can create the file without checking for the folder.
        Directory.CreateDirectory(baseDir);
        _settingsPath = Path.Combine(baseDir, "settings.json");
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_settingsPath))
        {
            // With no file yet, the current defaults are written out, so the next load finds a
            // file.
            await SaveAsync(ct);
            return;
        }

        await using var stream = File.OpenRead(_settingsPath);
        // Copying public properties one by one keeps the same Settings object for its holders;
        // property values that are objects are shared with the deserialized instance, not cloned.
        var loaded = await JsonSerializer.DeserializeAsync<AppSettings>(stream, _jsonOptions, ct);
        // A file holding JSON null keeps the defaults.
        if (loaded is not null)
            foreach (var property in typeof(AppSettings).GetProperties())
                property.SetValue(Settings, property.GetValue(loaded));
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        // File.Create truncates any existing file, so each save rewrites it whole.
        await using var stream = File.Create(_settingsPath);
        await JsonSerializer.SerializeAsync(stream, Settings, _jsonOptions, ct);
    }

    /// <summary>
    /// The '!' holds because the constructor always builds the path inside a directory.
    /// </summary>
    public string GetDataDirectory() => Path.GetDirectoryName(_settingsPath)!;
}
