// Stand-in for the missing Halfling engine: CircleRenderer, a ring (or arc, or dashes) built from quads around a center.
using Halfling.Geometry;
using Halfling.Serialization;

namespace Halfling.Graphics;

/// <summary>
/// A ring from <see cref="InnerRadius"/> to InnerRadius + <see cref="Thickness"/>, over
/// <see cref="Arc"/>, built from <see cref="QuadCount"/> quads (split into
/// <see cref="DashCount"/> dashes when above zero). The quads are computed on each draw.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class CircleRenderer : IDisposable
{
	public CircleRenderer()
	{
	}

	public CircleRenderer(ISprite? sprite, float thickness, float innerRadius, int quadCount)
	{
		CopyFrom(sprite);
		Thickness = thickness;
		InnerRadius = innerRadius;
		QuadCount = quadCount;
	}

	public CircleRenderer(CircleRenderer other)
	{
		CopyFrom(other);
	}

	[Serialize(Optional = true)] public ISprite? Sprite { get; set; }
	[Serialize(Optional = true)] public Texture? Texture { get; set; }
	[Serialize(Optional = true)] public Shader? Shader { get; set; }
	[Serialize(Optional = true)] public float Thickness { get; set; } = 1f;
	[Serialize(Optional = true)] public float InnerRadius { get; set; }
	[Serialize(Optional = true)] public int QuadCount { get; set; } = 64;
	[Serialize(Optional = true)] public int DashCount { get; set; }
	[Serialize(Optional = true)] public Arc Arc { get; set; } = Arc.ThreeSixty;
	[Serialize(Optional = true)] public Rect UVRect { get; set; } = new Rect(0, 0, 1, 1);
	[Serialize(Optional = true)] public Color VertexColor { get; set; } = Color.White;
	[Serialize(Optional = true)] public Color? InnerVertexColor { get; set; }
	[Serialize(Optional = true)] public Color? OuterVertexColor { get; set; }
	[Serialize(Optional = true)] public TargetBlendMode? TargetBlendMode { get; set; }
	public bool IsDisposed { get; private set; }

	public float OuterRadius => InnerRadius + Thickness;

	public void CopyFrom(CircleRenderer other)
	{
		if (other == null)
			throw new ArgumentNullException(nameof(other));
		Sprite = other.Sprite;
		Texture = other.Texture;
		Shader = other.Shader;
		Thickness = other.Thickness;
		InnerRadius = other.InnerRadius;
		QuadCount = other.QuadCount;
		DashCount = other.DashCount;
		Arc = other.Arc;
		UVRect = other.UVRect;
		VertexColor = other.VertexColor;
		InnerVertexColor = other.InnerVertexColor;
		OuterVertexColor = other.OuterVertexColor;
		TargetBlendMode = other.TargetBlendMode;
	}

	/// <summary>Takes the texture and shader of a sprite (a texture is a sprite of itself).</summary>
	public void CopyFrom(ISprite? sprite)
	{
		Sprite = sprite;
		Texture = sprite?.Texture;
		Shader = sprite?.Shader;
	}

	/// <summary>The quads of the ring around <paramref name="center"/>, colors times <paramref name="colorFactor"/>.</summary>
	public Quad[] BuildQuads(Vector2 center, Color colorFactor)
	{
		int segments = Math.Max(1, QuadCount);
		bool dashed = DashCount > 0;
		int pieces = dashed ? DashCount * 2 : segments;
		float start = Arc.NearEdge.Radians;
		float width = Arc.Width.Radians;
		float inner = InnerRadius, outer = InnerRadius + Thickness;
		Color innerColor = (InnerVertexColor ?? VertexColor) * colorFactor;
		Color outerColor = (OuterVertexColor ?? VertexColor) * colorFactor;
		var quads = new List<Quad>(pieces);
		for (int i = 0; i < pieces; i++)
		{
			if (dashed && i % 2 == 1)
				continue;
			float a0 = start + width * i / pieces;
			float a1 = start + width * (i + 1) / pieces;
			Vector2 d0 = Vector2.FromAngle(a0), d1 = Vector2.FromAngle(a1);
			float u0 = UVRect.Left + UVRect.Width * i / pieces, u1 = UVRect.Left + UVRect.Width * (i + 1) / pieces;
			var q = new Quad
			{
				V1 = new QuadVertex(center + d0 * outer, outerColor, new Vector2(u0, UVRect.Top)),
				V2 = new QuadVertex(center + d1 * outer, outerColor, new Vector2(u1, UVRect.Top)),
				V3 = new QuadVertex(center + d0 * inner, innerColor, new Vector2(u0, UVRect.Bottom)),
				V4 = new QuadVertex(center + d1 * inner, innerColor, new Vector2(u1, UVRect.Bottom)),
			};
			quads.Add(q);
		}
		return quads.ToArray();
	}

	public void Draw(GraphicsManager gfx, Vector2 center, Color colorFactor)
	{
		if (gfx == null)
			throw new ArgumentNullException(nameof(gfx));
		if (IsDisposed)
			throw new ObjectDisposedException(nameof(CircleRenderer));
		Quad[] quads = BuildQuads(center, colorFactor);
		Texture? oldTexture = gfx.Texture;
		Shader? oldShader = gfx.Shader;
		TargetBlendMode oldBlend = gfx.TargetBlendMode;
		gfx.Texture = Texture;
		gfx.Shader = Shader;
		if (TargetBlendMode is TargetBlendMode blend)
			gfx.TargetBlendMode = blend;
		gfx.Draw(quads, 0, quads.Length);
		gfx.Texture = oldTexture;
		gfx.Shader = oldShader;
		gfx.TargetBlendMode = oldBlend;
	}

	public void Dispose() => IsDisposed = true;
}
