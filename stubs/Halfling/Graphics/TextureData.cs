// Stand-in for the missing Halfling engine: TextureData (RGBA pixels with mip levels, PNG/BMP/JPEG read and write) and TextureDataStream (bytes kept in pixels).
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Halfling.Geometry;

namespace Halfling.Graphics;

/// <summary>
/// Pixels in memory, one IntColor per pixel, rows from the top, with optional mip levels.
/// Files are read and written through System.Drawing (libgdiplus under Mono), which keeps
/// 32-bit ARGB pixels byte for byte, transparent ones included.
/// </summary>
public sealed class TextureData : IDisposable
{
	private IntColor[][] _levels;

	public TextureData(IntVector2 size, int mipLevels = 1, TextureFormat format = TextureFormat.RGBA)
	{
		if (size.X < 0 || size.Y < 0)
			throw new ArgumentOutOfRangeException(nameof(size), $"Texture size {size} is negative.");
		Format = format;
		_levels = new IntColor[Math.Max(1, mipLevels)][];
		for (int i = 0; i < _levels.Length; i++)
		{
			IntVector2 s = GetMipSize(size, i);
			_levels[i] = new IntColor[s.X * s.Y];
		}
		PixelSize = size;
	}

	public TextureData(int width, int height, int mipLevels = 1, TextureFormat format = TextureFormat.RGBA)
		: this(new IntVector2(width, height), mipLevels, format)
	{
	}

	private TextureData(IntVector2 size, IntColor[][] levels, TextureFormat format, CompressionFormat compression)
	{
		PixelSize = size;
		_levels = levels;
		Format = format;
		Compression = compression;
	}

	public IntVector2 PixelSize { get; private set; }
	public int Width => PixelSize.X;
	public int Height => PixelSize.Y;
	public int MipLevels => _levels.Length;
	public TextureFormat Format { get; }
	/// <summary>The format asked for by <see cref="Compress"/>; the pixels themselves stay uncompressed.</summary>
	public CompressionFormat Compression { get; private set; } = CompressionFormat.None;
	public bool IsDisposed { get; private set; }

	public IntColor this[int x, int y, int mipLevel = 0]
	{
		get
		{
			IntVector2 s = GetMipSize(PixelSize, mipLevel);
			CheckPixel(x, y, s);
			return _levels[mipLevel][y * s.X + x];
		}
		set
		{
			IntVector2 s = GetMipSize(PixelSize, mipLevel);
			CheckPixel(x, y, s);
			_levels[mipLevel][y * s.X + x] = value;
		}
	}

	public IntColor this[IntVector2 pixel, int mipLevel = 0]
	{
		get => this[pixel.X, pixel.Y, mipLevel];
		set => this[pixel.X, pixel.Y, mipLevel] = value;
	}

	public IntVector2 GetMipLevelSize(int mipLevel) => GetMipSize(PixelSize, mipLevel);

	/// <summary>The pixel array of one mip level, row by row from the top.</summary>
	public IntColor[] GetPixels(int mipLevel = 0) => _levels[mipLevel];

	private static IntVector2 GetMipSize(IntVector2 size, int level)
	{
		if (size.X == 0 || size.Y == 0)
			return size;
		return new IntVector2(Math.Max(1, size.X >> level), Math.Max(1, size.Y >> level));
	}

	private static void CheckPixel(int x, int y, IntVector2 size)
	{
		if ((uint)x >= (uint)size.X || (uint)y >= (uint)size.Y)
			throw new ArgumentOutOfRangeException($"Pixel ({x}, {y}) is outside a texture of {size.X}x{size.Y}.");
	}

	/// <summary>Sets the pixels of level 0 inside the rect (clipped to the texture) to the color.</summary>
	public void FillRect(IntRect rect, IntColor color)
	{
		var level = _levels[0];
		int x0 = Math.Max(0, rect.X), y0 = Math.Max(0, rect.Y);
		int x1 = Math.Min(PixelSize.X, rect.X + rect.Width), y1 = Math.Min(PixelSize.Y, rect.Y + rect.Height);
		for (int y = y0; y < y1; y++)
			for (int i = y * PixelSize.X + x0, end = y * PixelSize.X + x1; i < end; i++)
				level[i] = color;
	}

	public void Clear(IntColor color)
	{
		foreach (var level in _levels)
			for (int i = 0; i < level.Length; i++)
				level[i] = color;
	}

	public TextureData Clone()
	{
		var levels = new IntColor[_levels.Length][];
		for (int i = 0; i < levels.Length; i++)
			levels[i] = (IntColor[])_levels[i].Clone();
		return new TextureData(PixelSize, levels, Format, Compression);
	}

	/// <summary>Replaces the mip chain with <paramref name="mipLevels"/> levels, each a 2x2 box filter of the one above (0 = down to 1x1).</summary>
	public void CreateMipmaps(int mipLevels)
	{
		int full = 1;
		while ((PixelSize.X >> full) > 0 || (PixelSize.Y >> full) > 0)
			full++;
		int count = mipLevels <= 0 ? full : Math.Min(mipLevels, full);
		var levels = new IntColor[count][];
		levels[0] = _levels[0];
		for (int l = 1; l < count; l++)
		{
			IntVector2 src = GetMipSize(PixelSize, l - 1);
			IntVector2 dst = GetMipSize(PixelSize, l);
			var prev = levels[l - 1];
			var cur = new IntColor[dst.X * dst.Y];
			for (int y = 0; y < dst.Y; y++)
			{
				for (int x = 0; x < dst.X; x++)
				{
					int r = 0, g = 0, b = 0, a = 0, n = 0;
					for (int dy = 0; dy < 2; dy++)
					{
						for (int dx = 0; dx < 2; dx++)
						{
							int sx = Math.Min(x * 2 + dx, src.X - 1), sy = Math.Min(y * 2 + dy, src.Y - 1);
							IntColor c = prev[sy * src.X + sx];
							r += c.R; g += c.G; b += c.B; a += c.A; n++;
						}
					}
					cur[y * dst.X + x] = new IntColor((r + n / 2) / n, (g + n / 2) / n, (b + n / 2) / n, (a + n / 2) / n);
				}
			}
			levels[l] = cur;
		}
		_levels = levels;
	}

	/// <summary>Records the compression asked for. Pixels stay exact: nothing here reads compressed data back.</summary>
	public void Compress(CompressionFormat format)
	{
		if (format != CompressionFormat.Unchanged)
			Compression = format;
	}

	/// <summary>Grows the canvas to the next power of two on each side, keeping pixels at the top left and padding with transparent black.</summary>
	public void MakePowerOf2()
	{
		int w = NextPow2(PixelSize.X), h = NextPow2(PixelSize.Y);
		if (w == PixelSize.X && h == PixelSize.Y)
			return;
		var dst = new IntColor[w * h];
		var src = _levels[0];
		for (int y = 0; y < PixelSize.Y; y++)
			Array.Copy(src, y * PixelSize.X, dst, y * w, PixelSize.X);
		SetLevel0(new IntVector2(w, h), dst);
	}

	private static int NextPow2(int v)
	{
		int p = 1;
		while (p < v)
			p <<= 1;
		return p;
	}

	private void SetLevel0(IntVector2 size, IntColor[] pixels)
	{
		int mips = _levels.Length;
		PixelSize = size;
		_levels = new[] { pixels };
		if (mips > 1)
			CreateMipmaps(mips);
	}

	public void Resize(int width, int height, ResizeMode mode = ResizeMode.Auto) => Resize(new IntVector2(width, height), mode);

	public void Resize(IntVector2 size, ResizeMode mode = ResizeMode.Auto)
	{
		if (size.X <= 0 || size.Y <= 0)
			throw new ArgumentOutOfRangeException(nameof(size), $"Cannot resize a texture to {size}.");
		var src = _levels[0];
		IntVector2 old = PixelSize;
		var dst = new IntColor[size.X * size.Y];
		if (old.X > 0 && old.Y > 0)
		{
			// Source rectangle (in source pixels) that maps onto the destination rectangle.
			float sx0 = 0, sy0 = 0, sw = old.X, sh = old.Y;
			int dx0 = 0, dy0 = 0, dw = size.X, dh = size.Y;
			if (mode == ResizeMode.Crop)
			{
				float scale = Math.Max((float)size.X / old.X, (float)size.Y / old.Y);
				sw = size.X / scale;
				sh = size.Y / scale;
				sx0 = (old.X - sw) / 2;
				sy0 = (old.Y - sh) / 2;
			}
			else if (mode == ResizeMode.Fit)
			{
				float scale = Math.Min((float)size.X / old.X, (float)size.Y / old.Y);
				dw = Math.Max(1, (int)Math.Round(old.X * scale));
				dh = Math.Max(1, (int)Math.Round(old.Y * scale));
				dx0 = (size.X - dw) / 2;
				dy0 = (size.Y - dh) / 2;
			}
			for (int y = 0; y < dh; y++)
			{
				float fy = sy0 + (y + 0.5f) * sh / dh - 0.5f;
				for (int x = 0; x < dw; x++)
				{
					float fx = sx0 + (x + 0.5f) * sw / dw - 0.5f;
					dst[(y + dy0) * size.X + x + dx0] = SampleBilinear(src, old, fx, fy);
				}
			}
		}
		SetLevel0(size, dst);
	}

	private static IntColor SampleBilinear(IntColor[] src, IntVector2 size, float fx, float fy)
	{
		int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
		float tx = fx - x0, ty = fy - y0;
		int x1 = Math.Min(Math.Max(x0 + 1, 0), size.X - 1), y1 = Math.Min(Math.Max(y0 + 1, 0), size.Y - 1);
		x0 = Math.Min(Math.Max(x0, 0), size.X - 1);
		y0 = Math.Min(Math.Max(y0, 0), size.Y - 1);
		IntColor top = IntColor.Lerp(src[y0 * size.X + x0], src[y0 * size.X + x1], tx);
		IntColor bottom = IntColor.Lerp(src[y1 * size.X + x0], src[y1 * size.X + x1], tx);
		return IntColor.Lerp(top, bottom, ty);
	}

	public static TextureData LoadFrom(string path)
	{
		if (path == null)
			throw new ArgumentNullException(nameof(path));
		using var stream = File.OpenRead(path);
		return LoadFrom(stream);
	}

	/// <summary>Decodes a PNG, BMP, JPEG or GIF image from the stream's current position.</summary>
	public static TextureData LoadFrom(Stream stream)
	{
		if (stream == null)
			throw new ArgumentNullException(nameof(stream));
		Bitmap bmp;
		try
		{
			bmp = new Bitmap(stream);
		}
		catch (ArgumentException e)
		{
			throw new InvalidDataException("The data is not an image that can be read (PNG, BMP, JPEG or GIF).", e);
		}
		using (bmp)
		{
			int w = bmp.Width, h = bmp.Height;
			var data = new TextureData(w, h, 1);
			var pixels = data._levels[0];
			var bits = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			try
			{
				var row = new byte[w * 4];
				for (int y = 0; y < h; y++)
				{
					Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, row.Length);
					for (int x = 0; x < w; x++)
					{
						int i = x * 4; // memory order B, G, R, A
						pixels[y * w + x] = new IntColor(row[i + 2], row[i + 1], row[i], row[i + 3]);
					}
				}
			}
			finally
			{
				bmp.UnlockBits(bits);
			}
			return data;
		}
	}

	public void SaveTo(string path, ImageFileFormat format = ImageFileFormat.Png, int mipLevel = 0)
	{
		if (path == null)
			throw new ArgumentNullException(nameof(path));
		using var stream = File.Create(path);
		SaveTo(stream, format, mipLevel);
	}

	public void SaveTo(Stream stream, ImageFileFormat format = ImageFileFormat.Png, int mipLevel = 0)
	{
		if (stream == null)
			throw new ArgumentNullException(nameof(stream));
		IntVector2 size = GetMipSize(PixelSize, mipLevel);
		if (size.X <= 0 || size.Y <= 0)
			throw new InvalidOperationException("An empty texture cannot be saved as an image.");
		var pixels = _levels[mipLevel];
		using var bmp = new Bitmap(size.X, size.Y, PixelFormat.Format32bppArgb);
		var bits = bmp.LockBits(new Rectangle(0, 0, size.X, size.Y), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
		try
		{
			var row = new byte[size.X * 4];
			for (int y = 0; y < size.Y; y++)
			{
				for (int x = 0; x < size.X; x++)
				{
					IntColor c = pixels[y * size.X + x];
					int i = x * 4;
					row[i] = c.B;
					row[i + 1] = c.G;
					row[i + 2] = c.R;
					row[i + 3] = c.A;
				}
				Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, row.Length);
			}
		}
		finally
		{
			bmp.UnlockBits(bits);
		}
		ImageFormat imageFormat = format switch
		{
			ImageFileFormat.Bmp => ImageFormat.Bmp,
			ImageFileFormat.Jpeg => ImageFormat.Jpeg,
			_ => ImageFormat.Png,
		};
		// GDI+ wants to seek while encoding some formats; go through memory so any stream works.
		using var ms = new MemoryStream();
		bmp.Save(ms, imageFormat);
		ms.Position = 0;
		ms.CopyTo(stream);
	}

	/// <summary>
	/// Reads a texture for display: a decodable image as it is; a placeholder text file
	/// ("placeholder W H", "W H" or "WxH" on its first line) or a missing file as a blank
	/// (transparent) texture of that size, or of <paramref name="missingSize"/>.
	/// </summary>
	public static TextureData LoadOrPlaceholder(string path, IntVector2? missingSize = null)
	{
		IntVector2 fallback = missingSize ?? new IntVector2(32, 32);
		if (path == null || !File.Exists(path))
			return new TextureData(fallback);
		byte[] bytes = File.ReadAllBytes(path);
		if (TryParsePlaceholder(bytes, out IntVector2 size))
			return new TextureData(size);
		using var ms = new MemoryStream(bytes);
		return LoadFrom(ms);
	}

	private static bool TryParsePlaceholder(byte[] bytes, out IntVector2 size)
	{
		size = default;
		if (bytes.Length == 0 || bytes.Length > 256)
			return false;
		string text = System.Text.Encoding.UTF8.GetString(bytes).Trim();
		int nl = text.IndexOf('\n');
		if (nl >= 0)
			text = text.Substring(0, nl).Trim();
		if (text.StartsWith("placeholder", StringComparison.OrdinalIgnoreCase))
			text = text.Substring("placeholder".Length);
		string[] parts = text.Split(new[] { ' ', '\t', 'x', 'X', ',' }, StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length != 2 || !int.TryParse(parts[0], out int w) || !int.TryParse(parts[1], out int h) || w <= 0 || h <= 0)
			return false;
		size = new IntVector2(w, h);
		return true;
	}

	public void Dispose()
	{
		IsDisposed = true;
	}
}

/// <summary>
/// A stream over bytes hidden in a texture's pixels: each byte takes one pixel of level 0, two
/// bits in the low bits of each of R, G, B and A (in that order, high bits first), so the picture
/// itself barely changes. The first four bytes hold the length of what follows (little-endian);
/// the stream's position 0 is the first byte after them.
/// </summary>
public sealed class TextureDataStream : Stream
{
	private const int HeaderSize = 4;
	private readonly TextureData _data;
	private readonly IntColor[] _pixels;
	private long _length;
	private long _position;

	public TextureDataStream(TextureData data)
	{
		_data = data ?? throw new ArgumentNullException(nameof(data));
		_pixels = data.GetPixels(0);
		if (_pixels.Length >= HeaderSize)
		{
			long len = 0;
			for (int i = 0; i < HeaderSize; i++)
				len |= (long)GetByte(i) << (8 * i);
			_length = len <= Capacity ? len : 0;
		}
	}

	/// <summary>The most bytes this texture can hold.</summary>
	public long Capacity => Math.Max(0, _pixels.Length - HeaderSize);

	/// <summary>The smallest square texture side that holds <paramref name="byteCount"/> bytes.</summary>
	public static int GetRequiredSide(long byteCount) => (int)Math.Ceiling(Math.Sqrt(byteCount + HeaderSize));

	public override bool CanRead => true;
	public override bool CanSeek => true;
	public override bool CanWrite => true;
	public override long Length => _length;

	public override long Position
	{
		get => _position;
		set
		{
			if (value < 0)
				throw new ArgumentOutOfRangeException(nameof(value));
			_position = value;
		}
	}

	private byte GetByte(long index)
	{
		IntColor c = _pixels[index];
		return (byte)(((c.R & 3) << 6) | ((c.G & 3) << 4) | ((c.B & 3) << 2) | (c.A & 3));
	}

	private void SetByte(long index, byte value)
	{
		IntColor c = _pixels[index];
		c.R = (byte)((c.R & ~3) | ((value >> 6) & 3));
		c.G = (byte)((c.G & ~3) | ((value >> 4) & 3));
		c.B = (byte)((c.B & ~3) | ((value >> 2) & 3));
		c.A = (byte)((c.A & ~3) | (value & 3));
		_pixels[index] = c;
	}

	private void WriteLengthHeader()
	{
		for (int i = 0; i < HeaderSize; i++)
			SetByte(i, (byte)(_length >> (8 * i)));
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		if (buffer == null)
			throw new ArgumentNullException(nameof(buffer));
		int n = (int)Math.Max(0, Math.Min(count, _length - _position));
		for (int i = 0; i < n; i++)
			buffer[offset + i] = GetByte(HeaderSize + _position + i);
		_position += n;
		return n;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (buffer == null)
			throw new ArgumentNullException(nameof(buffer));
		if (_position + count > Capacity)
			throw new IOException($"The texture holds at most {Capacity} bytes; writing {count} at {_position} does not fit.");
		for (int i = 0; i < count; i++)
			SetByte(HeaderSize + _position + i, buffer[offset + i]);
		_position += count;
		if (_position > _length)
		{
			_length = _position;
			WriteLengthHeader();
		}
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		Position = origin switch
		{
			SeekOrigin.Begin => offset,
			SeekOrigin.Current => _position + offset,
			_ => _length + offset,
		};
		return _position;
	}

	public override void SetLength(long value)
	{
		if (value < 0 || value > Capacity)
			throw new ArgumentOutOfRangeException(nameof(value), $"The texture holds 0 to {Capacity} bytes.");
		_length = value;
		WriteLengthHeader();
	}

	public override void Flush()
	{
		if (_data.IsDisposed)
			throw new ObjectDisposedException(nameof(TextureData));
	}
}
