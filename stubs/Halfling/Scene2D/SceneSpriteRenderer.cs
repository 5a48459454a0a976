// Stand-in for the missing Halfling engine: SceneSpriteRenderer, a component that draws a sprite as one quad centered on its node.
using Halfling.Geometry;
using Halfling.Graphics;

namespace Halfling.Scene2D;

/// <summary>
/// Draws <see cref="Sprite"/> centered on its node, <see cref="Size"/> (the sprite's size unless
/// set) in the node's units, turned and scaled with the node: each draw hands the quad's world
/// corners to <see cref="SetQuadVertices"/>, then draws the quad with the sprite as material.
/// </summary>
public abstract class SceneSpriteRenderer<TQuad> : SceneComponent where TQuad : struct
{
	protected TQuad _quad;
	private Vector2? _size;

	protected SceneSpriteRenderer()
	{
		FixedUpdatingEnabled = false;
		InputEnabled = false;
	}

	public ISprite? Sprite { get; set; }
	public virtual Color VertexColor { get; set; } = Color.White;
	public virtual Rect UVRect { get; set; } = new Rect(0, 0, 1, 1);

	public Vector2 Size
	{
		get => _size ?? Sprite?.Size ?? Vector2.Zero;
		set => _size = value;
	}

	/// <summary>Takes the sprite to draw (its size too, unless a size was set).</summary>
	public void CopyFrom(ISprite sprite)
	{
		Sprite = sprite ?? throw new ArgumentNullException(nameof(sprite));
		if (sprite is Sprite s)
		{
			VertexColor = s.VertexColor;
			UVRect = s.UVRect;
		}
	}

	/// <summary>Receives the world corners: top-left, top-right, bottom-left, bottom-right.</summary>
	protected abstract void SetQuadVertices(in Vector2 p1, in Vector2 p2, in Vector2 p3, in Vector2 p4);

	protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
	{
		if (Node == null)
			return;
		Vector2 half = Size / 2f;
		Vector2 p1 = Node.TransformPointToWorld(new Vector2(-half.X, -half.Y));
		Vector2 p2 = Node.TransformPointToWorld(new Vector2(half.X, -half.Y));
		Vector2 p3 = Node.TransformPointToWorld(new Vector2(-half.X, half.Y));
		Vector2 p4 = Node.TransformPointToWorld(new Vector2(half.X, half.Y));
		SetQuadVertices(p1, p2, p3, p4);
		GraphicsManager gfx = App.Graphics;
		gfx.SetToMaterial(Sprite);
		gfx.Draw(ref _quad);
	}
}
