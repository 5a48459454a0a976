// Stands in for the missing Halfling engine: DeveloperTools, the developer overlay (menus, shell variables, messages, debug shapes; it draws nothing).
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Timing;

namespace Halfling.Developer;

/// <summary>
/// The developer overlay the app makes in developer mode. It keeps what the game gives it: the
/// debug menu callbacks, the shell's variables, printed messages, the objects opened in editors,
/// widgets added to it and debug shapes to draw; it draws nothing.
/// </summary>
public class DeveloperTools
{
	/// <summary>A debug shape: what to draw, its color, the transform to the screen, and until when.</summary>
	public sealed class DebugShape
	{
		internal DebugShape(object shape, Color color, bool filled, Delegate getTransform, Time until, int sides)
		{
			Shape = shape;
			Color = color;
			Filled = filled;
			GetTransform = getTransform;
			Until = until;
			Sides = sides;
		}

		/// <summary>A RotRect, Segment or Circle.</summary>
		public object Shape { get; }
		public Color Color { get; }
		public bool Filled { get; }
		public Delegate GetTransform { get; }
		/// <summary>The shape stays until this time (of Time.Now); a zero duration means one frame.</summary>
		public Time Until { get; }
		public int Sides { get; }
	}

	readonly List<QuickGuiCallback> _debugMenus = new();
	readonly Dictionary<string, object?> _shellVariables = new();
	readonly List<string> _messages = new();
	readonly List<object> _editedObjects = new();
	readonly List<Widget> _children = new();
	readonly List<DebugShape> _shapes = new();
	bool _shellVariablesRegistered;

	/// <summary>Raised once, when the shell first needs its variables (see <see cref="ShellVariables"/>).</summary>
	public event Action<DeveloperTools>? OnRegisterShellVariables;

	/// <summary>The callbacks that fill the debug menu bar, in the order added.</summary>
	public IReadOnlyList<QuickGuiCallback> DebugMenus => _debugMenus;

	public void AddDebugMenus(QuickGuiCallback onDebugMenus)
	{
		_debugMenus.Add(onDebugMenus ?? throw new ArgumentNullException(nameof(onDebugMenus)));
	}

	QuickWidgetManager? _menuPasses;

	/// <summary>The overlay's menu bar, filled by the debug menu callbacks on each frame's input (<see cref="UpdateMenus"/>).</summary>
	public MenuBar MenuBar { get; } = new MenuBar();

	/// <summary>Runs one pass of the debug menus over <see cref="MenuBar"/>: clicks made since the last pass are answered.</summary>
	public void UpdateMenus() => (_menuPasses ??= new QuickWidgetManager(DoDebugMenus, MenuBar)).RunPass();

	/// <summary>Builds the debug menus into <paramref name="gui"/> by calling every callback.</summary>
	public void DoDebugMenus(QuickGui gui)
	{
		foreach (var callback in _debugMenus.ToArray())
			callback(gui);
	}

	/// <summary>The shell's variables; the first time, <see cref="OnRegisterShellVariables"/> is raised to fill them.</summary>
	public IReadOnlyDictionary<string, object?> ShellVariables
	{
		get
		{
			if (!_shellVariablesRegistered)
			{
				_shellVariablesRegistered = true;
				OnRegisterShellVariables?.Invoke(this);
			}
			return _shellVariables;
		}
	}

	public void SetScriptVariable(string name, object? value)
	{
		_shellVariables[name ?? throw new ArgumentNullException(nameof(name))] = value;
	}

	/// <summary>The lines printed to the overlay, oldest first.</summary>
	public IReadOnlyList<string> Messages => _messages;

	public void Print(string text)
	{
		_messages.Add(text);
	}

	/// <summary>The objects opened in editor windows.</summary>
	public IReadOnlyList<object> EditedObjects => _editedObjects;

	public void OpenEditorWindow(object obj)
	{
		if (obj == null)
			throw new ArgumentNullException(nameof(obj));
		if (!_editedObjects.Contains(obj))
			_editedObjects.Add(obj);
	}

	/// <summary>The widgets shown on the overlay.</summary>
	public IReadOnlyList<Widget> Children => _children;

	public void AddChild(Widget widget)
	{
		if (widget == null)
			throw new ArgumentNullException(nameof(widget));
		if (!_children.Contains(widget))
		{
			_children.Add(widget);
			if (_childrenRoot == null)
			{
				_childrenRoot = new GuiRoot<Widget>();
				_childrenRoot.OnActivated();
			}
			_childrenRoot.DropTargets.Add(widget);
		}
	}

	/// <summary>The tree of the widgets added to the overlay, so that they run their frames.</summary>
	GuiRoot<Widget>? _childrenRoot;

	/// <summary>One frame of input of the widgets added to the overlay (their Quick GUI passes run).</summary>
	public void InputChildren() => _childrenRoot?.Input();

	/// <summary>The debug shapes still showing (those past their time are dropped).</summary>
	public IReadOnlyList<DebugShape> Shapes
	{
		get
		{
			var now = Time.Now;
			_shapes.RemoveAll(s => s.Until < now);
			return _shapes;
		}
	}

	public void DrawRect<TTransform>(RotRect rect, Color color, Func<TTransform> getTransform, Time duration = default)
		=> AddShape(rect, color, false, getTransform, duration, 4);

	public void DrawFilledRect<TTransform>(RotRect rect, Color color, Func<TTransform> getTransform, Time duration = default)
		=> AddShape(rect, color, true, getTransform, duration, 4);

	public void DrawLine<TTransform>(Segment segment, Color color, Func<TTransform> getTransform, Time duration = default)
		=> AddShape(segment, color, false, getTransform, duration, 1);

	public void DrawCircle<TTransform>(Circle circle, Color color, Func<TTransform> getTransform, Time duration = default, int sides = 32)
		=> AddShape(circle, color, false, getTransform, duration, sides);

	public void DrawFilledCircle<TTransform>(Circle circle, Color color, Func<TTransform> getTransform, Time duration = default, int sides = 32)
		=> AddShape(circle, color, true, getTransform, duration, sides);

	void AddShape(object shape, Color color, bool filled, Delegate getTransform, Time duration, int sides)
	{
		if (getTransform == null)
			throw new ArgumentNullException(nameof(getTransform));
		_shapes.Add(new DebugShape(shape, color, filled, getTransform, Time.Now + duration, sides));
	}
}
