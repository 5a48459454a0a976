// Stands in for the missing Halfling engine: the input manager with the keyboard and mouse state (no device: the state is set by calls).
using Halfling.Geometry;

namespace Halfling.Input;

/// <summary>
/// Keeps the keyboard and mouse state. There is no device: a test (or a window backend) sets keys,
/// buttons, the location and the wheel through the keyboard's and mouse's Set methods, and the
/// state becomes current at the next frame's input step (<see cref="Update"/>). Buttons read the
/// current and the previous frame's state.
/// </summary>
public class InputManager
{
	readonly Dictionary<InputButtonID, IInputButton> _overrides = new();
	readonly List<WeakReference<IFrameUpdatedInput>> _frameUpdated = new();

	public InputManager()
	{
		Keyboard = new KeyboardInput(this);
		Mouse = new MouseInput(this);
	}

	public KeyboardInput Keyboard { get; }
	public MouseInput Mouse { get; }

	/// <summary>While set, keys and mouse buttons it refuses read as up (a focused text field sets one).</summary>
	public IInputFilter? InputFilter { get; set; }

	/// <summary>The number of input steps run.</summary>
	public long UpdateCount { get; private set; }

	/// <summary>Replaces one of the engine's own buttons.</summary>
	public void OverrideButton(InputButtonID id, IInputButton button)
	{
		_overrides[id] = button ?? throw new ArgumentNullException(nameof(button));
	}

	/// <summary>The engine's button for the id: the override, else the default mouse button.</summary>
	public IInputButton GetButton(InputButtonID id)
	{
		if (_overrides.TryGetValue(id, out var button))
			return button;
		return id switch
		{
			InputButtonID.MouseClick => Mouse.LeftButton,
			InputButtonID.MouseDrag => Mouse.MiddleButton,
			_ => Mouse.RightButton,
		};
	}

	/// <summary>Releases every key and button at once (with no release seen), as when the app loses input.</summary>
	public void ClearAllInputs()
	{
		Keyboard.Clear();
		Mouse.Clear();
	}

	/// <summary>The input step of a frame: the state set since the last step becomes current.</summary>
	public void Update()
	{
		UpdateCount++;
		Keyboard.Update();
		Mouse.Update();
		for (int i = _frameUpdated.Count - 1; i >= 0; i--)
		{
			if (_frameUpdated[i].TryGetTarget(out var input))
				input.OnFrameUpdate();
			else
				_frameUpdated.RemoveAt(i);
		}
	}

	internal void Register(IFrameUpdatedInput input) => _frameUpdated.Insert(0, new WeakReference<IFrameUpdatedInput>(input));

	internal bool IsKeyAllowed(ViKey key) => InputFilter?.AllowsKey(key) ?? true;
	internal bool IsMouseButtonAllowed(MouseButton button) => InputFilter?.AllowsMouseButton(button) ?? true;
}

/// <summary>An input that keeps its own state from frame to frame.</summary>
interface IFrameUpdatedInput
{
	void OnFrameUpdate();
}

/// <summary>Decides which keys and mouse buttons the game may read (InputManager.InputFilter).</summary>
public interface IInputFilter
{
	bool AllowsKey(ViKey key);
	bool AllowsMouseButton(MouseButton button);
}

/// <summary>The arguments of input events.</summary>
public class InputEventArgs : EventArgs
{
	public new static readonly InputEventArgs Empty = new();
}

/// <summary>The keyboard state, and the hotkeys read from it.</summary>
public class KeyboardInput
{
	static readonly ViKey[] s_exclusiveModifiers =
	{
		ViKey.LeftControl, ViKey.RControl, ViKey.LeftShift, ViKey.RShift, ViKey.LeftAlt, ViKey.RAlt, ViKey.GUI_LEFT, ViKey.GUI_RIGHT,
	};

	readonly InputManager _im;
	readonly HashSet<ViKey> _pending = new();
	HashSet<ViKey> _current = new();
	HashSet<ViKey> _previous = new();
	readonly System.Text.StringBuilder _pendingText = new();

	internal KeyboardInput(InputManager im)
	{
		_im = im;
		ViSpace = new KeyButton(this, ViKey.Space);
		ViEscape = new KeyButton(this, ViKey.Escape);
		ViShift = new KeyButton(this, ViKey.Shift);
		ViTildeBacktick = new KeyButton(this, ViKey.Grave);
	}

	public InputManager InputManager => _im;

	public InputButton ViSpace { get; }
	public InputButton ViEscape { get; }
	public InputButton ViShift { get; }
	public InputButton ViTildeBacktick { get; }

	/// <summary>The physical modifier keys that an exclusive hotkey refuses when it does not name them.</summary>
	public IReadOnlyCollection<ViKey> HotkeyExclusiveModifiers => s_exclusiveModifiers;

	/// <summary>The text typed in the last frame.</summary>
	public string TypedText { get; private set; } = string.Empty;

	/// <summary>The key the platform uses for commands (Control here; Command on a Mac).</summary>
	public ViKey GetPlatformCmdCtrlKey() => ViKey.Control;

	/// <summary>Presses (true) or releases (false) a key; it shows at the next input step.</summary>
	public void SetKeyDown(ViKey key, bool down)
	{
		key = key.ToKey();
		if (down)
			_pending.Add(key);
		else
			_pending.Remove(key);
	}

	/// <summary>Types text; it shows in TypedText at the next input step.</summary>
	public void TypeText(string text) => _pendingText.Append(text);

	public bool IsKeyDown(ViKey key) => IsDown(_current, key);
	public bool WasKeyDown(ViKey key) => IsDown(_previous, key);
	public bool WasKeyPressed(ViKey key) => IsKeyDown(key) && !WasKeyDown(key);

	/// <summary>A button down while all the keys are (and, with exclusiveModifiers, no other modifier is).</summary>
	public InputButton CreateHotkey(ViKey[] keys, bool exclusiveModifiers = false) => new Hotkey(this, new KeyCombo(keys), exclusiveModifiers);

	public InputButton CreateHotkey(params ViKey[] keys) => CreateHotkey(keys, false);

	/// <summary>True while all the keys are down.</summary>
	public bool HotkeyDown(params ViKey[] keys) => keys.All(IsKeyDown);

	public bool HotkeyPressed(ViKey key1, ViKey key2, bool fullMatch = false, bool ignoreModifierKeys = false)
		=> ComboPressed(new KeyCombo(key1, key2), fullMatch, ignoreModifierKeys);

	public bool HotkeyPressed(ViKey key1, ViKey key2, ViKey key3, bool fullMatch = false, bool ignoreModifierKeys = false)
		=> ComboPressed(new KeyCombo(key1, key2, key3), fullMatch, ignoreModifierKeys);

	/// <summary>True when either combo was pressed this frame.</summary>
	public bool HotkeyPressed(KeyCombo combo1, KeyCombo combo2, bool fullMatch = false, bool ignoreModifierKeys = false)
		=> ComboPressed(combo1, fullMatch, ignoreModifierKeys) || ComboPressed(combo2, fullMatch, ignoreModifierKeys);

	/// <summary>
	/// True when the combo is down now and was not last frame. Other modifiers held make it fail
	/// unless ignoreModifierKeys; with fullMatch any other key held makes it fail.
	/// </summary>
	public bool ComboPressed(KeyCombo combo, bool fullMatch = false, bool ignoreModifierKeys = false)
		=> ComboDown(_current, combo, !ignoreModifierKeys, fullMatch) && !ComboDown(_previous, combo, !ignoreModifierKeys, fullMatch);

	internal bool ComboDown(bool now, KeyCombo combo, bool exclusiveModifiers)
		=> ComboDown(now ? _current : _previous, combo, exclusiveModifiers, false);

	internal void Update()
	{
		_previous = _current;
		_current = new HashSet<ViKey>(_pending);
		TypedText = _pendingText.ToString();
		_pendingText.Clear();
	}

	internal void Clear()
	{
		_pending.Clear();
		_current.Clear();
		_previous.Clear();
		_pendingText.Clear();
		TypedText = string.Empty;
	}

	bool IsDown(HashSet<ViKey> state, ViKey key)
	{
		if (!_im.IsKeyAllowed(key))
			return false;
		return key switch
		{
			ViKey.Control => state.Contains(ViKey.LeftControl) || state.Contains(ViKey.RControl),
			ViKey.Shift => state.Contains(ViKey.LeftShift) || state.Contains(ViKey.RShift),
			ViKey.Alt => state.Contains(ViKey.LeftAlt) || state.Contains(ViKey.RAlt),
			ViKey.DevPanel => state.Contains(ViKey.Grave),
			_ => state.Contains(key),
		};
	}

	bool ComboDown(HashSet<ViKey> state, KeyCombo combo, bool exclusiveModifiers, bool fullMatch)
	{
		foreach (var key in combo.Keys)
		{
			if (!IsDown(state, key))
				return false;
		}
		if (!exclusiveModifiers && !fullMatch)
			return true;
		foreach (var held in state)
		{
			if (!_im.IsKeyAllowed(held) || Covers(combo, held))
				continue;
			if (fullMatch || s_exclusiveModifiers.Contains(held))
				return false;
		}
		return true;
	}

	static bool Covers(KeyCombo combo, ViKey physical)
	{
		foreach (var key in combo.Keys)
		{
			if (key == physical || key.ToKey() == physical)
				return true;
			if (key == ViKey.Control && physical == ViKey.RControl)
				return true;
			if (key == ViKey.Shift && physical == ViKey.RShift)
				return true;
			if (key == ViKey.Alt && physical == ViKey.RAlt)
				return true;
		}
		return false;
	}
}

/// <summary>The mouse state: buttons, location and wheel.</summary>
public class MouseInput
{
	readonly InputManager _im;
	readonly bool[] _pending = new bool[5];
	bool[] _current = new bool[5];
	bool[] _previous = new bool[5];
	readonly MouseButtonInput[] _buttons;
	IntVector2 _pendingLocation;
	float _pendingWheel;

	internal MouseInput(InputManager im)
	{
		_im = im;
		_buttons = new MouseButtonInput[5];
		for (int i = 0; i < _buttons.Length; i++)
			_buttons[i] = new MouseButtonInput(this, (MouseButton)i);
		Location = new MouseLocation(im);
		WheelVelocity = new MouseWheelAxis(im);
	}

	public InputManager InputManager => _im;

	public InputButton LeftButton => _buttons[(int)MouseButton.Left];
	public InputButton RightButton => _buttons[(int)MouseButton.Right];
	public InputButton MiddleButton => _buttons[(int)MouseButton.Middle];
	public InputButton this[MouseButton button] => _buttons[(int)button];

	/// <summary>The cursor location in window pixels.</summary>
	public MouseLocation Location { get; }

	/// <summary>The wheel movement of the frame, in notches (positive: away from the user).</summary>
	public InputAxis WheelVelocity { get; }

	/// <summary>True while the cursor is kept inside the window.</summary>
	public bool IsTrapped { get; private set; }

	public void Trap() => IsTrapped = true;
	public void Untrap() => IsTrapped = false;

	/// <summary>Presses (true) or releases (false) a button; it shows at the next input step.</summary>
	public void SetButtonDown(MouseButton button, bool down) => _pending[(int)button] = down;

	/// <summary>Moves the cursor; it shows at the next input step.</summary>
	public void MoveTo(IntVector2 location) => _pendingLocation = location;

	/// <summary>Turns the wheel; the notches add up and show at the next input step.</summary>
	public void Scroll(float notches) => _pendingWheel += notches;

	internal bool IsButtonDown(MouseButton button, bool now)
	{
		if (!_im.IsMouseButtonAllowed(button))
			return false;
		return (now ? _current : _previous)[(int)button];
	}

	internal void Update()
	{
		_previous = _current;
		_current = (bool[])_pending.Clone();
		Location.Set(_pendingLocation);
		((MouseWheelAxis)WheelVelocity).Set(_pendingWheel);
		_pendingWheel = 0;
	}

	internal void Clear()
	{
		Array.Clear(_pending, 0, _pending.Length);
		Array.Clear(_current, 0, _current.Length);
		Array.Clear(_previous, 0, _previous.Length);
		_pendingWheel = 0;
		((MouseWheelAxis)WheelVelocity).Set(0);
		((MouseWheelAxis)WheelVelocity).Set(0);
	}

	sealed class MouseWheelAxis : InputAxis
	{
		readonly InputManager _im;
		float _value;
		float _prevValue;

		public MouseWheelAxis(InputManager im)
		{
			_im = im;
		}

		public override float Value => _value;
		public override float PrevValue => _prevValue;

		public void Set(float value)
		{
			_prevValue = _value;
			_value = value;
		}

		protected override InputManager GetInputManager() => _im;
	}
}
