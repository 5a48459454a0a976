// Stand-in for the missing Halfling engine: Texture and RenderTarget (pixels kept in memory), TextureManager (App.Graphics.Textures) and TextureCache.
using System.Collections.Concurrent;
using Halfling.Geometry;
using Halfling.IO;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Halfling.Graphics;

/// <summary>
/// A texture: its pixels live in a <see cref="TextureData"/> (nothing goes to a GPU), with the
/// sampling settings the game sets. A texture is also a sprite that shows all of itself.
/// </summary>
[SerialDerivedType("Texture")]
public class Texture : ISprite, IDisposable
{
	private protected TextureData _data;

	public Texture(TextureData data, TextureSampleMode sampleMode = default, TextureUVMode uMode = default, TextureUVMode vMode = default, PerformanceMode performanceMode = default, IntVector2? usedSize = null)
	{
		_data = (data ?? throw new ArgumentNullException(nameof(data))).Clone();
		SampleMode = sampleMode;
		UMode = uMode;
		VMode = vMode;
		PerformanceMode = performanceMode;
		UsedSize = usedSize ?? data.PixelSize;
	}

	public Texture(IntVector2 size, int mipLevels = 1, TextureSampleMode sampleMode = default, TextureUVMode uMode = default, TextureUVMode vMode = default, PerformanceMode performanceMode = default)
	{
		_data = new TextureData(size, mipLevels);
		SampleMode = sampleMode;
		UMode = uMode;
		VMode = vMode;
		PerformanceMode = performanceMode;
		UsedSize = size;
	}

	/// <summary>
	/// Reads a texture named in the game's data by its file path (or, as a sprite, by its File entry);
	/// a missing or placeholder file gives a blank texture.
	/// </summary>
	[GenericConstructor]
	public Texture(GenericSerialReader reader)
		: this((string)(reader.HasValueAt("File") ? reader.ReadFromPath<AbsolutePath>("File") : reader.Read<AbsolutePath>()))
	{
	}

	private Texture(string path)
		: this(TextureManager.LoadData(path, 1, true))
	{
		FilePath = path;
		DebugName = path;
	}

	public IntVector2 PixelSize => _data.PixelSize;
	/// <summary>The part of the texture holding the image (smaller than <see cref="PixelSize"/> after padding to a power of two).</summary>
	public IntVector2 UsedSize { get; }
	public int MipLevels => _data.MipLevels;
	public TextureSampleMode SampleMode { get; set; }
	public TextureUVMode UMode { get; set; }
	public TextureUVMode VMode { get; set; }
	public PerformanceMode PerformanceMode { get; }
	public string? FilePath
	{
		get => CreateParams.FilePath?.Path;
		internal set => CreateParams.FilePath = value == null ? null : new Halfling.IO.FilePath(value);
	}

	/// <summary>How the texture was made: its file (when loaded from one) and settings.</summary>
	public TextureCreateParams CreateParams { get; } = new();
	public string? DebugName { get; set; }
	public bool IsDisposed { get; private set; }

	/// <summary>Sets both <see cref="UMode"/> and <see cref="VMode"/>; reads <see cref="UMode"/>.</summary>
	public TextureUVMode UVMode
	{
		get => UMode;
		set
		{
			UMode = value;
			VMode = value;
		}
	}

	public IntColor this[int x, int y, int mipLevel = 0]
	{
		get => _data[x, y, mipLevel];
		set => _data[x, y, mipLevel] = value;
	}

	/// <summary>A copy of the pixels.</summary>
	public TextureData ToData() => _data.Clone();

	/// <summary>Replaces the pixels with a copy of <paramref name="data"/>.</summary>
	public void SetData(TextureData data) => _data = (data ?? throw new ArgumentNullException(nameof(data))).Clone();

	Texture? ISprite.Texture => this;
	Shader? ISprite.Shader => null;
	public Vector2 Size => new Vector2(UsedSize.X, UsedSize.Y);

	public virtual void Dispose()
	{
		IsDisposed = true;
		_data.Dispose();
	}

	public override string ToString() => DebugName ?? $"Texture {PixelSize.X}x{PixelSize.Y}";
}

/// <summary>How a texture was made.</summary>
public sealed class TextureCreateParams
{
	public FilePath? FilePath { get; set; }
}

/// <summary>A texture that can be drawn into. Drawing keeps no pixels here; clearing and copying do.</summary>
public class RenderTarget : Texture
{
	public RenderTarget(IntVector2 size, bool depthStencil = false, int mipLevels = 1)
		: base(size, mipLevels)
	{
		HasDepthStencil = depthStencil;
	}

	public bool HasDepthStencil { get; }

	/// <summary>Fills the whole target with one color.</summary>
	public void Clear(Color color) => _data.Clear((IntColor)color);

	/// <summary>Clears the pixels inside the rect only.</summary>
	public void Clear(Color color, IntRect rect) => _data.FillRect(rect, (IntColor)color);

	/// <summary>Copies this target's pixels into <paramref name="target"/>, stretching when the sizes differ.</summary>
	public void CopyTo(RenderTarget target)
	{
		if (target == null)
			throw new ArgumentNullException(nameof(target));
		TextureData copy = _data.Clone();
		if (copy.PixelSize != target.PixelSize)
			copy.Resize(target.PixelSize, ResizeMode.Bilinear);
		target.SetData(copy);
	}

	/// <summary>Copies a rectangle of <paramref name="source"/> into this target at <paramref name="destination"/>, clipping to both.</summary>
	public void CopyFrom(TextureData source, IntRect sourceRect, IntVector2 destination)
	{
		for (int y = 0; y < sourceRect.Height; y++)
		{
			int sy = sourceRect.Y + y, dy = destination.Y + y;
			if (sy < 0 || sy >= source.PixelSize.Y || dy < 0 || dy >= PixelSize.Y)
				continue;
			for (int x = 0; x < sourceRect.Width; x++)
			{
				int sx = sourceRect.X + x, dx = destination.X + x;
				if (sx < 0 || sx >= source.PixelSize.X || dx < 0 || dx >= PixelSize.X)
					continue;
				_data[dx, dy] = source[sx, sy];
			}
		}
	}

	/// <summary>Rebuilds the lower mip levels from level 0.</summary>
	public void GenerateMipLevels()
	{
		if (_data.MipLevels > 1)
			_data.CreateMipmaps(_data.MipLevels);
	}
}

/// <summary>Creates and loads textures: App.Graphics.Textures.</summary>
public sealed class TextureManager
{
	public TextureSampleMode DefaultSampleMode { get; set; } = TextureSampleMode.Linear;
	public CompressionFormat DefaultCompression { get; set; } = CompressionFormat.None;
	/// <summary>When set, loads that may use a cache go through it (the game sets <see cref="TextureCache.LoadTexture"/>).</summary>
	public Func<string, TextureData>? CustomTextureLoader { get; set; }
	public Texture Create(TextureData data, TextureSampleMode sampleMode = default, TextureUVMode uMode = default, TextureUVMode vMode = default, PerformanceMode perfMode = default, IntVector2? usedSize = null)
	{
		return new Texture(data, Resolve(sampleMode), uMode, vMode, perfMode, usedSize);
	}

	public Texture Create(IntVector2 size, int mipLevelCount = 1, TextureSampleMode sampleMode = default, TextureUVMode uMode = default, TextureUVMode vMode = default, PerformanceMode perfMode = default)
	{
		return new Texture(size, mipLevelCount, Resolve(sampleMode), uMode, vMode, perfMode);
	}

	/// <summary>
	/// Loads an image file. <paramref name="mipLevels"/> 0 builds the whole mip chain. A missing
	/// or placeholder file gives a blank texture (see <see cref="TextureData.LoadOrPlaceholder"/>).
	/// </summary>
	public Texture Load(string path, int mipLevels = 1, CompressionFormat? compression = null, IntVector2? maxSize = null, TextureFormat? format = null, PerformanceMode? perfMode = null, TextureSampleMode? sampleMode = null, TextureUVMode? uMode = null, TextureUVMode? vMode = null, bool textureCache = true)
	{
		if (path == null)
			throw new ArgumentNullException(nameof(path));
		TextureData data = textureCache && CustomTextureLoader != null ? CustomTextureLoader(path) : LoadData(path, 1, false);
		if (maxSize is IntVector2 max && (data.PixelSize.X > max.X || data.PixelSize.Y > max.Y))
			data.Resize(max, ResizeMode.Fit);
		if (mipLevels != 1)
			data.CreateMipmaps(mipLevels);
		data.Compress(compression ?? DefaultCompression);
		return new Texture(data, Resolve(sampleMode ?? default), uMode ?? default, vMode ?? default, perfMode ?? default)
		{
			DebugName = path,
			FilePath = path,
		};
	}

	private TextureSampleMode Resolve(TextureSampleMode mode) => mode == TextureSampleMode.Default ? DefaultSampleMode : mode;

	internal static TextureData LoadData(string path, int mipLevels, bool allowCache)
	{
		TextureData data = allowCache && App.Graphics?.Textures.CustomTextureLoader is { } loader ? loader(path) : TextureData.LoadOrPlaceholder(path);
		if (mipLevels != 1)
			data.CreateMipmaps(mipLevels);
		return data;
	}
}

/// <summary>
/// Keeps decoded image files in memory, keyed by full path and file time, so a file used by many
/// textures is decoded once. <see cref="DeleteUnusedCacheFiles"/> drops entries whose file has
/// gone or changed.
/// </summary>
public static class TextureCache
{
	private static readonly ConcurrentDictionary<string, (DateTime WriteTime, TextureData Data)> s_entries = new(StringComparer.OrdinalIgnoreCase);

	public static int Count => s_entries.Count;

	/// <summary>Loads a texture file through the cache; each call returns its own copy of the pixels.</summary>
	public static TextureData LoadTexture(string path)
	{
		if (path == null)
			throw new ArgumentNullException(nameof(path));
		string full = Path.GetFullPath(path);
		if (!File.Exists(full))
			return TextureData.LoadOrPlaceholder(full);
		DateTime time = File.GetLastWriteTimeUtc(full);
		if (s_entries.TryGetValue(full, out var entry) && entry.WriteTime == time)
			return entry.Data.Clone();
		TextureData data = TextureData.LoadOrPlaceholder(full);
		s_entries[full] = (time, data.Clone());
		return data;
	}

	public static void DeleteUnusedCacheFiles()
	{
		foreach (var pair in s_entries)
		{
			if (!File.Exists(pair.Key) || File.GetLastWriteTimeUtc(pair.Key) != pair.Value.WriteTime)
				s_entries.TryRemove(pair.Key, out _);
		}
	}
}

/// <summary>Reuses full-viewport render targets: <see cref="AllocFullViewport"/> hands out a free one of the viewport's size (or makes one), <see cref="Release"/> gives it back.</summary>
public static class RenderTargetCache
{
	private static readonly List<RenderTarget> s_free = new();

	public static int FreeCount
	{
		get
		{
			lock (s_free)
				return s_free.Count;
		}
	}

	public static RenderTarget AllocFullViewport()
	{
		IntVector2 size = App.Graphics.CurrentViewportSize;
		lock (s_free)
		{
			s_free.RemoveAll(t => t.IsDisposed);
			int i = s_free.FindIndex(t => t.PixelSize == size);
			if (i >= 0)
			{
				RenderTarget target = s_free[i];
				s_free.RemoveAt(i);
				return target;
			}
		}
		return App.Graphics.CreateFullViewportRenderTarget();
	}

	public static void Release(RenderTarget target)
	{
		if (target == null)
			throw new ArgumentNullException(nameof(target));
		lock (s_free)
		{
			if (!s_free.Contains(target))
				s_free.Add(target);
		}
	}
}
