// Stand-in for the missing Halfling engine: SceneNode, a node of the scene tree with a 2D transform (location, rotation, uniform scale), children and components.
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Halfling.Scene2D;

/// <summary>
/// A node of the scene: its transform is relative to its parent (scale, then rotate, then move),
/// its world transform is that composed with its ancestors'. A node is rooted when its topmost
/// ancestor is a <see cref="SceneRoot"/>; its components then take part in that scene.
/// </summary>
public class SceneNode : IDisposable
{
	private SceneNode? _parent;
	private Vector2 _location;
	private Direction _rotation;
	private float _uniformScale = 1f;
	private bool _selfActive = true;
	private bool _worldValid;
	private Vector2 _worldLocation;
	private Direction _worldRotation;
	private float _worldScale = 1f;

	public SceneNode()
		: this("unnamed node")
	{
	}

	public SceneNode(string name)
	{
		Name = name;
		Children = new SceneNodeChildren(this);
		Components = new SceneComponentCollection(this);
	}

	public string Name { get; set; }
	public SceneNodeChildren Children { get; }
	public SceneComponentCollection Components { get; }

	/// <summary>The scene this node is in, or null while its topmost ancestor is not a scene root.</summary>
	public SceneRoot? Root { get; private set; }
	public bool IsRooted => Root != null;
	public bool IsDisposed { get; private set; }

	public event EventHandler<NodeEventArgs>? Parenting;
	public event EventHandler<NodeEventArgs>? Parented;
	public event EventHandler<NodeEventArgs>? Unparenting;
	public event EventHandler<NodeEventArgs>? Unparented;
	public event EventHandler<RootEventArgs>? Rooted;
	public event EventHandler<RootEventArgs>? Unrooting;
	public event EventHandler<RootEventArgs>? Unrooted;
	public event EventHandler<EventArgs>? Activated;
	public event EventHandler<EventArgs>? Deactivated;
	/// <summary>Raised when this node's own location, rotation or scale changes.</summary>
	public event EventHandler<EventArgs>? LocalTransformChanged;
	/// <summary>Raised when this node's world transform changes (its own or an ancestor's change).</summary>
	public event EventHandler<EventArgs>? WorldTransformChanged;

	/// <summary>The parent node; setting it moves the node (null detaches it).</summary>
	public SceneNode? Parent
	{
		get => _parent;
		set => SetParent(value, -1);
	}

	/// <summary>Moves the node under <paramref name="value"/>, at <paramref name="index"/> among its children (-1 for last).</summary>
	internal void SetParent(SceneNode? value, int index)
	{
		if (value == _parent)
			return;
		if (value == this)
			throw new InvalidOperationException("A node cannot be its own parent.");
		for (SceneNode? n = value; n != null; n = n._parent)
			if (n == this)
				throw new InvalidOperationException($"Node '{Name}' cannot be parented under its own descendant '{value!.Name}'.");
		if (this is SceneRoot && value != null)
			throw new InvalidOperationException("A scene root cannot have a parent.");

		SceneNode? old = _parent;
		bool wasActive = IsActive;
		if (old != null)
		{
			Unparenting?.Invoke(this, new NodeEventArgs(this, old));
			if (Root != null)
				SetRoot(null);
			old.Children.RemoveInternal(this);
			_parent = null;
			Unparented?.Invoke(this, new NodeEventArgs(this, old));
		}
		if (value != null)
		{
			Parenting?.Invoke(this, new NodeEventArgs(this, value));
			_parent = value;
			value.Children.AddInternal(this, index);
			Parented?.Invoke(this, new NodeEventArgs(this, value));
			if (value.Root != null)
				SetRoot(value.Root);
		}
		InvalidateWorld();
		OnActiveMaybeChanged(wasActive);
	}

	/// <summary>Turns this node and its descendants on or off.</summary>
	public bool SelfActive
	{
		get => _selfActive;
		set
		{
			if (value == _selfActive)
				return;
			bool wasActive = IsActive;
			_selfActive = value;
			OnActiveMaybeChanged(wasActive);
		}
	}

	/// <summary>True when this node and all its ancestors are active.</summary>
	public bool IsActive => _selfActive && (_parent == null || _parent.IsActive);

	private void OnActiveMaybeChanged(bool wasActive)
	{
		bool isActive = IsActive;
		if (wasActive == isActive)
			return;
		foreach (SceneNode child in Children.ToArray())
			if (child._selfActive)
				child.OnActiveMaybeChanged(wasActive);
		foreach (SceneComponent c in Components.ToArray())
			c.RefreshActive();
		(isActive ? Activated : Deactivated)?.Invoke(this, EventArgs.Empty);
	}

	private void SetRoot(SceneRoot? root)
	{
		if (root == null)
		{
			Unroot();
		}
		else
		{
			AssignRoot(root);
			NotifyRooted(root);
		}
	}

	private void AssignRoot(SceneRoot root)
	{
		Root = root;
		foreach (SceneNode child in Children)
			child.AssignRoot(root);
	}

	private void NotifyRooted(SceneRoot root)
	{
		Rooted?.Invoke(this, new RootEventArgs(this, root));
		foreach (SceneComponent c in Components.ToArray())
		{
			root.Register(c);
			c.RefreshActive();
		}
		foreach (SceneNode child in Children.ToArray())
			child.NotifyRooted(root);
	}

	private void Unroot()
	{
		SceneRoot old = Root!;
		var args = new RootEventArgs(this, old);
		Unrooting?.Invoke(this, args);
		foreach (SceneComponent c in Components.ToArray())
		{
			c.RefreshActive(forceInactive: true);
			old.Unregister(c);
		}
		foreach (SceneNode child in Children.ToArray())
			if (child.Root != null)
				child.Unroot();
		Root = null;
		Unrooted?.Invoke(this, args);
	}

	internal void SetRootAsSceneRoot(SceneRoot root) => Root = root;

	public Vector2 Location
	{
		get => _location;
		set
		{
			if (value == _location)
				return;
			_location = value;
			OnLocalTransformChanged();
		}
	}

	public Direction Rotation
	{
		get => _rotation;
		set
		{
			if (value == _rotation)
				return;
			_rotation = value;
			OnLocalTransformChanged();
		}
	}

	public float UniformScale
	{
		get => _uniformScale;
		set
		{
			if (value == _uniformScale)
				return;
			_uniformScale = value;
			OnLocalTransformChanged();
		}
	}

	/// <summary>The scale on each axis (both are <see cref="UniformScale"/>).</summary>
	public Vector2 Scale
	{
		get => new Vector2(_uniformScale, _uniformScale);
		set => UniformScale = value.X;
	}

	/// <summary>Sets location, rotation and scale with one change event.</summary>
	public void SetTransform(Vector2 location, Direction rotation, float uniformScale)
	{
		if (location == _location && rotation == _rotation && uniformScale == _uniformScale)
			return;
		_location = location;
		_rotation = rotation;
		_uniformScale = uniformScale;
		OnLocalTransformChanged();
	}

	private void OnLocalTransformChanged()
	{
		LocalTransformChanged?.Invoke(this, EventArgs.Empty);
		InvalidateWorld();
	}

	private void InvalidateWorld()
	{
		_worldValid = false;
		foreach (SceneNode child in Children.ToArray())
			child.InvalidateWorld();
		foreach (SceneComponent c in Components.ToArray())
			c.OnNodeWorldTransformChanged();
		WorldTransformChanged?.Invoke(this, EventArgs.Empty);
	}

	private void EnsureWorld()
	{
		if (_worldValid)
			return;
		if (_parent == null)
		{
			_worldLocation = _location;
			_worldRotation = _rotation;
			_worldScale = _uniformScale;
		}
		else
		{
			_worldLocation = _parent.TransformPointToWorld(_location);
			_worldRotation = _parent.WorldRotation + _rotation;
			_worldScale = _parent.WorldUniformScale * _uniformScale;
		}
		_worldValid = true;
	}

	public Vector2 WorldLocation
	{
		get
		{
			EnsureWorld();
			return _worldLocation;
		}
		set => Location = _parent == null ? value : _parent.TransformPointFromWorld(value);
	}

	public Direction WorldRotation
	{
		get
		{
			EnsureWorld();
			return _worldRotation;
		}
		set => Rotation = _parent == null ? value : value - _parent.WorldRotation;
	}

	public float WorldUniformScale
	{
		get
		{
			EnsureWorld();
			return _worldScale;
		}
		set => UniformScale = _parent == null ? value : value / _parent.WorldUniformScale;
	}

	public Vector2 WorldScale => new Vector2(WorldUniformScale, WorldUniformScale);

	/// <summary>Local to world as a matrix (scale, rotate, move).</summary>
	public Matrix WorldTransform => Matrix.Transform2D(WorldLocation, WorldRotation.Radians, WorldUniformScale);

	public Vector2 TransformPointToWorld(Vector2 localPoint)
	{
		EnsureWorld();
		return (localPoint * _worldScale).RotateAroundOrigin(_worldRotation.Radians) + _worldLocation;
	}

	public Vector2 TransformPointFromWorld(Vector2 worldPoint)
	{
		EnsureWorld();
		return (worldPoint - _worldLocation).RotateAroundOrigin(-_worldRotation.Radians) / _worldScale;
	}

	public Vector2 TransformOffsetToWorld(Vector2 localOffset)
	{
		EnsureWorld();
		return (localOffset * _worldScale).RotateAroundOrigin(_worldRotation.Radians);
	}

	public Vector2 TransformOffsetFromWorld(Vector2 worldOffset)
	{
		EnsureWorld();
		return worldOffset.RotateAroundOrigin(-_worldRotation.Radians) / _worldScale;
	}

	public Direction TransformRotationToWorld(Direction localRotation) => WorldRotation + localRotation;
	public Direction TransformRotationFromWorld(Direction worldRotation) => worldRotation - WorldRotation;
	public float TransformScaleToWorld(float localScale) => localScale * WorldUniformScale;
	public float TransformScaleFromWorld(float worldScale) => worldScale / WorldUniformScale;

	public T TransformShapeToWorld<T>(T localShape) where T : IShape
	{
		EnsureWorld();
		return (T)localShape.Transform(_worldLocation, _worldRotation.Radians, _worldScale);
	}

	public T TransformShapeFromWorld<T>(T worldShape) where T : IShape
	{
		EnsureWorld();
		return (T)worldShape.InverseTransform(_worldLocation, _worldRotation.Radians, _worldScale);
	}

	/// <summary>Detaches the node from its parent and disposes its child nodes.</summary>
	public virtual void Dispose()
	{
		if (IsDisposed)
			return;
		IsDisposed = true;
		Parent = null;
		foreach (SceneNode child in Children.ToArray())
			child.Dispose();
	}

	public override string ToString() => Name;
}

/// <summary>A node's child nodes, in the order they were added.</summary>
public sealed class SceneNodeChildren : IReadOnlyList<SceneNode>
{
	private readonly SceneNode _owner;
	private readonly List<SceneNode> _nodes = new();

	internal SceneNodeChildren(SceneNode owner) => _owner = owner;

	public int Count => _nodes.Count;

	/// <summary>The child at <paramref name="index"/>; setting one detaches the child there and puts the node in its place.</summary>
	public SceneNode this[int index]
	{
		get => _nodes[index];
		set
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			SceneNode old = _nodes[index];
			if (old == value)
				return;
			old.Parent = null;
			Insert(Math.Min(index, _nodes.Count), value);
		}
	}

	/// <summary>Makes <paramref name="node"/> a child of this node.</summary>
	public void Add(SceneNode node) => (node ?? throw new ArgumentNullException(nameof(node))).Parent = _owner;

	/// <summary>Makes <paramref name="node"/> a child of this node at <paramref name="index"/>.</summary>
	public void Insert(int index, SceneNode node)
	{
		if (node == null)
			throw new ArgumentNullException(nameof(node));
		if (index < 0 || index > _nodes.Count)
			throw new ArgumentOutOfRangeException(nameof(index));
		if (node.Parent == _owner)
			node.Parent = null;
		node.SetParent(_owner, index);
	}

	public bool Remove(SceneNode node)
	{
		if (node?.Parent != _owner)
			return false;
		node.Parent = null;
		return true;
	}

	public void RemoveAt(int index) => _nodes[index].Parent = null;

	public int IndexOf(SceneNode node) => _nodes.IndexOf(node);

	public bool Contains(SceneNode node) => _nodes.Contains(node);

	internal void AddInternal(SceneNode node, int index)
	{
		if (index < 0 || index > _nodes.Count)
			_nodes.Add(node);
		else
			_nodes.Insert(index, node);
	}
	internal void RemoveInternal(SceneNode node) => _nodes.Remove(node);

	public SceneNode[] ToArray() => _nodes.ToArray();
	public List<SceneNode>.Enumerator GetEnumerator() => _nodes.GetEnumerator();
	IEnumerator<SceneNode> IEnumerable<SceneNode>.GetEnumerator() => _nodes.GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _nodes.GetEnumerator();
}

/// <summary>A node's components, in the order they were added.</summary>
public sealed class SceneComponentCollection : CollectionBase<SceneComponent>
{
	private readonly SceneNode _owner;
	private int? _insertAt;

	internal SceneComponentCollection(SceneNode owner) => _owner = owner;

	/// <summary>Attaching goes through the component's node, which moves it from another node.</summary>
	protected override void InsertItem(int index, SceneComponent item)
	{
		if (item == null)
			throw new ArgumentNullException(nameof(item));
		_insertAt = index;
		try
		{
			item.Node = _owner;
		}
		finally
		{
			_insertAt = null;
		}
	}

	protected override void RemoveItem(int index) => this[index].Node = null;

	protected override void SetItem(int index, SceneComponent item)
	{
		RemoveItem(index);
		InsertItem(index, item);
	}

	protected override void ClearItems()
	{
		foreach (var c in ToArray())
			c.Node = null;
	}

	public T? Get<T>() where T : class
	{
		foreach (var c in this)
			if (c is T t)
				return t;
		return null;
	}

	internal void AddInternal(SceneComponent component) => base.InsertItem(_insertAt is int i && i <= Count ? i : Count, component);

	internal void RemoveInternal(SceneComponent component)
	{
		int i = IndexOf(component);
		if (i >= 0)
			base.RemoveItem(i);
	}

	public SceneComponent[] ToArray() => this.ToArray<SceneComponent>();
}
