// Stand-in for the missing Halfling engine: SceneCamera (the point of view, from its node's world transform) and SceneViewport (a screen rectangle showing a camera, with the transforms between screen and world).
using Halfling.Geometry;
using Halfling.Graphics;

namespace Halfling.Scene2D;

/// <summary>
/// A point of view: its node's world location is the center of the view, its world rotation turns
/// the view and its world uniform scale zooms it (a larger scale shows more of the world).
/// </summary>
public class SceneCamera : SceneComponent
{
	public SceneCamera()
	{
		UpdatingEnabled = false;
		FixedUpdatingEnabled = false;
		RenderingEnabled = false;
		InputEnabled = false;
		WorldTransformChanged += (_, e) => CameraTransformChanged?.Invoke(this, e);
	}

	/// <summary>The world size seen at scale 1 by a viewport that is not in pixel mode (fitted by its <see cref="AspectMode"/>).</summary>
	public Vector2 LensSize { get; set; } = new Vector2(2f, 2f);

	public event EventHandler<EventArgs>? CameraTransformChanged;

	public Vector2 WorldLocation => Node?.WorldLocation ?? Vector2.Zero;
	public Direction WorldRotation => Node?.WorldRotation ?? Direction.Zero;
	public float WorldScale => Node?.WorldUniformScale ?? 1f;

	protected override void OnComponentAttached(SceneNode node) => CameraTransformChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A rectangle of the screen (or of the current render target when <see cref="ScreenRect"/> is
/// null) showing what a camera sees. Screen points are pixels, y down, from the target's top-left.
/// In pixel mode (<see cref="ForcePixelOrthographicLens"/>) one pixel is
/// <see cref="PixelOrthographicFactor"/> times the camera's scale in world units; otherwise the
/// camera's lens is fitted to the rectangle by <see cref="AspectMode"/>.
/// </summary>
public class SceneViewport
{
	public SceneViewport()
		: this(null, null)
	{
	}

	public SceneViewport(IntRect? screenRect, SceneCamera? camera)
	{
		ScreenRect = screenRect;
		Camera = camera;
	}

	public SceneCamera? Camera { get; set; }
	/// <summary>Where on the target the viewport is; null for the whole target.</summary>
	public IntRect? ScreenRect { get; set; }
	public Color? ClearColor { get; set; } = Color.Black;
	public float? ClearDepth { get; set; } = 1f;
	public int? ClearStencil { get; set; } = 0;
	public AspectMode AspectMode { get; set; }
	public bool ForcePixelOrthographicLens { get; set; }
	public float PixelOrthographicFactor { get; set; } = 1f;
	/// <summary>Which render layers (bit n for layer n) this viewport draws.</summary>
	public uint RenderMask { get; set; } = uint.MaxValue;

	public event EventHandler<DrawEventArgs>? BeforeDraw;
	public event EventHandler<DrawEventArgs>? AfterDraw;

	public IntRect? GetViewportRect() => ScreenRect;

	/// <summary>The viewport's rectangle on its target.</summary>
	public IntRect GetScreenRect()
	{
		if (ScreenRect is IntRect r)
			return r;
		IntVector2 size = App.Graphics?.CurrentViewportSize ?? new IntVector2(1280, 720);
		return new IntRect(IntVector2.Zero, size);
	}

	/// <summary>World units per screen pixel, on each screen axis.</summary>
	public Vector2 WorldPerPixel
	{
		get
		{
			float scale = Camera?.WorldScale ?? 1f;
			if (ForcePixelOrthographicLens)
				return new Vector2(PixelOrthographicFactor * scale, PixelOrthographicFactor * scale);
			IntRect r = GetScreenRect();
			float w = Math.Max(1, r.Width), h = Math.Max(1, r.Height);
			Vector2 lens = (Camera?.LensSize ?? new Vector2(2f, 2f)) * scale;
			switch (AspectMode)
			{
				case AspectMode.LockHeight:
					return new Vector2(lens.Y / h, lens.Y / h);
				case AspectMode.ShortestSide:
					float perPixel = w < h ? lens.X / w : lens.Y / h;
					return new Vector2(perPixel, perPixel);
				case AspectMode.Stretch:
					return new Vector2(lens.X / w, lens.Y / h);
				default:
					return new Vector2(lens.X / w, lens.X / w);
			}
		}
	}

	private Vector2 CameraLocation => Camera?.WorldLocation ?? Vector2.Zero;
	private float CameraRotation => (Camera?.WorldRotation ?? Direction.Zero).Radians;

	public Vector2 TransformScreenPointToWorld(Vector2 screenPoint)
	{
		return TransformScreenOffsetToWorld(screenPoint - GetScreenRect().Center) + CameraLocation;
	}

	public Vector2 TransformScreenPointFromWorld(Vector2 worldPoint)
	{
		return TransformScreenOffsetFromWorld(worldPoint - CameraLocation) + GetScreenRect().Center;
	}

	public Vector2 TransformScreenOffsetToWorld(Vector2 screenOffset)
	{
		return (screenOffset * WorldPerPixel).RotateAroundOrigin(CameraRotation);
	}

	public Vector2 TransformScreenOffsetFromWorld(Vector2 worldOffset)
	{
		return worldOffset.RotateAroundOrigin(-CameraRotation) / WorldPerPixel;
	}

	/// <summary>A shape in screen pixels as the world shape it covers (uses the horizontal pixel size when the axes differ).</summary>
	public T TransformScreenShapeToWorld<T>(T screenShape) where T : IShape
	{
		Vector2 center = GetScreenRect().Center;
		var moved = screenShape.Transform(-center, 0f, 1f);
		return (T)moved.Transform(CameraLocation, CameraRotation, WorldPerPixel.X);
	}

	public T TransformScreenShapeFromWorld<T>(T worldShape) where T : IShape
	{
		var local = worldShape.InverseTransform(CameraLocation, CameraRotation, WorldPerPixel.X);
		return (T)local.Transform(GetScreenRect().Center, 0f, 1f);
	}

	/// <summary>The part of the world the viewport shows.</summary>
	public RotRect GetWorldViewRect()
	{
		IntRect r = GetScreenRect();
		Vector2 perPixel = WorldPerPixel;
		var size = new Vector2(r.Width * perPixel.X, r.Height * perPixel.Y);
		return RotRect.CenteredOn(CameraLocation, size, new Direction(CameraRotation));
	}

	/// <summary>World to screen pixels, as a matrix.</summary>
	public Matrix WorldToViewportTransform
	{
		get
		{
			Vector2 loc = CameraLocation;
			Vector2 perPixel = WorldPerPixel;
			Vector2 center = GetScreenRect().Center;
			return Matrix.Translation(-loc.X, -loc.Y) * Matrix.RotationZ(-CameraRotation) * Matrix.Scaling(1f / perPixel.X, 1f / perPixel.Y) * Matrix.Translation(center.X, center.Y);
		}
	}

	/// <summary>Clears the rectangle as set, then draws the camera's scene in it.</summary>
	public void Draw()
	{
		GraphicsManager gfx = App.Graphics;
		using (gfx.PushViewport(ScreenRect))
		{
			if (ClearColor != null || ClearDepth != null || ClearStencil != null)
				gfx.Clear(ClearColor, ClearDepth, ClearStencil);
			if (Camera?.RootNode is not SceneRoot root)
				return;
			IntRect r = GetScreenRect();
			using (gfx.PushTransform(WorldToViewportTransform * Matrix.Translation(-r.X, -r.Y) * Matrix.ProjectionOrthographic(r.Width, r.Height)))
			{
				var args = new DrawEventArgs(this, Camera, root, GetWorldViewRect());
				BeforeDraw?.Invoke(this, args);
				root.DrawViewport(this, Camera);
				AfterDraw?.Invoke(this, args);
			}
		}
	}

	/// <summary>Gives the camera's scene the mouse, in world coordinates.</summary>
	public void Input()
	{
		if (Camera?.RootNode is not SceneRoot root)
			return;
		Vector2 mouse = App.Input?.Mouse.Location ?? Vector2.Zero;
		root.InputViewport(this, TransformScreenPointToWorld(mouse));
	}
}
