// Stand-in for the missing Halfling engine: particle renderers (the base that keeps per-system geometry, and the standard quad renderer that fills quad arrays from particle data).
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Halfling.Particles.Renderers;

/// <summary>Draws a particle system's particles; the geometry it builds is kept by each system (in a <see cref="GeometrySlot"/>).</summary>
[SerialBaseType(Explicit = true, ValueFieldName = "")]
public abstract class BaseParticleRenderer
{
	/// <summary>One system's geometry for this renderer, and how many particles it was made for.</summary>
	public sealed class GeometrySlot
	{
		internal object? Geometry;
		internal int Capacity;
	}

	[Serialize(Optional = true)] public ISprite? Sprite { get; set; }

	/// <summary>Builds (or grows) the slot's geometry, refreshes it from the particles and draws it.</summary>
	public abstract void Render(GraphicsManager gfx, ParticleSystemState state, GeometrySlot slot);

	/// <summary>Tells the slot's geometry that particles were taken out.</summary>
	public abstract void OnParticlesDeleted(GeometrySlot slot, int startIndex, int count, ParticleDeleteMode deleteMode);

	public void DisposeGeometry(GeometrySlot slot)
	{
		(slot.Geometry as IDisposable)?.Dispose();
		slot.Geometry = null;
		slot.Capacity = 0;
	}
}

public abstract class BaseParticleRenderer<TGeometry> : BaseParticleRenderer where TGeometry : class
{
	public override void Render(GraphicsManager gfx, ParticleSystemState state, GeometrySlot slot)
	{
		if (slot.Geometry == null)
		{
			slot.Geometry = CreateGeometry(gfx, state.Capacity);
			slot.Capacity = 0;
		}
		var geometry = (TGeometry)slot.Geometry;
		if (slot.Capacity < state.Capacity)
		{
			AllocateGeometry(geometry, state.Capacity);
			slot.Capacity = state.Capacity;
		}
		int count = state.ParticleCount;
		UpdateGeometry(gfx, state, geometry, 0, count);
		gfx.SetToMaterial(Sprite);
		DrawGeometry(gfx, state, geometry, count);
	}

	public override void OnParticlesDeleted(GeometrySlot slot, int startIndex, int count, ParticleDeleteMode deleteMode)
	{
		if (slot.Geometry is TGeometry geometry)
			DeleteGeometry(geometry, startIndex, count, deleteMode);
	}

	protected abstract TGeometry CreateGeometry(GraphicsManager gfx, int count);
	protected abstract void AllocateGeometry(TGeometry geometry, int count);
	protected abstract void DeleteGeometry(TGeometry geometry, int startIndex, int count, ParticleDeleteMode deleteMode);
	protected abstract void UpdateGeometry(GraphicsManager gfx, ParticleSystemState state, TGeometry geometry, int startIndex, int count);
	protected abstract void DrawGeometry(GraphicsManager gfx, ParticleSystemState state, TGeometry geometry, int count);
}

/// <summary>The quad arrays of the standard particle renderer: per particle, its center, scale, rotation, color, UVs and corner offsets.</summary>
public class StandardParticleGeometry : IDisposable
{
	public struct CenterQuad { public Vector2 V1, V2, V3, V4; }
	public struct ScaleQuad { public float V1, V2, V3, V4; }
	public struct RotQuad { public float V1, V2, V3, V4; }
	public struct ColorQuad { public Color V1, V2, V3, V4; }
	public struct UvQuad { public Vector2 V1, V2, V3, V4; }
	public struct OffsetQuad { public Vector2 V1, V2, V3, V4; }

	public GraphicsArray<CenterQuad>? CenterQuads;
	public GraphicsArray<ScaleQuad>? ScaleQuads;
	public GraphicsArray<RotQuad>? RotQuads;
	public GraphicsArray<ColorQuad>? ColorQuads;
	public GraphicsArray<UvQuad>? UvQuads;
	public GraphicsArray<OffsetQuad>? OffsetQuads;

	/// <summary>How many leading particles the arrays hold up to date.</summary>
	public int ValidCount { get; set; }

	public virtual void Dispose()
	{
		CenterQuads?.Dispose();
		ScaleQuads?.Dispose();
		RotQuads?.Dispose();
		ColorQuads?.Dispose();
		UvQuads?.Dispose();
		OffsetQuads?.Dispose();
		ValidCount = 0;
	}
}

/// <summary>
/// Draws each particle as a quad of <see cref="QuadSize"/> at its location, scaled, turned and
/// colored by the data items named (the optional ones default to 1, 0 and white), with UVs from
/// its UV rect item or the whole sprite.
/// </summary>
public abstract class StandardParticleQuadRenderer<TGeometry> : BaseParticleRenderer<TGeometry> where TGeometry : StandardParticleGeometry
{
	[Serialize(Optional = true)] public ParticleDataID LocationIn { get; set; } = ParticleDataID.Allocate("location");
	[Serialize(Optional = true)] public ParticleDataID? ScaleIn { get; set; }
	[Serialize(Optional = true)] public ParticleDataID? RotationIn { get; set; }
	[Serialize(Optional = true)] public ParticleDataID? ColorIn { get; set; }
	[Serialize(Optional = true)] public ParticleDataID? UVRectIn { get; set; }
	[Serialize(Optional = true)] public Vector2 QuadSize { get; set; } = new Vector2(1f, 1f);

	protected override void AllocateGeometry(TGeometry geometry, int count)
	{
		Grow(geometry.CenterQuads, count);
		Grow(geometry.ScaleQuads, count);
		Grow(geometry.RotQuads, count);
		Grow(geometry.ColorQuads, count);
		Grow(geometry.UvQuads, count);
		Grow(geometry.OffsetQuads, count);
	}

	private static void Grow<T>(GraphicsArray<T>? array, int count) where T : unmanaged
	{
		if (array != null && array.Size < count)
			array.Resize(count, emptyExtra: true);
	}

	protected override void DeleteGeometry(TGeometry geometry, int startIndex, int count, ParticleDeleteMode deleteMode)
	{
		geometry.ValidCount = Math.Min(geometry.ValidCount, startIndex);
	}

	/// <summary>Makes sure the arrays hold every particle; runs before they are filled.</summary>
	protected virtual void PreUpdateGeometry(GraphicsManager gfx, ParticleSystemState state, TGeometry geometry)
	{
		int count = state.ParticleCount;
		UpdateGraphicsArray(gfx, ref geometry.CenterQuads, count, false);
		UpdateGraphicsArray(gfx, ref geometry.ScaleQuads, count, false);
		UpdateGraphicsArray(gfx, ref geometry.RotQuads, count, false);
		UpdateGraphicsArray(gfx, ref geometry.ColorQuads, count, false);
		UpdateGraphicsArray(gfx, ref geometry.UvQuads, count, false);
		UpdateGraphicsArray(gfx, ref geometry.OffsetQuads, count, false);
	}

	/// <summary>Makes <paramref name="array"/> if missing and grows it (doubling) to hold <paramref name="count"/> items.</summary>
	protected static void UpdateGraphicsArray<T>(GraphicsManager gfx, ref GraphicsArray<T>? array, int count, bool emptyExtra) where T : unmanaged
	{
		if (array == null)
			array = gfx.CreateGraphicsArray<T>(Math.Max(16, count), PerformanceMode.Dynamic);
		else if (array.Size < count)
			array.Resize(Math.Max(array.Size * 2, count), emptyExtra);
	}

	protected override unsafe void UpdateGeometry(GraphicsManager gfx, ParticleSystemState state, TGeometry geometry, int startIndex, int count)
	{
		PreUpdateGeometry(gfx, state, geometry);
		var locations = (Vector2*)state.GetParticleData(LocationIn, ParticleDataType.Vector2);
		float* scales = ScaleIn is ParticleDataID s ? (float*)state.GetParticleData(s, ParticleDataType.Float) : null;
		float* rotations = RotationIn is ParticleDataID r ? (float*)state.GetParticleData(r, ParticleDataType.Float) : null;
		Color* colors = ColorIn is ParticleDataID c ? (Color*)state.GetParticleData(c, ParticleDataType.Color) : null;
		Rect* uvRects = UVRectIn is ParticleDataID u ? (Rect*)state.GetParticleData(u, ParticleDataType.Rect) : null;
		Vector2 half = QuadSize / 2f;
		for (int i = startIndex; i < startIndex + count; i++)
		{
			Vector2 center = locations[i];
			geometry.CenterQuads![i] = new StandardParticleGeometry.CenterQuad { V1 = center, V2 = center, V3 = center, V4 = center };
			float scale = scales != null ? scales[i] : 1f;
			geometry.ScaleQuads![i] = new StandardParticleGeometry.ScaleQuad { V1 = scale, V2 = scale, V3 = scale, V4 = scale };
			float rot = rotations != null ? rotations[i] : 0f;
			geometry.RotQuads![i] = new StandardParticleGeometry.RotQuad { V1 = rot, V2 = rot, V3 = rot, V4 = rot };
			Color color = colors != null ? colors[i] : Color.White;
			geometry.ColorQuads![i] = new StandardParticleGeometry.ColorQuad { V1 = color, V2 = color, V3 = color, V4 = color };
			Rect uv = uvRects != null ? uvRects[i] : new Rect(0, 0, 1, 1);
			geometry.UvQuads![i] = new StandardParticleGeometry.UvQuad { V1 = uv.TopLeft, V2 = uv.TopRight, V3 = uv.BottomLeft, V4 = uv.BottomRight };
			geometry.OffsetQuads![i] = new StandardParticleGeometry.OffsetQuad
			{
				V1 = new Vector2(-half.X, -half.Y),
				V2 = new Vector2(half.X, -half.Y),
				V3 = new Vector2(-half.X, half.Y),
				V4 = new Vector2(half.X, half.Y),
			};
		}
		geometry.ValidCount = Math.Max(geometry.ValidCount, startIndex + count);
	}

	protected override void DrawGeometry(GraphicsManager gfx, ParticleSystemState state, TGeometry geometry, int count)
	{
		if (count > 0)
			DrawGeometryImpl(gfx, state, geometry, count);
	}

	protected virtual void DrawGeometryImpl(GraphicsManager gfx, ParticleSystemState state, TGeometry geometry, int count)
	{
		gfx.DrawInterleaved(geometry.CenterQuads!, geometry.ScaleQuads!, geometry.RotQuads!, geometry.ColorQuads!, geometry.UvQuads!, geometry.OffsetQuads!, 0, count);
	}
}
