// Stand-in for the missing Halfling engine: GraphicsManager (App.Graphics), which keeps every drawing state the game sets and draws nothing, with Matrix, blend and stencil modes.
using System.Numerics;
using Halfling.Geometry;
using Vector2 = Halfling.Geometry.Vector2;
using Vector3 = Halfling.Geometry.Vector3;
using Vector4 = Halfling.Geometry.Vector4;

namespace Halfling.Graphics;

/// <summary>
/// The drawing device. Nothing reaches a screen: the manager keeps the render target, viewport,
/// transform, material, texture, shader, constants and blend and stencil modes that the game
/// sets, counts what is drawn, and keeps real pixels for clears, copies and screenshots (the
/// back buffer is a <see cref="RenderTarget"/> of <see cref="BackBufferSize"/>).
/// </summary>
public class GraphicsManager
{
	private readonly Dictionary<ShaderConstantID, object?> _constants = new();
	private RenderTarget _backBuffer;

	public GraphicsManager()
		: this(new IntVector2(1280, 720))
	{
	}

	public GraphicsManager(IntVector2 backBufferSize)
	{
		_backBuffer = new RenderTarget(backBufferSize, true);
		Textures = new TextureManager();
		Shaders = new ShaderManager();
		Capabilities = new GraphicsCapabilities();
	}

	public TextureManager Textures { get; }
	public ShaderManager Shaders { get; }
	public GraphicsCapabilities Capabilities { get; }

	/// <summary>The window's drawing area; setting a new size makes a new (cleared) back buffer.</summary>
	public IntVector2 BackBufferSize
	{
		get => _backBuffer.PixelSize;
		set
		{
			if (value != _backBuffer.PixelSize)
				_backBuffer = new RenderTarget(value, true);
		}
	}

	/// <summary>Where drawing goes: a render target, or the back buffer when null.</summary>
	public RenderTarget? RenderTarget { get; set; }
	/// <summary>The rectangle of the target drawn to, or the whole target when null.</summary>
	public IntRect? Viewport { get; set; }
	public IntVector2 CurrentViewportSize => Viewport?.Size ?? (RenderTarget ?? _backBuffer).PixelSize;
	public Matrix Transform { get; set; } = Matrix.Identity;
	public IMaterial? Material { get; private set; }
	public Texture? Texture { get; set; }
	public Shader? Shader { get; set; }
	/// <summary>The color factor for what is drawn next.</summary>
	public Color Color { get; set; } = Color.White;
	public TargetBlendMode TargetBlendMode { get; set; } = TargetBlendMode.AlphaBlend;
	public StencilBufferMode StencilBufferMode { get; set; } = StencilBufferMode.Disabled;
	public int DrawDepth { get; private set; }
	/// <summary>How many primitives (quads, segments, vertices, list items) were drawn since the manager was made.</summary>
	public long PrimitivesDrawn { get; private set; }
	public long DrawCalls { get; private set; }

	public IDisposable BeginDraw()
	{
		DrawDepth++;
		return new Popper(() => DrawDepth--);
	}

	public IDisposable PushTransform(Matrix transform)
	{
		Matrix old = Transform;
		Transform = transform;
		return new Popper(() => Transform = old);
	}

	/// <summary>Applies <paramref name="transform"/> before the current transform.</summary>
	public IDisposable PushTransformMultiply(Matrix transform)
	{
		Matrix old = Transform;
		Transform = transform * old;
		return new Popper(() => Transform = old);
	}

	public IDisposable PushRenderTarget(RenderTarget? renderTarget)
	{
		RenderTarget? oldTarget = RenderTarget;
		IntRect? oldViewport = Viewport;
		RenderTarget = renderTarget;
		Viewport = null;
		return new Popper(() =>
		{
			RenderTarget = oldTarget;
			Viewport = oldViewport;
		});
	}

	/// <summary>Saves the viewport, to be restored on dispose.</summary>
	public IDisposable PushViewport()
	{
		IntRect? old = Viewport;
		return new Popper(() => Viewport = old);
	}

	public IDisposable PushViewport(IntRect? viewport)
	{
		IntRect? old = Viewport;
		Viewport = viewport;
		return new Popper(() => Viewport = old);
	}

	/// <summary>Resets texture, shader, color and blending, then lets the material set its own.</summary>
	public void SetToMaterial(IMaterial? material = null)
	{
		Material = material;
		Texture = null;
		Shader = null;
		Color = Color.White;
		TargetBlendMode = TargetBlendMode.AlphaBlend;
		material?.ApplyTo(this);
	}

	public void SetTexture(ShaderConstantID id, Texture? texture) => _constants[id] = texture;
	public void SetFloat(ShaderConstantID id, float value) => _constants[id] = value;
	public void SetVector2(ShaderConstantID id, Vector2 value) => _constants[id] = value;
	public void SetVector3(ShaderConstantID id, Vector3 value) => _constants[id] = value;
	public void SetVector4(ShaderConstantID id, Vector4 value) => _constants[id] = value;
	public void SetColor(ShaderConstantID id, Color value) => _constants[id] = value;
	public void SetMatrix(ShaderConstantID id, Matrix value) => _constants[id] = value;
	public void SetConstant(ShaderConstantID id, object? value) => _constants[id] = value;

	/// <summary>The value last set for a shader constant, or null.</summary>
	public object? GetConstant(ShaderConstantID id) => _constants.TryGetValue(id, out var v) ? v : null;

	/// <summary>Clears color, depth and stencil of the current target (color to transparent black).</summary>
	public void Clear() => Clear(Color.Zero, 1f, 0);

	/// <summary>Clears what is given: a null color leaves the pixels as they are.</summary>
	public void Clear(Color? color, float? depth = null, int? stencil = null)
	{
		if (color is not Color c)
			return;
		RenderTarget target = RenderTarget ?? _backBuffer;
		if (Viewport is IntRect vp)
			target.Clear(c, vp);
		else
		{
			target.Clear(c);
		}
	}

	public void Draw<T>(T primitive) where T : struct => Count(1);
	public void Draw<T>(ref T primitive) where T : struct => Count(1);

	public void Draw<T>(T[] primitives, int startIndex, int count) where T : struct
	{
		if (startIndex < 0 || count < 0 || startIndex + count > primitives.Length)
			throw new ArgumentOutOfRangeException(nameof(count));
		Count(count);
	}

	/// <summary>Draws <paramref name="count"/> items of several arrays read side by side, as one primitive each.</summary>
	public void DrawInterleaved<T1, T2, T3, T4, T5, T6>(GraphicsArray<T1> a1, GraphicsArray<T2> a2, GraphicsArray<T3> a3, GraphicsArray<T4> a4, GraphicsArray<T5> a5, GraphicsArray<T6> a6, int startIndex, int count)
		where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged
	{
		int size = Math.Min(a1.Size, Math.Min(a2.Size, Math.Min(a3.Size, Math.Min(a4.Size, Math.Min(a5.Size, a6.Size)))));
		if (startIndex < 0 || count < 0 || startIndex + count > size)
			throw new ArgumentOutOfRangeException(nameof(count), $"Drawing {count} items from {startIndex} of arrays holding {size}.");
		Count(count);
	}

	/// <summary>Draws <paramref name="count"/> items of several arrays read side by side, as one primitive each.</summary>
	public void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7>(GraphicsArray<T1> a1, GraphicsArray<T2> a2, GraphicsArray<T3> a3, GraphicsArray<T4> a4, GraphicsArray<T5> a5, GraphicsArray<T6> a6, GraphicsArray<T7> a7, int startIndex, int count)
		where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged where T7 : unmanaged
	{
		int size = Math.Min(a1.Size, Math.Min(a2.Size, Math.Min(a3.Size, Math.Min(a4.Size, Math.Min(a5.Size, Math.Min(a6.Size, a7.Size))))));
		if (startIndex < 0 || count < 0 || startIndex + count > size)
			throw new ArgumentOutOfRangeException(nameof(count), $"Drawing {count} items from {startIndex} of arrays holding {size}.");
		Count(count);
	}

	internal void Count(int primitives)
	{
		DrawCalls++;
		PrimitivesDrawn += primitives;
	}

	public GraphicsArray<T> CreateGraphicsArray<T>(int size, PerformanceMode performanceMode = default) where T : unmanaged
	{
		return new GraphicsArray<T>(this, size, performanceMode);
	}

	public RenderTarget CreateRenderTarget(IntVector2 size, bool depthStencil = false, int mipLevels = 1)
	{
		return new RenderTarget(size, depthStencil, mipLevels);
	}

	/// <summary>A render target the size of the current viewport times <paramref name="scale"/>.</summary>
	public RenderTarget CreateFullViewportRenderTarget(float scale = 1f, bool depthStencil = false, int mipLevels = 1)
	{
		return new RenderTarget(GetFullViewportSize(scale), depthStencil, mipLevels);
	}

	/// <summary>Makes <paramref name="target"/> a render target the size of the viewport, replacing it when missing or of another size; true when a new one was made.</summary>
	public bool UpdateOrCreateFullViewportRenderTarget(ref RenderTarget? target, int mipLevels = 1, float scale = 1f, bool depthStencil = false)
	{
		IntVector2 size = GetFullViewportSize(scale);
		if (target != null && !target.IsDisposed && target.PixelSize == size)
			return false;
		target?.Dispose();
		target = new RenderTarget(size, depthStencil, mipLevels);
		return true;
	}

	private IntVector2 GetFullViewportSize(float scale)
	{
		IntVector2 size = CurrentViewportSize;
		return new IntVector2(Math.Max(1, (int)Math.Round(size.X * scale)), Math.Max(1, (int)Math.Round(size.Y * scale)));
	}

	/// <summary>Copies a rectangle of the back buffer into <paramref name="target"/> at <paramref name="destination"/>.</summary>
	public void CopyBackBufferTo(RenderTarget target, IntRect sourceRect, IntVector2 destination)
	{
		if (target == null)
			throw new ArgumentNullException(nameof(target));
		target.CopyFrom(_backBuffer.ToData(), sourceRect, destination);
	}

	/// <summary>The back buffer's pixels as they are at the end of the frame.</summary>
	public Task<TextureData> GetEndOfFrameScreenShot() => Task.FromResult(_backBuffer.ToData());

	private sealed class Popper : IDisposable
	{
		private Action? _pop;

		public Popper(Action pop) => _pop = pop;

		public void Dispose()
		{
			_pop?.Invoke();
			_pop = null;
		}
	}
}

/// <summary>What the (absent) device supports.</summary>
public sealed class GraphicsCapabilities
{
	public IntVector2 MaxTextureSize { get; set; } = new IntVector2(16384, 16384);
	public bool RequiresPowerOf2Textures { get; set; }
}

/// <summary>How what is drawn combines with what is already in the target, for color and alpha.</summary>
public readonly struct TargetBlendMode : IEquatable<TargetBlendMode>
{
	public TargetBlendMode(BlendFactor sourceColor, BlendFactor destinationColor, BlendOperator colorOperator, BlendFactor sourceAlpha, BlendFactor destinationAlpha, BlendOperator alphaOperator)
	{
		SourceColor = sourceColor;
		DestinationColor = destinationColor;
		ColorOperator = colorOperator;
		SourceAlpha = sourceAlpha;
		DestinationAlpha = destinationAlpha;
		AlphaOperator = alphaOperator;
	}

	public BlendFactor SourceColor { get; }
	public BlendFactor DestinationColor { get; }
	public BlendOperator ColorOperator { get; }
	public BlendFactor SourceAlpha { get; }
	public BlendFactor DestinationAlpha { get; }
	public BlendOperator AlphaOperator { get; }

	public static readonly TargetBlendMode AlphaBlend = new(BlendFactor.SourceAlpha, BlendFactor.InverseSourceAlpha, BlendOperator.Add, BlendFactor.One, BlendFactor.InverseSourceAlpha, BlendOperator.Add);
	public static readonly TargetBlendMode Additive = new(BlendFactor.SourceAlpha, BlendFactor.One, BlendOperator.Add, BlendFactor.One, BlendFactor.One, BlendOperator.Add);
	public static readonly TargetBlendMode ReplaceNoBlend = new(BlendFactor.One, BlendFactor.Zero, BlendOperator.Add, BlendFactor.One, BlendFactor.Zero, BlendOperator.Add);
	public static readonly TargetBlendMode Max = new(BlendFactor.One, BlendFactor.One, BlendOperator.Max, BlendFactor.One, BlendFactor.One, BlendOperator.Max);

	public bool Equals(TargetBlendMode o) => SourceColor == o.SourceColor && DestinationColor == o.DestinationColor && ColorOperator == o.ColorOperator && SourceAlpha == o.SourceAlpha && DestinationAlpha == o.DestinationAlpha && AlphaOperator == o.AlphaOperator;
	public override bool Equals(object? obj) => obj is TargetBlendMode o && Equals(o);
	public override int GetHashCode() => HashCode.Combine(SourceColor, DestinationColor, ColorOperator, SourceAlpha, DestinationAlpha, AlphaOperator);
	public static bool operator ==(TargetBlendMode a, TargetBlendMode b) => a.Equals(b);
	public static bool operator !=(TargetBlendMode a, TargetBlendMode b) => !a.Equals(b);
}

/// <summary>How drawing tests and writes the stencil buffer.</summary>
public readonly struct StencilBufferMode : IEquatable<StencilBufferMode>
{
	public StencilBufferMode(int reference, int readMask, int writeMask, StencilComparison comparison, StencilModification modification)
	{
		Enabled = true;
		Reference = reference;
		ReadMask = readMask;
		WriteMask = writeMask;
		Comparison = comparison;
		Modification = modification;
	}

	public static readonly StencilBufferMode Disabled = default;

	public bool Enabled { get; }
	public int Reference { get; }
	public int ReadMask { get; }
	public int WriteMask { get; }
	public StencilComparison Comparison { get; }
	public StencilModification Modification { get; }

	public bool Equals(StencilBufferMode o) => Enabled == o.Enabled && Reference == o.Reference && ReadMask == o.ReadMask && WriteMask == o.WriteMask && Comparison == o.Comparison && Modification == o.Modification;
	public override bool Equals(object? obj) => obj is StencilBufferMode o && Equals(o);
	public override int GetHashCode() => HashCode.Combine(Enabled, Reference, ReadMask, WriteMask, Comparison, Modification);
	public static bool operator ==(StencilBufferMode a, StencilBufferMode b) => a.Equals(b);
	public static bool operator !=(StencilBufferMode a, StencilBufferMode b) => !a.Equals(b);
}

/// <summary>A 4x4 transform (row vectors: a point is multiplied on the left, as in System.Numerics).</summary>
public readonly struct Matrix : IEquatable<Matrix>
{
	public Matrix(Matrix4x4 value) => Value = value;

	public Matrix4x4 Value { get; }

	public static readonly Matrix Identity = new(Matrix4x4.Identity);
	/// <summary>Flips Y, for drawing a render target back the right way up.</summary>
	public static readonly Matrix YFlip = Scaling(1f, -1f, 1f);

	public static Matrix Scaling(float x, float y, float z = 1f) => new(Matrix4x4.CreateScale(x, y, z));
	public static Matrix Translation(float x, float y, float z = 0f) => new(Matrix4x4.CreateTranslation(x, y, z));
	public static Matrix Translation(Vector2 offset) => Translation(offset.X, offset.Y);
	public static Matrix RotationZ(float radians) => new(Matrix4x4.CreateRotationZ(radians));

	/// <summary>The 2D transform that scales, then rotates, then translates.</summary>
	public static Matrix Transform2D(Vector2 location, float rotation, float scale)
	{
		return new(Matrix4x4.CreateScale(scale, scale, 1f) * Matrix4x4.CreateRotationZ(rotation) * Matrix4x4.CreateTranslation(location.X, location.Y, 0f));
	}

	/// <summary>Maps (0, 0)-(width, height), y down, onto clip space (-1, 1)-(1, -1).</summary>
	public static Matrix ProjectionOrthographic(float width, float height, float depth = 1f)
	{
		return new(Matrix4x4.CreateOrthographicOffCenter(0f, width, height, 0f, 0f, depth));
	}

	/// <summary>A pixel projection for the current viewport, <paramref name="uniformScale"/> pixels per unit.</summary>
	public static Matrix ProjectionOrthographic(GraphicsManager gfx, float uniformScale = 1f)
	{
		if (gfx == null)
			throw new ArgumentNullException(nameof(gfx));
		IntVector2 size = gfx.CurrentViewportSize;
		return Scaling(uniformScale, uniformScale) * ProjectionOrthographic(size.X, size.Y);
	}

	public Vector2 TransformPoint(Vector2 point)
	{
		var v = System.Numerics.Vector2.Transform(new System.Numerics.Vector2(point.X, point.Y), Value);
		return new Vector2(v.X, v.Y);
	}

	public Vector2 TransformOffset(Vector2 offset)
	{
		var v = System.Numerics.Vector2.TransformNormal(new System.Numerics.Vector2(offset.X, offset.Y), Value);
		return new Vector2(v.X, v.Y);
	}

	public Matrix Invert()
	{
		if (!Matrix4x4.Invert(Value, out Matrix4x4 inv))
			throw new InvalidOperationException("The matrix cannot be inverted.");
		return new Matrix(inv);
	}

	/// <summary><paramref name="a"/> applied first, then <paramref name="b"/>.</summary>
	public static Matrix operator *(Matrix a, Matrix b) => new(a.Value * b.Value);

	public bool Equals(Matrix other) => Value.Equals(other.Value);
	public override bool Equals(object? obj) => obj is Matrix m && Equals(m);
	public override int GetHashCode() => Value.GetHashCode();
	public static bool operator ==(Matrix a, Matrix b) => a.Equals(b);
	public static bool operator !=(Matrix a, Matrix b) => !a.Equals(b);
	public override string ToString() => Value.ToString();
}
