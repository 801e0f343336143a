/*
 * Keeps the Settings record as indented web-style JSON in settings.json, under a folder in the
 * per-user local application data. Save writes a temporary file first and then moves it over the
 * old one, so a failed write leaves the earlier file whole.
 */
using System.Text.Json;

namespace DalnoNex.Core;

public static class LocalStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalnoNex");

    private static string FilePath => Path.Combine(DirectoryPath, "settings.json");

    // A missing file gives new settings; a damaged one throws and the caller tells the user.
    public static Settings Load()
    {
        if (!File.Exists(FilePath)) return new Settings();
        // A file that holds only JSON null also throws, in the same way as a damaged one.
        return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Options)
            ?? throw new JsonException("settings.json is empty");
    }

    public static void Save(Settings settings)
    {
        Directory.CreateDirectory(DirectoryPath);
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
        File.Move(temporary, FilePath, overwrite: true);
    }
}
