// Stand-in for the missing Halfling engine: SceneRoot, the top of a scene, which runs its components' update, fixed update (with the physics world), draw and input, bucket by bucket.
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Geometry.Containers2D;
using Halfling.Input;
using Halfling.Physics2D.Dynamics;
using Halfling.Timing;

namespace Halfling.Scene2D;

/// <summary>
/// A scene. <see cref="Update"/> advances the scene's <see cref="Clock"/> by the app clock, runs
/// as many fixed steps as the elapsed time holds (<see cref="FixedUpdate"/>, with the physics
/// world stepped at <see cref="PhysicsWorldBucket"/>), then updates the components bucket by
/// bucket. Viewports draw it and feed it input. Components that report render bounds are kept
/// in <see cref="BoundedRenderables"/>, one layer bit per render layer.
/// </summary>
public class SceneRoot : SceneNode
{
	internal enum ListKind
	{
		Update,
		FixedUpdate,
		Render,
		Input,
	}

	public delegate void CustomUpdateBucketHandler(int bucket, IUpdateableSceneObject[] objects, int startIndex, int count);
	public delegate void CustomFixedUpdateBucketHandler(int bucket, IFixedUpdateableSceneObject[] objects, int startIndex, int count);

	private readonly SortedDictionary<int, SortedDictionary<long, SceneComponent>>[] _lists =
	{
		new(), new(), new(), new(),
	};
	private long _nextKey;
	private readonly Dictionary<int, CustomUpdateBucketHandler> _customUpdate = new();
	private readonly Dictionary<int, CustomFixedUpdateBucketHandler> _customFixedUpdate = new();
	private readonly HashSet<SceneComponent> _reBound = new();
	private readonly GeoTree<IRenderableSceneObject, Rect> _boundedRenderables = new();
	private readonly Dictionary<int, Rect> _bounds = new();
	private readonly List<(Action<FixedUpdater, SceneRoot, object?> Callback, object? State)> _preFixedUpdate = new();
	private readonly List<(Action<SceneRoot> Callback, int Order)> _preDraw = new();
	private readonly List<(Action<SceneRoot> Callback, int Order)> _preInput = new();
	private readonly List<(Action<SceneRoot> Callback, int Order)> _preUpdate = new();
	private readonly List<(int Remaining, TaskCompletionSource<bool> Done)> _untilUpdate = new();
	private readonly List<(int Remaining, TaskCompletionSource<bool> Done)> _untilAfterUpdate = new();
	private readonly List<(int Remaining, TaskCompletionSource<bool> Done)> _untilAfterFixedUpdate = new();
	private readonly List<(int Remaining, TaskCompletionSource<bool> Done)> _untilDraw = new();

	public SceneRoot()
		: this("Scene Root")
	{
	}

	public SceneRoot(string name)
		: this(name, 1f / 60f)
	{
	}

	public SceneRoot(string name, float fixedUpdateInterval)
		: base(name)
	{
		SetRootAsSceneRoot(this);
		Clock = new Clock();
		FixedUpdater = new FixedUpdater((Time)fixedUpdateInterval);
	}

	public Clock Clock { get; }
	public FixedUpdater FixedUpdater { get; }
	/// <summary>The physics world stepped once per fixed step, or null.</summary>
	public World? PhysicsWorld { get; protected set; }
	/// <summary>The fixed-update bucket at whose turn the physics world steps (before that bucket's components).</summary>
	public int PhysicsWorldBucket { get; set; }
	public AudioGroup? DefaultAudioGroup { get; set; }
	/// <summary>The thread the scene runs on (kept for the game; not enforced).</summary>
	public Thread? SceneThread { get; set; }
	public long UpdateCount { get; private set; }

	public IDictionary<int, string?> UpdateBucketNames { get; } = new SortedDictionary<int, string?>();
	public IDictionary<int, string?> FixedUpdateBucketNames { get; } = new SortedDictionary<int, string?>();
	public IDictionary<int, string?> RenderBucketNames { get; } = new SortedDictionary<int, string?>();
	public IDictionary<int, string?> InputBucketNames { get; } = new SortedDictionary<int, string?>();

	public event EventHandler<UpdateEventArgs>? BeforeUpdate;
	public event EventHandler<UpdateEventArgs>? AfterUpdate;
	public event EventHandler<FixedUpdateEventArgs>? BeforeFixedUpdate;
	public event EventHandler<FixedUpdateEventArgs>? AfterFixedUpdate;
	public event EventHandler<DrawEventArgs>? BeforeDraw;
	public event EventHandler<DrawEventArgs>? AfterDraw;
	public event EventHandler<InputEventArgs>? BeforeInput;
	public event EventHandler<InputEventArgs>? AfterInput;
	/// <summary>Asked for each component about to be drawn, with its bounds; any handler answering false skips it.</summary>
	public event Func<IRenderableSceneObject, Rect?, bool>? CustomRenderCuller;

	/// <summary>The components that report render bounds, by world rectangle, on layer <see cref="SceneComponent.RenderLayer"/>.</summary>
	public GeoTree<IRenderableSceneObject, Rect> BoundedRenderables
	{
		get
		{
			RefreshBounds();
			return _boundedRenderables;
		}
	}

	public void SetCustomUpdateBucketHandler(int bucket, CustomUpdateBucketHandler? handler)
	{
		if (handler == null)
			_customUpdate.Remove(bucket);
		else
			_customUpdate[bucket] = handler;
	}

	public void SetCustomFixedUpdateBucketHandler(int bucket, CustomFixedUpdateBucketHandler? handler)
	{
		if (handler == null)
			_customFixedUpdate.Remove(bucket);
		else
			_customFixedUpdate[bucket] = handler;
	}

	/// <summary>Runs <paramref name="callback"/> once, before the next update's buckets; lower <paramref name="order"/> first.</summary>
	public void AddOneTimePreUpdateCallback(Action<SceneRoot> callback, int order = 0) => AddOnce(_preUpdate, callback, order);
	/// <summary>Runs <paramref name="callback"/> once, before the scene is next drawn; lower <paramref name="order"/> first.</summary>
	public void AddOneTimePreDrawCallback(Action<SceneRoot> callback, int order = 0) => AddOnce(_preDraw, callback, order);
	/// <summary>Runs <paramref name="callback"/> once, before the scene next takes input; lower <paramref name="order"/> first.</summary>
	public void AddOneTimePreInputCallback(Action<SceneRoot> callback, int order = 0) => AddOnce(_preInput, callback, order);

	/// <summary>Runs <paramref name="callback"/> once, at the start of the next fixed step.</summary>
	public void AddOneTimePreFixedUpdateCallback(Action<FixedUpdater, SceneRoot, object?> callback, object? state)
	{
		lock (_preFixedUpdate)
			_preFixedUpdate.Add((callback ?? throw new ArgumentNullException(nameof(callback)), state));
	}

	private static void AddOnce(List<(Action<SceneRoot> Callback, int Order)> list, Action<SceneRoot> callback, int order)
	{
		lock (list)
			list.Add((callback ?? throw new ArgumentNullException(nameof(callback)), order));
	}

	private void RunOnce(List<(Action<SceneRoot> Callback, int Order)> callbacks)
	{
		// Callbacks added while these run wait for the next time.
		(Action<SceneRoot> Callback, int Order)[] now;
		lock (callbacks)
		{
			if (callbacks.Count == 0)
				return;
			now = callbacks.OrderBy(c => c.Order).ToArray();
			callbacks.Clear();
		}
		foreach (var c in now)
			c.Callback(this);
	}

	/// <summary>Completes at the start of the <paramref name="count"/>th next update.</summary>
	public Task UntilUpdate(int count = 1) => Until(_untilUpdate, count);
	/// <summary>Completes at the end of the <paramref name="count"/>th next update.</summary>
	public Task UntilAfterUpdate(int count = 1) => Until(_untilAfterUpdate, count);
	/// <summary>Completes at the end of the <paramref name="count"/>th next fixed step.</summary>
	public Task UntilAfterFixedUpdate(int count = 1) => Until(_untilAfterFixedUpdate, count);
	/// <summary>Completes at the start of the <paramref name="count"/>th next draw.</summary>
	public Task UntilDraw(int count = 1) => Until(_untilDraw, count);

	private static Task Until(List<(int Remaining, TaskCompletionSource<bool> Done)> waits, int count)
	{
		if (count <= 0)
			return Task.CompletedTask;
		var tcs = new TaskCompletionSource<bool>();
		lock (waits)
			waits.Add((count, tcs));
		return tcs.Task;
	}

	private static void Tick(List<(int Remaining, TaskCompletionSource<bool> Done)> waits)
	{
		List<TaskCompletionSource<bool>>? done = null;
		lock (waits)
		{
			for (int i = waits.Count - 1; i >= 0; i--)
			{
				var (remaining, tcs) = waits[i];
				if (remaining <= 1)
				{
					(done ??= new()).Add(tcs);
					waits.RemoveAt(i);
				}
				else
				{
					waits[i] = (remaining - 1, tcs);
				}
			}
		}
		if (done == null)
			return;
		for (int i = done.Count - 1; i >= 0; i--)
			done[i].TrySetResult(true);
	}

	#region Registration

	internal void Register(SceneComponent c)
	{
		if (c.RegisteredRoot == this)
			return;
		c.RegisteredRoot = this;
		List(c, ListKind.Update);
		List(c, ListKind.FixedUpdate);
		List(c, ListKind.Render);
		List(c, ListKind.Input);
		c.NeedsReBound = true;
		_reBound.Add(c);
	}

	internal void Unregister(SceneComponent c)
	{
		if (c.RegisteredRoot != this)
			return;
		c.RegisteredRoot = null;
		Unlist(c, ListKind.Update);
		Unlist(c, ListKind.FixedUpdate);
		Unlist(c, ListKind.Render);
		Unlist(c, ListKind.Input);
		_reBound.Remove(c);
		RemoveBounds(c);
	}

	internal void List(SceneComponent c, ListKind kind)
	{
		long key = ++_nextKey;
		int bucket = BucketOf(c, kind);
		var lists = _lists[(int)kind];
		if (!lists.TryGetValue(bucket, out var list))
			lists.Add(bucket, list = new SortedDictionary<long, SceneComponent>());
		list.Add(key, c);
		SetKey(c, kind, key);
	}

	internal void Unlist(SceneComponent c, ListKind kind)
	{
		long key = GetKey(c, kind);
		if (key == 0)
			return;
		var lists = _lists[(int)kind];
		int bucket = BucketOf(c, kind);
		if (lists.TryGetValue(bucket, out var list))
		{
			list.Remove(key);
			if (list.Count == 0)
				lists.Remove(bucket);
		}
		SetKey(c, kind, 0);
	}

	private static int BucketOf(SceneComponent c, ListKind kind) => kind switch
	{
		ListKind.Update => c.UpdateBucket,
		ListKind.FixedUpdate => c.FixedUpdateBucket,
		ListKind.Render => c.RenderBucket,
		_ => c.InputBucket,
	};

	private static long GetKey(SceneComponent c, ListKind kind) => kind switch
	{
		ListKind.Update => c.UpdateKey,
		ListKind.FixedUpdate => c.FixedUpdateKey,
		ListKind.Render => c.RenderKey,
		_ => c.InputKey,
	};

	private static void SetKey(SceneComponent c, ListKind kind, long key)
	{
		switch (kind)
		{
			case ListKind.Update: c.UpdateKey = key; break;
			case ListKind.FixedUpdate: c.FixedUpdateKey = key; break;
			case ListKind.Render: c.RenderKey = key; break;
			default: c.InputKey = key; break;
		}
	}

	/// <summary>The buckets that hold components, in order, for updates, fixed updates, rendering or input.</summary>
	public int[] GetUpdateBuckets() => _lists[(int)ListKind.Update].Keys.ToArray();
	public int[] GetFixedUpdateBuckets() => _lists[(int)ListKind.FixedUpdate].Keys.ToArray();
	public int[] GetRenderBuckets() => _lists[(int)ListKind.Render].Keys.ToArray();
	public int[] GetInputBuckets() => _lists[(int)ListKind.Input].Keys.ToArray();

	private SceneComponent[] Snapshot(ListKind kind, int bucket, Func<SceneComponent, bool> include)
	{
		if (!_lists[(int)kind].TryGetValue(bucket, out var list))
			return Array.Empty<SceneComponent>();
		var result = new List<SceneComponent>(list.Count);
		foreach (var c in list.Values)
			if (include(c))
				result.Add(c);
		return result.ToArray();
	}

	#endregion

	#region Bounds

	internal void OnNeedsReBound(SceneComponent c)
	{
		if (c.RootNode == this)
			_reBound.Add(c);
	}

	/// <summary>Reads the render bounds of every component that asked since the last time.</summary>
	public void RefreshBounds()
	{
		if (_reBound.Count == 0)
			return;
		var pending = _reBound.ToArray();
		_reBound.Clear();
		foreach (var c in pending)
		{
			if (c.RootNode != this)
				continue;
			c.NeedsReBound = false;
			Rect? bounds = c.IsActive ? c.GetBoundsForTree(this) : null;
			if (bounds is Rect r)
			{
				if (c.BoundsKey is int key && _layerOfKey[key] == LayerOf(c))
				{
					_boundedRenderables.Move(key, r);
				}
				else
				{
					RemoveBounds(c);
					int newKey = _boundedRenderables.AddGetKey(c, r, LayerOf(c));
					c.BoundsKey = newKey;
					_layerOfKey[newKey] = LayerOf(c);
				}
				_bounds[c.BoundsKey!.Value] = r;
			}
			else
			{
				RemoveBounds(c);
			}
		}
	}

	private readonly Dictionary<int, int> _layerOfKey = new();

	private static int LayerOf(SceneComponent c) => c.RenderLayer & 31;

	private void RemoveBounds(SceneComponent c)
	{
		if (c.BoundsKey is int key)
		{
			_boundedRenderables.Remove(key);
			_bounds.Remove(key);
			_layerOfKey.Remove(key);
			c.BoundsKey = null;
		}
	}

	private Rect? BoundsOf(SceneComponent c) => c.BoundsKey is int key && _bounds.TryGetValue(key, out var r) ? r : null;

	#endregion

	#region Update

	/// <summary>One frame: the clock, the fixed steps it holds, then the update buckets in order.</summary>
	public virtual void Update()
	{
		UpdateCount++;
		Tick(_untilUpdate);
		AdvanceClockTime();
		FixedUpdater.Update((Time)Clock.DeltaTime, _ => FixedUpdate());
		RunOnce(_preUpdate);
		var args = new UpdateEventArgs(this);
		BeforeUpdate?.Invoke(this, args);
		foreach (int bucket in GetUpdateBuckets())
			UpdateForBucket(bucket);
		AfterUpdate?.Invoke(this, args);
		Tick(_untilAfterUpdate);
	}

	/// <summary>Moves the scene clock on by the app clock's last frame (scaled and paused as the scene clock says).</summary>
	protected virtual void AdvanceClockTime()
	{
		Clock.Advance(App.Clock.DeltaTime);
	}

	protected virtual void UpdateForBucket(int bucket)
	{
		var objects = Snapshot(ListKind.Update, bucket, c => c.IsActive && c.UpdatingEnabled);
		if (objects.Length == 0)
			return;
		if (_customUpdate.TryGetValue(bucket, out var handler))
		{
			handler(bucket, Array.ConvertAll(objects, c => (IUpdateableSceneObject)c), 0, objects.Length);
			return;
		}
		foreach (IUpdateableSceneObject c in objects)
		{
			var sc = (SceneComponent)c;
			if (sc.RootNode == this && sc.IsActive && sc.UpdatingEnabled)
				c.Update(this);
		}
	}

	/// <summary>One fixed step: the one-time callbacks, then the fixed-update buckets in order, the physics world stepping at its bucket.</summary>
	protected virtual void FixedUpdate()
	{
		(Action<FixedUpdater, SceneRoot, object?> Callback, object? State)[] once;
		lock (_preFixedUpdate)
		{
			once = _preFixedUpdate.ToArray();
			_preFixedUpdate.Clear();
		}
		foreach (var (callback, state) in once)
			callback(FixedUpdater, this, state);

		var args = new FixedUpdateEventArgs(FixedUpdater, this);
		BeforeFixedUpdate?.Invoke(this, args);
		var buckets = new SortedSet<int>(GetFixedUpdateBuckets());
		if (PhysicsWorld != null)
			buckets.Add(PhysicsWorldBucket);
		foreach (int bucket in buckets)
		{
			if (PhysicsWorld != null && bucket == PhysicsWorldBucket)
				UpdatePhysics();
			FixedUpdateForBucket(bucket);
		}
		AfterFixedUpdate?.Invoke(this, args);
		Tick(_untilAfterFixedUpdate);
	}

	/// <summary>Steps the physics world by one fixed interval.</summary>
	protected virtual void UpdatePhysics()
	{
		PhysicsWorld?.Step((float)FixedUpdater.Interval);
	}

	protected virtual void FixedUpdateForBucket(int bucket)
	{
		var objects = Snapshot(ListKind.FixedUpdate, bucket, c => c.IsActive && c.FixedUpdatingEnabled);
		if (objects.Length == 0)
			return;
		if (_customFixedUpdate.TryGetValue(bucket, out var handler))
		{
			handler(bucket, Array.ConvertAll(objects, c => (IFixedUpdateableSceneObject)c), 0, objects.Length);
			return;
		}
		foreach (IFixedUpdateableSceneObject c in objects)
		{
			var sc = (SceneComponent)c;
			if (sc.RootNode == this && sc.IsActive && sc.FixedUpdatingEnabled)
				c.FixedUpdate(FixedUpdater, this);
		}
	}

	#endregion

	#region Draw and input

	/// <summary>Draws the scene as seen through <paramref name="viewport"/> (called by the viewport).</summary>
	internal void DrawViewport(SceneViewport viewport, SceneCamera camera)
	{
		Tick(_untilDraw);
		RunOnce(_preDraw);
		RefreshBounds();
		RotRect viewRect = viewport.GetWorldViewRect();
		var args = new DrawEventArgs(viewport, camera, this, viewRect);
		var watchers = new List<SceneComponent>();
		foreach (var list in _lists[(int)ListKind.Render].Values)
			foreach (var c in list.Values)
				if (c.HasSceneDrawHandlers && c.IsActive && c.RenderingEnabled)
					watchers.Add(c);
		foreach (var c in watchers)
			c.RaiseSceneDraw(args, true);
		BeforeDraw?.Invoke(this, args);
		foreach (int bucket in GetRenderBuckets())
			DrawForBucket(viewport, camera, viewRect, bucket);
		AfterDraw?.Invoke(this, args);
		foreach (var c in watchers)
			c.RaiseSceneDraw(args, false);
	}

	protected virtual void DrawForBucket(SceneViewport viewport, SceneCamera camera, RotRect viewRect, int bucket)
	{
		uint mask = viewport.RenderMask;
		var objects = Snapshot(ListKind.Render, bucket, c => c.IsActive && c.RenderingEnabled && (mask & (1u << LayerOf(c))) != 0);
		if (objects.Length == 0)
			return;
		if (EnableDrawSort(bucket))
			objects = objects.OrderBy(c => c.RenderLayer).ToArray();
		var args = new DrawEventArgs(viewport, camera, this, viewRect);
		foreach (var c in objects)
		{
			if (c.RootNode != this || !c.IsActive || !c.RenderingEnabled)
				continue;
			Rect? bounds = BoundsOf(c);
			if (bounds is Rect b && !viewRect.IntersectsWith(b))
				continue;
			if (CustomRenderCuller != null && !PassesCullers(c, bounds))
				continue;
			c.DoDraw(args);
		}
	}

	private bool PassesCullers(SceneComponent c, Rect? bounds)
	{
		foreach (Func<IRenderableSceneObject, Rect?, bool> culler in CustomRenderCuller!.GetInvocationList())
			if (!culler(c, bounds))
				return false;
		return true;
	}

	/// <summary>Whether the components of a render bucket are drawn in render-layer order (otherwise in the order they joined).</summary>
	protected virtual bool EnableDrawSort(int bucket) => true;

	/// <summary>Feeds the mouse to the components, input bucket by input bucket (called by a viewport).</summary>
	internal void InputViewport(SceneViewport viewport, Vector2 worldMouseLoc)
	{
		RunOnce(_preInput);
		BeforeInput?.Invoke(this, InputEventArgs.Empty);
		foreach (int bucket in GetInputBuckets())
		{
			foreach (var c in Snapshot(ListKind.Input, bucket, c => c.IsActive && c.InputEnabled))
				if (c.RootNode == this && c.IsActive && c.InputEnabled)
					c.DoInput(worldMouseLoc, viewport, this);
		}
		AfterInput?.Invoke(this, InputEventArgs.Empty);
	}

	#endregion
}
