// Stand-in for the missing Halfling engine: the scene graph's event arguments, object interfaces and small enums.
using Halfling.Geometry;
using Halfling.Timing;

namespace Halfling.Scene2D;

public class NodeEventArgs : EventArgs
{
	public NodeEventArgs(SceneNode node, SceneNode? parent)
	{
		Node = node;
		Parent = parent;
	}

	public SceneNode Node { get; }
	/// <summary>The parent the node joins or leaves.</summary>
	public SceneNode? Parent { get; }
}

public class RootEventArgs : EventArgs
{
	public RootEventArgs(SceneNode node, SceneRoot root)
	{
		Node = node;
		Root = root;
	}

	public SceneNode Node { get; }
	public SceneRoot Root { get; }
}

public class DrawEventArgs : EventArgs
{
	public DrawEventArgs(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
	{
		Viewport = viewport;
		Camera = camera;
		Root = root;
		ViewRect = viewRect;
	}

	public SceneViewport Viewport { get; }
	public SceneCamera Camera { get; }
	public SceneRoot Root { get; }
	public RotRect ViewRect { get; }
}

public class UpdateEventArgs : EventArgs
{
	public UpdateEventArgs(SceneRoot root) => Root = root;

	public SceneRoot Root { get; }
}

public class FixedUpdateEventArgs : EventArgs
{
	public FixedUpdateEventArgs(FixedUpdater fixedUpdater, SceneRoot root)
	{
		FixedUpdater = fixedUpdater;
		Root = root;
	}

	public FixedUpdater FixedUpdater { get; }
	public SceneRoot Root { get; }
}

/// <summary>Something the scene updates once per frame, in its update bucket.</summary>
public interface IUpdateableSceneObject
{
	int UpdateBucket { get; }
	void Update(SceneRoot root);
}

/// <summary>Something the scene updates once per fixed step, in its fixed-update bucket.</summary>
public interface IFixedUpdateableSceneObject
{
	int FixedUpdateBucket { get; }
	void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root);
}

/// <summary>Something the scene draws, in its render bucket and layer.</summary>
public interface IRenderableSceneObject
{
	int RenderBucket { get; }
	int RenderLayer { get; }
}

/// <summary>How a viewport fits its camera's lens to its shape when not in pixel mode.</summary>
public enum AspectMode
{
	/// <summary>The lens width is kept; the height follows the viewport's shape.</summary>
	LockWidth = 0,
	/// <summary>The lens height is kept; the width follows the viewport's shape.</summary>
	LockHeight,
	/// <summary>The viewport's shorter side shows the lens size.</summary>
	ShortestSide,
	/// <summary>The lens is stretched over the viewport.</summary>
	Stretch,
}

/// <summary>Named fixed-update buckets of the engine.</summary>
public static class FixedUpdateOrder
{
	/// <summary>The bucket of the per-tick work, where the physics world steps by default.</summary>
	public const int Tick = 0;
}
