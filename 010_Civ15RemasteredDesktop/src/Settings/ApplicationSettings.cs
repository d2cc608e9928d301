/*
 * Persists scale and map size as indented JSON in settings.json under AppContext.BaseDirectory,
 * using a source-generated serializer context. Load falls back to defaults (scale 4, a 15 by 12
 * map) when the file is absent, unreadable, malformed or null. Save ignores write failures, so
 * neither call throws.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Civ_1_5_Remastered.Desktop.Settings;

public class ApplicationSettings
{
    public int Scale { get; set; } = 4;

    public int MapColumns { get; set; } = 15;

    public int MapRows { get; set; } = 12;

    private static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "settings.json");

    public static ApplicationSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                string json = File.ReadAllText(SettingsPath);

                // Properties missing from the file keep their initializer defaults, because
                // deserialization sets only the ones present.
                ApplicationSettings? settings =
                    JsonSerializer.Deserialize(
                        json,
                        ApplicationSettingsContext.Default.ApplicationSettings);

                // A file holding the JSON literal null yields null here and falls through to the
                // defaults.
                if (settings != null)
                {
                    return settings;
                }
            }
        }
        catch
        {
            // Ignore settings loading failures.
        }

        return new ApplicationSettings();
    }

    public void Save()
    {
        try
        {
            string json =
                JsonSerializer.Serialize(
                    this,
                    ApplicationSettingsContext.Default.ApplicationSettings);

            File.WriteAllText(
                SettingsPath,
                json
            );
        }
        catch
        {
            // Ignore settings saving failures.
        }
    }
}

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(ApplicationSettings))]
public partial class ApplicationSettingsContext : JsonSerializerContext
{
}
