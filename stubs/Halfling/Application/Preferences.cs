// Stands in for the missing Halfling engine: the app's preferences (typed values by name, kept in the settings file) and user settings.
using Halfling.Logging;
using Halfling.Serialization.Generic;

namespace Halfling.Application;

/// <summary>
/// Named values of any type that the app keeps between runs. GenericAppWithSettings reads them
/// from the settings file's Preferences section at start and writes them back in SaveSettings.
/// </summary>
public class Preferences
{
	readonly Dictionary<string, object?> _values = new();

	public IEnumerable<string> Keys => _values.Keys;
	public int Count => _values.Count;

	public bool ContainsKey(string key) => _values.ContainsKey(key);

	public object? Get(string key)
	{
		if (!_values.TryGetValue(key, out var value))
			throw new KeyNotFoundException($"No preference '{key}'.");
		return value;
	}

	public T Get<T>(string key) => (T)Get(key)!;

	public T Get<T>(string key, T defaultValue) => TryGet(key, out T value) ? value : defaultValue;

	public bool TryGet<T>(string key, out T value)
	{
		if (_values.TryGetValue(key, out var stored) && stored is T typed)
		{
			value = typed;
			return true;
		}
		value = default!;
		return false;
	}

	public void Set<T>(string key, T value) => _values[key] = value;

	public bool Remove(string key) => _values.Remove(key);

	/// <summary>Reads the values written by <see cref="WriteTo"/>; a value that can't be read is dropped.</summary>
	public void ReadFrom(GenericSerialReader reader)
	{
		for (int i = 0; reader.HasValueAt($"E{i}/Key"); i++)
		{
			string key = reader.ReadFromPath<string>($"E{i}/Key");
			try
			{
				var typeName = reader.ReadFromPath<string>($"E{i}/Type");
				var type = Type.GetType(typeName, throwOnError: true)!;
				_values[key] = reader.HasValueAt($"E{i}/Value") ? reader.ReadFromPath($"E{i}/Value", type) : null;
			}
			catch (Exception ex)
			{
				Logger.Log($"Preference '{key}' could not be read: {ex.Message}");
			}
		}
	}

	/// <summary>Writes each value with its type, as entries E0, E1, ... (Key, Type, Value).</summary>
	public void WriteTo(GenericSerialWriter writer)
	{
		int i = 0;
		foreach (var pair in _values)
		{
			if (pair.Value == null)
				continue;
			var type = pair.Value.GetType();
			writer.WriteToPath($"E{i}/Key", pair.Key, typeof(string));
			writer.WriteToPath($"E{i}/Type", $"{type.FullName}, {type.Assembly.GetName().Name}", typeof(string));
			writer.WriteToPath($"E{i}/Value", pair.Value, type);
			i++;
		}
	}
}

/// <summary>The user's engine-level quality settings (App.UserSettings), kept in the settings file.</summary>
public class UserSettings
{
	public TextureQualityLevel TextureQuality { get; set; } = TextureQualityLevel.High;
}

/// <summary>How detailed the textures the app makes are.</summary>
public enum TextureQualityLevel
{
	Low,
	Medium,
	High,
	Ultra,
}
