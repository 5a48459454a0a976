// Stand-in for the missing Halfling engine: SceneComponent, the behaviour attached to a scene node that the scene updates, fixed-updates, draws and feeds input, by bucket.
using Halfling.Geometry;
using Halfling.Timing;

namespace Halfling.Scene2D;

/// <summary>
/// Behaviour on a <see cref="SceneNode"/>. While its node is in a scene and it and its node are
/// active, the scene calls <see cref="Update"/> in its <see cref="UpdateBucket"/> every frame
/// (when <see cref="UpdatingEnabled"/>), <see cref="FixedUpdate"/> in its
/// <see cref="FixedUpdateBucket"/> every fixed step (when <see cref="FixedUpdatingEnabled"/>),
/// <see cref="Draw"/> in its <see cref="RenderBucket"/> for each viewport (when
/// <see cref="RenderingEnabled"/>) and <see cref="Input"/> in its <see cref="InputBucket"/>.
/// Buckets run in increasing order; within a bucket, in the order components joined it.
/// </summary>
public abstract class SceneComponent : IUpdateableSceneObject, IFixedUpdateableSceneObject, IRenderableSceneObject
{
	public delegate void UpdateCallback(SceneRoot root);
	public delegate void FixedUpdateCallback(FixedUpdater fixedUpdater, SceneRoot root);
	public delegate void DrawCallback(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect);

	private SceneNode? _node;
	private bool _selfActive = true;
	private bool _active;
	private int _updateBucket;
	private int _fixedUpdateBucket;
	private int _renderBucket;
	private int _renderLayer;
	private int _inputBucket;
	private bool _updatingEnabled = true;
	private bool _fixedUpdatingEnabled = true;
	private bool _renderingEnabled = true;
	private bool _inputEnabled = true;

	// The scene this component is listed in, and its order keys in the scene's bucket lists (0 while not listed).
	internal SceneRoot? RegisteredRoot;
	internal long UpdateKey, FixedUpdateKey, RenderKey, InputKey;
	// The key of this component in the scene's bounds tree, when it has bounds there.
	internal int? BoundsKey;
	internal bool NeedsReBound = true;

	public event EventHandler<EventArgs>? Activated;
	public event EventHandler<EventArgs>? Deactivated;
	public event EventHandler<EventArgs>? WorldTransformChanged;
	public event EventHandler<UpdateEventArgs>? BeforeUpdate;
	public event EventHandler<UpdateEventArgs>? AfterUpdate;
	public event EventHandler<FixedUpdateEventArgs>? BeforeFixedUpdate;
	public event EventHandler<FixedUpdateEventArgs>? AfterFixedUpdate;
	/// <summary>Raised around this component's own draw.</summary>
	public event EventHandler<DrawEventArgs>? BeforeDraw;
	public event EventHandler<DrawEventArgs>? AfterDraw;
	/// <summary>Raised, for each viewport drawing the scene, before the scene starts drawing (while this component renders).</summary>
	public event EventHandler<DrawEventArgs>? BeforeSceneDraw;
	/// <summary>Raised, for each viewport drawing the scene, after the scene has drawn.</summary>
	public event EventHandler<DrawEventArgs>? AfterSceneDraw;

	/// <summary>The node this component is on; setting it moves the component (null detaches it).</summary>
	public SceneNode? Node
	{
		get => _node;
		set
		{
			if (value == _node)
				return;
			SceneNode? old = _node;
			if (old != null)
			{
				OnComponentDetaching(old);
				if (old.Root != null)
				{
					RefreshActive(forceInactive: true);
					old.Root.Unregister(this);
				}
				old.Components.RemoveInternal(this);
				_node = null;
				OnComponentDetached(old);
			}
			if (value != null)
			{
				OnComponentAttaching(value);
				_node = value;
				value.Components.AddInternal(this);
				OnComponentAttached(value);
				value.Root?.Register(this);
				RefreshActive();
			}
		}
	}

	public SceneNode? ParentNode => _node;
	public SceneRoot? RootNode => _node?.Root;

	/// <summary>Turns this component on or off on its own.</summary>
	public bool SelfActive
	{
		get => _selfActive;
		set
		{
			if (value == _selfActive)
				return;
			_selfActive = value;
			RefreshActive();
		}
	}

	/// <summary>True while this component and its node are active and its node is in a scene.</summary>
	public bool IsActive => _active;

	public int UpdateBucket
	{
		get => _updateBucket;
		set => Rebucket(ref _updateBucket, value, SceneRoot.ListKind.Update);
	}

	public int FixedUpdateBucket
	{
		get => _fixedUpdateBucket;
		set => Rebucket(ref _fixedUpdateBucket, value, SceneRoot.ListKind.FixedUpdate);
	}

	public int RenderBucket
	{
		get => _renderBucket;
		set => Rebucket(ref _renderBucket, value, SceneRoot.ListKind.Render);
	}

	public int InputBucket
	{
		get => _inputBucket;
		set => Rebucket(ref _inputBucket, value, SceneRoot.ListKind.Input);
	}

	/// <summary>The layer among the scene's bounds layers, and the draw order inside a bucket when the scene sorts it.</summary>
	public int RenderLayer
	{
		get => _renderLayer;
		set
		{
			if (value == _renderLayer)
				return;
			_renderLayer = value;
			SetNeedsReBound();
		}
	}

	public bool UpdatingEnabled
	{
		get => _updatingEnabled;
		protected set => _updatingEnabled = value;
	}

	public bool FixedUpdatingEnabled
	{
		get => _fixedUpdatingEnabled;
		protected set => _fixedUpdatingEnabled = value;
	}

	public bool RenderingEnabled
	{
		get => _renderingEnabled;
		protected set => _renderingEnabled = value;
	}

	public bool InputEnabled
	{
		get => _inputEnabled;
		protected set => _inputEnabled = value;
	}

	private void Rebucket(ref int bucket, int value, SceneRoot.ListKind kind)
	{
		if (bucket == value)
			return;
		SceneRoot? root = RegisteredRoot;
		root?.Unlist(this, kind);
		bucket = value;
		root?.List(this, kind);
	}

	/// <summary>Asks the scene to read <see cref="GetRenderBounds"/> again before it next uses the bounds.</summary>
	protected void SetNeedsReBound()
	{
		NeedsReBound = true;
		RootNode?.OnNeedsReBound(this);
	}

	internal void RefreshActive(bool forceInactive = false)
	{
		bool active = !forceInactive && _selfActive && _node != null && _node.Root != null && _node.IsActive;
		if (active == _active)
			return;
		_active = active;
		if (active)
		{
			OnComponentActivated();
			Activated?.Invoke(this, EventArgs.Empty);
		}
		else
		{
			OnComponentDeactivated();
			Deactivated?.Invoke(this, EventArgs.Empty);
		}
	}

	internal void OnNodeWorldTransformChanged()
	{
		if (BoundsKey != null)
			SetNeedsReBound();
		WorldTransformChanged?.Invoke(this, EventArgs.Empty);
	}

	void IUpdateableSceneObject.Update(SceneRoot root)
	{
		UpdateEventArgs? args = BeforeUpdate != null || AfterUpdate != null ? new UpdateEventArgs(root) : null;
		BeforeUpdate?.Invoke(this, args!);
		Update(root);
		AfterUpdate?.Invoke(this, args!);
	}

	void IFixedUpdateableSceneObject.FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		FixedUpdateEventArgs? args = BeforeFixedUpdate != null || AfterFixedUpdate != null ? new FixedUpdateEventArgs(fixedUpdater, root) : null;
		BeforeFixedUpdate?.Invoke(this, args!);
		FixedUpdate(fixedUpdater, root);
		AfterFixedUpdate?.Invoke(this, args!);
	}

	internal void DoDraw(DrawEventArgs args)
	{
		BeforeDraw?.Invoke(this, args);
		Draw(args.Viewport, args.Camera, args.Root, args.ViewRect);
		AfterDraw?.Invoke(this, args);
	}

	internal void RaiseSceneDraw(DrawEventArgs args, bool before)
	{
		(before ? BeforeSceneDraw : AfterSceneDraw)?.Invoke(this, args);
	}

	internal bool HasSceneDrawHandlers => BeforeSceneDraw != null || AfterSceneDraw != null;

	internal Rect? GetBoundsForTree(SceneRoot root) => GetRenderBounds(null!, null!, root, default);

	internal void DoInput(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root) => Input(worldMouseLoc, viewport, root);

	protected virtual void Update(SceneRoot root)
	{
		UpdatingEnabled = false;
	}

	protected virtual void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		FixedUpdatingEnabled = false;
	}

	protected virtual void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
	{
		RenderingEnabled = false;
	}

	protected virtual void Input(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root)
	{
		InputEnabled = false;
	}

	/// <summary>The world rectangle this component draws in, or null to be drawn whatever the view (and to stay out of the scene's bounds tree).</summary>
	protected virtual Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) => null;

	protected virtual void OnComponentAttaching(SceneNode node)
	{
	}

	protected virtual void OnComponentAttached(SceneNode node)
	{
	}

	protected virtual void OnComponentDetaching(SceneNode node)
	{
	}

	protected virtual void OnComponentDetached(SceneNode node)
	{
	}

	protected virtual void OnComponentActivated()
	{
		SetNeedsReBound();
	}

	protected virtual void OnComponentDeactivated()
	{
		NeedsReBound = true;
	}

	public override string ToString() => _node == null ? GetType().Name : $"{GetType().Name} on {_node.Name}";
}
