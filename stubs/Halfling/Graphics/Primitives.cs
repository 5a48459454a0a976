// Stand-in for the missing Halfling engine: drawable primitives (Quad, Seg, BlurQuad, Vector2P2C4, LayeredDepth) and their containers (GraphicsArray, GraphicsList, PrimitiveManager), with the vertex attributes.
using System.Runtime.InteropServices;
using Halfling.Geometry;

namespace Halfling.Graphics;

/// <summary>A quad corner: where it is, its color and its texture coordinate.</summary>
public struct QuadVertex
{
	public Vector2 Location;
	public Color Color;
	public Vector2 TextureUV;

	public QuadVertex(Vector2 location, Color color, Vector2 textureUV)
	{
		Location = location;
		Color = color;
		TextureUV = textureUV;
	}
}

/// <summary>
/// Four corners drawn as two triangles (0, 1, 2 and 1, 3, 2): V1 top-left, V2 top-right,
/// V3 bottom-left, V4 bottom-right.
/// </summary>
[CustomPrimitive(UnderlyingPrimitiveType.Triangles, 2, typeof(QuadVertex), 0, 1, 2, 1, 3, 2)]
public struct Quad
{
	public QuadVertex V1;
	public QuadVertex V2;
	public QuadVertex V3;
	public QuadVertex V4;

	public Quad(Rect rect)
		: this(rect, new Rect(0, 0, 1, 1), Color.White)
	{
	}

	public Quad(Rect rect, Color color)
		: this(rect, new Rect(0, 0, 1, 1), color)
	{
	}

	public Quad(Rect rect, Rect uvRect)
		: this(rect, uvRect, Color.White)
	{
	}

	/// <summary>Maps the texture's image area (its used size) onto the rectangle.</summary>
	public Quad(Rect rect, Texture texture)
		: this(rect, new Rect(0, 0, (float)texture.UsedSize.X / Math.Max(1, texture.PixelSize.X), (float)texture.UsedSize.Y / Math.Max(1, texture.PixelSize.Y)), Color.White)
	{
	}

	public Quad(Rect rect, Rect uvRect, Color color)
	{
		V1 = new QuadVertex(rect.TopLeft, color, uvRect.TopLeft);
		V2 = new QuadVertex(rect.TopRight, color, uvRect.TopRight);
		V3 = new QuadVertex(rect.BottomLeft, color, uvRect.BottomLeft);
		V4 = new QuadVertex(rect.BottomRight, color, uvRect.BottomRight);
	}

	public Quad(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, Color color)
	{
		V1 = new QuadVertex(p1, color, new Vector2(0, 0));
		V2 = new QuadVertex(p2, color, new Vector2(1, 0));
		V3 = new QuadVertex(p3, color, new Vector2(0, 1));
		V4 = new QuadVertex(p4, color, new Vector2(1, 1));
	}

	public void SetColor(Color color)
	{
		V1.Color = color;
		V2.Color = color;
		V3.Color = color;
		V4.Color = color;
	}

	public void SetUVs(Rect uvRect)
	{
		V1.TextureUV = uvRect.TopLeft;
		V2.TextureUV = uvRect.TopRight;
		V3.TextureUV = uvRect.BottomLeft;
		V4.TextureUV = uvRect.BottomRight;
	}
}

/// <summary>An end of a line segment.</summary>
public struct SegVertex
{
	public Vector2 Location;
	public Color Color;

	public SegVertex(Vector2 location, Color color)
	{
		Location = location;
		Color = color;
	}
}

/// <summary>A line segment drawn one pixel wide.</summary>
[CustomPrimitive(UnderlyingPrimitiveType.Lines, 1, typeof(SegVertex), 0, 1)]
public struct Seg
{
	public SegVertex V1;
	public SegVertex V2;

	public Seg(Vector2 p1, Vector2 p2)
		: this(p1, p2, Color.White)
	{
	}

	public Seg(Vector2 p1, Vector2 p2, Color color)
	{
		V1 = new SegVertex(p1, color);
		V2 = new SegVertex(p2, color);
	}

	public Seg(Segment segment, Color color)
		: this(segment.Point1, segment.Point2, color)
	{
	}
}

/// <summary>A quad that draws a blurred copy of what is below it; the virtual rect is the whole blurred area the screen rect shows part of.</summary>
public struct BlurQuad
{
	public Rect ScreenRect;
	public Rect VirtualRect;
	public Rect UVRect;

	public BlurQuad(Rect screenRect, Rect virtualRect, Rect uvRect)
	{
		ScreenRect = screenRect;
		VirtualRect = virtualRect;
		UVRect = uvRect;
	}
}

/// <summary>A depth layer for drawing order; larger draws over smaller.</summary>
public readonly struct LayeredDepth : IEquatable<LayeredDepth>, IComparable<LayeredDepth>
{
	public LayeredDepth(float depth) => Depth = depth;

	public float Depth { get; }

	public static explicit operator LayeredDepth(float depth) => new(depth);
	public static explicit operator float(LayeredDepth depth) => depth.Depth;

	public bool Equals(LayeredDepth other) => Depth == other.Depth;
	public override bool Equals(object? obj) => obj is LayeredDepth d && Equals(d);
	public override int GetHashCode() => Depth.GetHashCode();
	public int CompareTo(LayeredDepth other) => Depth.CompareTo(other.Depth);
}

/// <summary>A rectangle given by two opposite corners and a color, that can be turned about a point.</summary>
public struct Vector2P2C4
{
	public Vector2 P1;
	public Vector2 P2;
	public Color Color;
	public Direction Rotation;
	public Vector2 RotationCenter;

	public Vector2P2C4(Vector2 p1, Vector2 p2, Color color)
	{
		P1 = p1;
		P2 = p2;
		Color = color;
		Rotation = Direction.Zero;
		RotationCenter = Vector2.Zero;
	}

	/// <summary>Turns the rectangle by <paramref name="rotation"/> about <paramref name="center"/> (on top of any earlier turn).</summary>
	public void Rotate(Direction rotation, Vector2 center)
	{
		if (Rotation.Radians != 0f)
		{
			// Fold the earlier turn into the corners' frame before adding the new one.
			P1 = P1.RotateAround(RotationCenter, Rotation.Radians);
			P2 = P2.RotateAround(RotationCenter, Rotation.Radians);
		}
		Rotation = rotation;
		RotationCenter = center;
	}

	/// <summary>The four corners after rotating: P1's corner, then around the rectangle.</summary>
	public void GetCorners(Span<Vector2> corners)
	{
		corners[0] = P1;
		corners[1] = new Vector2(P2.X, P1.Y);
		corners[2] = P2;
		corners[3] = new Vector2(P1.X, P2.Y);
		if (Rotation.Radians != 0f)
			for (int i = 0; i < 4; i++)
				corners[i] = corners[i].RotateAround(RotationCenter, Rotation.Radians);
	}
}

/// <summary>Marks a vertex layout: how many primitives, of what kind, from which vertices.</summary>
[AttributeUsage(AttributeTargets.Struct)]
public sealed class CustomPrimitiveAttribute : Attribute
{
	public CustomPrimitiveAttribute(UnderlyingPrimitiveType type, int primitiveCount, Type vertexType, params int[] indices)
	{
		Type = type;
		PrimitiveCount = primitiveCount;
		VertexType = vertexType;
		Indices = indices;
	}

	public UnderlyingPrimitiveType Type { get; }
	public int PrimitiveCount { get; }
	public Type VertexType { get; }
	public int[] Indices { get; }
}

/// <summary>Marks a vertex field with the shader input it feeds.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class VertexFieldAttribute : Attribute
{
	public VertexFieldAttribute(Semantic semantic, int index = 0)
	{
		Semantic = semantic;
		Index = index;
	}

	public Semantic Semantic { get; }
	public int Index { get; }
}

/// <summary>A fixed-size array of primitives in unmanaged memory, so a pointer to it stays valid.</summary>
public sealed unsafe class GraphicsArray<T> : IDisposable where T : unmanaged
{
	private T* _items;

	public GraphicsArray(GraphicsManager? graphics, int size, PerformanceMode performanceMode = default)
	{
		if (size < 0)
			throw new ArgumentOutOfRangeException(nameof(size));
		Graphics = graphics;
		PerformanceMode = performanceMode;
		_items = Allocate(size);
		Size = size;
	}

	public GraphicsManager? Graphics { get; }
	public PerformanceMode PerformanceMode { get; }
	public int Size { get; private set; }
	public bool IsDisposed => _items == null;

	private static T* Allocate(int size)
	{
		int bytes = Math.Max(1, size) * sizeof(T);
		var p = (T*)Marshal.AllocHGlobal(bytes);
		new Span<byte>(p, bytes).Clear();
		return p;
	}

	public ref T this[int index]
	{
		get
		{
			if ((uint)index >= (uint)Size)
				throw new ArgumentOutOfRangeException(nameof(index));
			return ref _items[index];
		}
	}

	/// <summary>A pointer to the items, valid until the next resize or dispose.</summary>
	public T* GetUnsafeTempPointer(bool dataIsOutdated = true)
	{
		if (_items == null)
			throw new ObjectDisposedException(nameof(GraphicsArray<T>));
		return _items;
	}

	/// <summary>Changes the size, keeping the items that fit; new items are zeroed when <paramref name="emptyExtra"/> (and always here).</summary>
	public void Resize(int size, bool emptyExtra = false)
	{
		if (size < 0)
			throw new ArgumentOutOfRangeException(nameof(size));
		T* items = Allocate(size);
		Buffer.MemoryCopy(_items, items, (long)Math.Max(1, size) * sizeof(T), (long)Math.Min(size, Size) * sizeof(T));
		Marshal.FreeHGlobal((IntPtr)_items);
		_items = items;
		Size = size;
	}

	public void Draw(GraphicsManager gfx, int startIndex, int count)
	{
		if (startIndex < 0 || count < 0 || startIndex + count > Size)
			throw new ArgumentOutOfRangeException(nameof(count));
		gfx.Count(count);
	}

	public void Dispose()
	{
		if (_items != null)
		{
			Marshal.FreeHGlobal((IntPtr)_items);
			_items = null;
			Size = 0;
		}
		GC.SuppressFinalize(this);
	}

	~GraphicsArray()
	{
		if (_items != null)
			Marshal.FreeHGlobal((IntPtr)_items);
	}
}

/// <summary>A growable list of primitives, drawn all at once.</summary>
public sealed class GraphicsList<T> : IDisposable where T : struct
{
	private T[] _items = new T[16];

	public GraphicsList(GraphicsManager? graphics, PerformanceMode performanceMode = default)
	{
		Graphics = graphics;
		PerformanceMode = performanceMode;
	}

	public GraphicsManager? Graphics { get; }
	public PerformanceMode PerformanceMode { get; }
	public int Count { get; private set; }

	public T this[int index]
	{
		get => GetRef(index, true);
		set => GetRef(index, false) = value;
	}

	public ref T GetRef(int index, bool readOnly = false)
	{
		if ((uint)index >= (uint)Count)
			throw new ArgumentOutOfRangeException(nameof(index));
		return ref _items[index];
	}

	/// <summary>Adds a zeroed item and returns it to fill in.</summary>
	public ref T AllocOne()
	{
		if (Count == _items.Length)
			Array.Resize(ref _items, _items.Length * 2);
		_items[Count] = default;
		return ref _items[Count++];
	}

	public void Add(T item) => AllocOne() = item;

	public void RemoveAt(int index) => RemoveRange(index, 1);

	public void RemoveRange(int index, int count)
	{
		if (index < 0 || count < 0 || index + count > Count)
			throw new ArgumentOutOfRangeException(nameof(count));
		Array.Copy(_items, index + count, _items, index, Count - index - count);
		Count -= count;
		Array.Clear(_items, Count, count);
	}

	public void Clear()
	{
		Array.Clear(_items, 0, Count);
		Count = 0;
	}

	public void Draw(GraphicsManager gfx) => gfx.Draw(_items, 0, Count);

	public void Dispose() => Clear();
}

/// <summary>Primitives that come and go one by one (see <see cref="ManagedPrimitive{T}"/>), drawn together.</summary>
public sealed class PrimitiveManager<T> : IDisposable where T : struct
{
	private readonly List<ManagedPrimitive<T>> _primitives = new();

	public PrimitiveManager(GraphicsManager? graphics, PerformanceMode performanceMode = default)
	{
		Graphics = graphics;
		PerformanceMode = performanceMode;
	}

	public GraphicsManager? Graphics { get; }
	public PerformanceMode PerformanceMode { get; }
	public int Count => _primitives.Count;

	public ManagedPrimitive<T> Alloc(T value = default)
	{
		var p = new ManagedPrimitive<T>(this, value);
		_primitives.Add(p);
		return p;
	}

	internal void Remove(ManagedPrimitive<T> primitive) => _primitives.Remove(primitive);

	public void Draw(GraphicsManager gfx)
	{
		if (_primitives.Count > 0)
			gfx.Count(_primitives.Count);
	}

	public void Dispose()
	{
		foreach (var p in _primitives.ToArray())
			p.Dispose();
	}
}

/// <summary>One primitive of a <see cref="PrimitiveManager{T}"/>; disposing removes it.</summary>
public sealed class ManagedPrimitive<T> : IDisposable where T : struct
{
	private PrimitiveManager<T>? _manager;
	private T _value;

	internal ManagedPrimitive(PrimitiveManager<T> manager, T value)
	{
		_manager = manager;
		_value = value;
	}

	public ref T Value => ref _value;
	public bool IsDisposed => _manager == null;

	public void Dispose()
	{
		_manager?.Remove(this);
		_manager = null;
	}
}

/// <summary>A set of sprites found by index.</summary>
public interface ISpriteBucket
{
	ISprite? GetSprite(int index);
}

/// <summary>Pixels placed with their top-left corner at a point.</summary>
public sealed class TopLeftBitmap
{
	public TopLeftBitmap(TextureData data, IntVector2 topLeft)
	{
		Data = data ?? throw new ArgumentNullException(nameof(data));
		TopLeft = topLeft;
	}

	public TextureData Data { get; }
	public IntVector2 TopLeft { get; }
	public IntRect Rect => new(TopLeft, Data.PixelSize);
}
