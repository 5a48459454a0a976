// Stand-in for the missing Halfling engine: materials and sprites (IMaterial, Material, ISprite, Sprite), shaders (Shader, ShaderManager, ShaderCache) and shader constants.
using System.Collections.Concurrent;
using Halfling.Geometry;
using Halfling.IO;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Halfling.Graphics;

/// <summary>Something that sets the texture, shader and constants to draw with (see <see cref="GraphicsManager.SetToMaterial"/>). In data, a group with Type = Material or Sprite (or Texture) beside its members.</summary>
[SerialBaseType(ValueFieldName = "")]
public interface IMaterial
{
	void ApplyTo(GraphicsManager gfx);
}

/// <summary>An image to draw: a texture (or none), a shader and a size in pixels. In data, a group with Type = Sprite (or Texture) beside its members.</summary>
[SerialBaseType(ValueFieldName = "")]
public interface ISprite : IMaterial
{
	Texture? Texture { get; }
	Shader? Shader { get; }
	Vector2 Size { get; }

	void IMaterial.ApplyTo(GraphicsManager gfx)
	{
		gfx.Texture = Texture;
		gfx.Shader = Shader;
	}

	/// <summary>Draws the sprite over the vertex's rectangle; <paramref name="noBlend"/> replaces what is below instead of blending.</summary>
	void Draw(GraphicsManager gfx, LayeredDepth depth, in Vector2P2C4 vertex, bool noBlend = false)
	{
		TargetBlendMode old = gfx.TargetBlendMode;
		gfx.SetToMaterial(this);
		if (noBlend)
			gfx.TargetBlendMode = TargetBlendMode.ReplaceNoBlend;
		gfx.Draw(vertex);
		gfx.TargetBlendMode = old;
	}
}

/// <summary>A named shader parameter and its type; the same name always gives the same ID.</summary>
public readonly struct ShaderConstantID : IEquatable<ShaderConstantID>
{
	private static readonly ConcurrentDictionary<string, ShaderConstantID> s_byName = new();
	private static int s_next;

	private ShaderConstantID(int id, string name, ShaderConstantType type)
	{
		ID = id;
		Name = name;
		Type = type;
	}

	public int ID { get; }
	public string Name { get; }
	public ShaderConstantType Type { get; }

	public static ShaderConstantID Allocate(string name, ShaderConstantType type)
	{
		if (name == null)
			throw new ArgumentNullException(nameof(name));
		return s_byName.GetOrAdd(name, n => new ShaderConstantID(Interlocked.Increment(ref s_next), n, type));
	}

	public bool Equals(ShaderConstantID other) => ID == other.ID;
	public override bool Equals(object? obj) => obj is ShaderConstantID o && Equals(o);
	public override int GetHashCode() => ID;
	public static bool operator ==(ShaderConstantID a, ShaderConstantID b) => a.ID == b.ID;
	public static bool operator !=(ShaderConstantID a, ShaderConstantID b) => a.ID != b.ID;
	public override string ToString() => Name ?? "(none)";
}

/// <summary>Values for shader parameters: floats by ID, and any other value with its type.</summary>
public sealed class ShaderConstantCollection
{
	public Dictionary<ShaderConstantID, float> FloatConstants { get; } = new();
	public Dictionary<ShaderConstantID, (ShaderConstantType Type, object? Value)> Constants { get; } = new();

	public void Add(ShaderConstantID id, ShaderConstantType type, object? value)
	{
		if (type == ShaderConstantType.Float && value is float f)
			FloatConstants[id] = f;
		else
			Constants[id] = (type, value);
	}

	public bool TryGetValue(ShaderConstantID id, out object? value)
	{
		if (FloatConstants.TryGetValue(id, out float f))
		{
			value = f;
			return true;
		}
		if (Constants.TryGetValue(id, out var entry))
		{
			value = entry.Value;
			return true;
		}
		value = null;
		return false;
	}

	public void CopyFrom(ShaderConstantCollection other)
	{
		foreach (var pair in other.FloatConstants)
			FloatConstants[pair.Key] = pair.Value;
		foreach (var pair in other.Constants)
			Constants[pair.Key] = pair.Value;
	}

	public void ApplyTo(GraphicsManager gfx)
	{
		foreach (var pair in FloatConstants)
			gfx.SetFloat(pair.Key, pair.Value);
		foreach (var pair in Constants)
			gfx.SetConstant(pair.Key, pair.Value.Value);
	}
}

/// <summary>A shader program named by its file; its source text is read (through the cache) when the file exists.</summary>
public sealed class Shader : IDisposable
{
	public Shader(string filePath)
	{
		FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
		Source = (App.Graphics?.Shaders.ShaderCache ?? ShaderCache.Instance).GetSource(filePath);
	}

	[GenericConstructor]
	public Shader(GenericSerialReader reader)
		: this((string)reader.Read<AbsolutePath>())
	{
	}

	public string FilePath { get; }
	/// <summary>The file's text, or null when the file is missing.</summary>
	public string? Source { get; }
	public bool IsDisposed { get; private set; }

	public void Dispose() => IsDisposed = true;

	public override string ToString() => Path.GetFileName(FilePath);
}

/// <summary>Loads shaders: App.Graphics.Shaders.</summary>
public sealed class ShaderManager
{
	public ShaderCache? ShaderCache { get; set; }

	public Shader Load(string filePath) => new Shader(filePath);
}

/// <summary>
/// Keeps the text of shader files, keyed by full path and file time, so each file is read once.
/// <see cref="DeleteUnusedCacheFiles"/> drops entries whose file has gone or changed.
/// </summary>
public sealed class ShaderCache
{
	public static ShaderCache Instance { get; } = new ShaderCache();

	private readonly ConcurrentDictionary<string, (DateTime WriteTime, string Source)> _entries = new(StringComparer.OrdinalIgnoreCase);

	public int Count => _entries.Count;

	public string? GetSource(string filePath)
	{
		string full = Path.GetFullPath(filePath);
		if (!File.Exists(full))
			return null;
		DateTime time = File.GetLastWriteTimeUtc(full);
		if (_entries.TryGetValue(full, out var entry) && entry.WriteTime == time)
			return entry.Source;
		string source = File.ReadAllText(full);
		_entries[full] = (time, source);
		return source;
	}

	public static void DeleteUnusedCacheFiles()
	{
		foreach (var pair in Instance._entries)
		{
			if (!File.Exists(pair.Key) || File.GetLastWriteTimeUtc(pair.Key) != pair.Value.WriteTime)
				Instance._entries.TryRemove(pair.Key, out _);
		}
	}
}

/// <summary>A texture, a shader, constants, a color and a blend mode to draw with.</summary>
[ReflectiveSerialization(Explicit = true), SerialDerivedType("Material")]
public class Material : IMaterial
{
	public Material()
	{
	}

	public Material(Material other)
	{
		if (other == null)
			throw new ArgumentNullException(nameof(other));
		Texture = other.Texture;
		Shader = other.Shader;
		Color = other.Color;
		BlendMode = other.BlendMode;
		if (other.ShaderConstants != null)
		{
			ShaderConstants = new ShaderConstantCollection();
			ShaderConstants.CopyFrom(other.ShaderConstants);
		}
	}

	[Serialize(Optional = true)] public Texture? Texture { get; set; }
	[Serialize(Optional = true)] public Shader? Shader { get; set; }
	[Serialize(Optional = true)] public Color Color { get; set; } = Color.White;
	[Serialize(Optional = true)] public TargetBlendMode? BlendMode { get; set; }
	public ShaderConstantCollection? ShaderConstants { get; set; }

	public virtual void ApplyTo(GraphicsManager gfx)
	{
		gfx.Texture = Texture;
		gfx.Shader = Shader;
		gfx.Color = Color;
		if (BlendMode is TargetBlendMode mode)
			gfx.TargetBlendMode = mode;
		ShaderConstants?.ApplyTo(gfx);
	}
}

/// <summary>A sprite: part of a texture (its UV rect) with a shader, constants, a color and a size.</summary>
[ReflectiveSerialization(Explicit = true), SerialDerivedType("Sprite")]
public class Sprite : ISprite
{
	private Vector2? _size;

	public Sprite()
	{
	}

	public Sprite(ISprite? other)
	{
		if (other == null)
			return;
		Texture = other.Texture;
		Shader = other.Shader;
		_size = other.Size;
		if (other is Sprite s)
		{
			UVRect = s.UVRect;
			VertexColor = s.VertexColor;
			_size = s._size;
			if (s.ShaderConstants != null)
			{
				ShaderConstants = new ShaderConstantCollection();
				ShaderConstants.CopyFrom(s.ShaderConstants);
			}
		}
	}

	public Sprite(Texture? texture, Color vertexColor, Vector2 size, Rect uvRect)
	{
		Texture = texture;
		VertexColor = vertexColor;
		_size = size;
		UVRect = uvRect;
	}

	[Serialize(Optional = true)] public Texture? Texture { get; set; }
	[Serialize(Optional = true)] public Shader? Shader { get; set; }
	[Serialize(Optional = true)] public Rect UVRect { get; set; } = new Rect(0, 0, 1, 1);
	[Serialize(Optional = true)] public Color VertexColor { get; set; } = Color.White;
	public ShaderConstantCollection? ShaderConstants { get; set; }

	/// <summary>The size in pixels: as set, or the texture's image size times the UV rect's size.</summary>
	[Serialize(Optional = true)]
	public Vector2 Size
	{
		get
		{
			if (_size is Vector2 s)
				return s;
			if (Texture == null)
				return Vector2.Zero;
			return new Vector2(Texture.UsedSize.X * UVRect.Width, Texture.UsedSize.Y * UVRect.Height);
		}
		set => _size = value;
	}

	public void ApplyTo(GraphicsManager gfx)
	{
		gfx.Texture = Texture;
		gfx.Shader = Shader;
		gfx.Color = VertexColor;
		ShaderConstants?.ApplyTo(gfx);
	}
}
