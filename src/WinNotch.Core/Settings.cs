/*
 * Persists module settings as JSON: SettingsService hands out a ModuleSettings per module id,
 * which reads <module>.json once into an in-memory JsonObject, answers Get from it and rewrites
 * the whole file on each Set. SaveData and LoadData skip that object and use one
 * <module>.<key>.json file per key in the same directory.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace WinNotch.Core;

/// <summary>Einstellungen und Daten eines Moduls.</summary>
public interface IModuleSettings
{
    /// <summary>Der gespeicherte Wert, sonst <paramref name="defaultValue"/>.</summary>
    [return: NotNullIfNotNull(nameof(defaultValue))]
    T? Get<T>(string key, T? defaultValue = default);

    void Set<T>(string key, T value);

    /// <summary>Größere Daten in einer eigenen Datei &lt;Modul&gt;.&lt;key&gt;.json.</summary>
    void SaveData<T>(string key, T value);

    /// <summary>null, wenn es die Datei nicht gibt.</summary>
    T? LoadData<T>(string key);
}

public interface ILogger
{
    void Info(string message);
    void Warn(string message, Exception? ex = null);
    void Error(string message, Exception? ex = null);
}

/// <summary>
/// JSON-Ablage der Module: je Modul eine Einstellungsdatei &lt;Modul&gt;.json, Daten als
/// &lt;Modul&gt;.&lt;key&gt;.json im selben Ordner.
/// </summary>
public sealed class SettingsService
{
    /// <summary>Reflection-basiert; Enums als Zahlen (Standard von System.Text.Json).</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    private readonly string _dir;

    public SettingsService(string dir) => _dir = dir;

    /// <summary>Die Ablage eines Moduls.</summary>
    public IModuleSettings For(string moduleId) => new ModuleSettings(_dir, moduleId);

    /// <summary>
    /// Each instance keeps its own copy of the file, so two instances for one module id miss each
    /// other's Set calls and the last write wins.
    /// </summary>
    private sealed class ModuleSettings : IModuleSettings
    {
        private readonly string _dir;
        private readonly string _moduleId;
        private readonly string _file;
        private readonly JsonObject _values;

        public ModuleSettings(string dir, string moduleId)
        {
            _dir = dir;
            _moduleId = moduleId;
            _file = Path.Combine(dir, moduleId + ".json");
            // A missing file or invalid JSON gives null, so the module starts with empty settings.
            _values = Read<JsonObject>(_file) ?? new JsonObject();
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public T? Get<T>(string key, T? defaultValue = default)
        {
            lock (_values)
            {
                // A key stored as JSON null returns default(T) rather than defaultValue; a stored
                // value that no longer deserializes as T falls back to defaultValue.
                if (!_values.TryGetPropertyValue(key, out var node)) return defaultValue;
                try { return node is null ? default : node.Deserialize<T>(Json); }
                catch (JsonException) { return defaultValue; }
            }
        }

        public void Set<T>(string key, T value)
        {
            // Set holds the lock while it rewrites the file, so concurrent Set calls on one
            // instance don't interleave their writes.
            lock (_values)
            {
                _values[key] = JsonSerializer.SerializeToNode(value, Json);
                Write(_file, _values);
            }
        }

        public void SaveData<T>(string key, T value) => Write(DataFile(key), value);

        public T? LoadData<T>(string key) => Read<T>(DataFile(key));

        /// <summary>
        /// Example: module "ambient" with key "scenes" gives ambient.scenes.json beside
        /// ambient.json.
        /// </summary>
        private string DataFile(string key) => Path.Combine(_dir, _moduleId + "." + key + ".json");

        private static T? Read<T>(string file)
        {
            if (!File.Exists(file)) return default;
            try { return JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json); }
            catch (JsonException) { return default; }
        }

        private void Write<T>(string file, T value)
        {
            // The directory is created on the first write, not when the service is constructed.
            Directory.CreateDirectory(_dir);
            File.WriteAllText(file, JsonSerializer.Serialize(value, Json));
        }
    }
}
