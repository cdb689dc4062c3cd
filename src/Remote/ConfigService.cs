using System.Text.Json;
using System.Text.Json.Serialization;

namespace Remote;

/// <summary>
/// Keeps the <see cref="LocalConfiguration"/> in a JSON settings file.
/// </summary>
/// <param name="path">The settings file; by default in the working directory.</param>
public class ConfigService(string path = ConfigService.DefaultPath) : IConfigService
{
    public const string DefaultPath = "remote-settings.json";

    public LocalConfiguration Config { get; set; } = new();

    /// <summary>
    /// Overwrites the whole file with the current settings.
    /// </summary>
    public void PersistConfig() =>
        File.WriteAllText(path, JsonSerializer.Serialize(Config, LocalConfigurationJsonSerializerContext.Default.LocalConfiguration));

    public void LoadConfig()
    {
        // With no file, Config keeps what it holds. A file holding JSON null gives defaults.
        // Malformed JSON throws from here.
        if (File.Exists(path))
            Config = JsonSerializer.Deserialize(File.ReadAllText(path), LocalConfigurationJsonSerializerContext.Default.LocalConfiguration) ?? new();
    }
}

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(LocalConfiguration))]
internal partial class LocalConfigurationJsonSerializerContext : JsonSerializerContext;
