// Stands in for the missing Halfling engine: the key and mouse button names, key combos and the small input enums.
namespace Halfling.Input;

/// <summary>
/// A keyboard key. Control, Shift, Alt and DevPanel are virtual keys: they are down while either
/// of their physical keys is (DevPanel: the grave/tilde key).
/// </summary>
public enum ViKey
{
	None,
	A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
	N0, N1, N2, N3, N4, N5, N6, N7, N8, N9,
	F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
	Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
	NumpadPlus, NumpadMinus, NumpadMultiply, NumpadDivide, NumpadPeriod, NumpadEnter,
	Escape, Enter, Space, Tab, Backspace, Delete, Insert, Home, End, PageUp, PageDown,
	Up, Down, Left, Right,
	Comma, Period, Minus, Equal, Slash, Backslash, Semicolon, Apostrophe, LeftBracket, RightBracket, Grave,
	Pause, CapsLock, PrintScreen,
	LeftControl, RControl, LeftShift, RShift, LeftAlt, RAlt, GUI_LEFT, GUI_RIGHT,

	// Virtual keys.
	Control, Shift, Alt, DevPanel,

	// Other names of the same keys.
	Ctrl = Control,
	Tilde = Grave,
	RightControl = RControl,
	RightShift = RShift,
	RightAlt = RAlt,
}

public enum MouseButton
{
	Left,
	Right,
	Middle,
	Back,
	Forward,
}

/// <summary>Keys pressed together, as one alternative of a hotkey.</summary>
public readonly struct KeyCombo
{
	readonly ViKey[]? _keys;

	public KeyCombo(params ViKey[] keys)
	{
		_keys = (ViKey[])keys.Clone();
	}

	public IReadOnlyList<ViKey> Keys => _keys ?? Array.Empty<ViKey>();

	public static implicit operator KeyCombo(ViKey key) => new KeyCombo(key);

	public override string ToString() => string.Join("+", Keys);
}

public static class ViKeyExtensions
{
	/// <summary>The physical key: a virtual key gives its left key.</summary>
	public static ViKey ToKey(this ViKey key) => key switch
	{
		ViKey.Control => ViKey.LeftControl,
		ViKey.Shift => ViKey.LeftShift,
		ViKey.Alt => ViKey.LeftAlt,
		ViKey.DevPanel => ViKey.Grave,
		_ => key,
	};

	/// <summary>True for the modifier keys, physical or virtual.</summary>
	public static bool IsModifier(this ViKey key) => key switch
	{
		ViKey.LeftControl or ViKey.RControl or ViKey.LeftShift or ViKey.RShift or ViKey.LeftAlt or ViKey.RAlt
			or ViKey.GUI_LEFT or ViKey.GUI_RIGHT or ViKey.Control or ViKey.Shift or ViKey.Alt => true,
		_ => false,
	};

	/// <summary>The combo of this modifier held with the key.</summary>
	public static KeyCombo HotkeyUse(this ViKey modifier, ViKey key) => new KeyCombo(modifier, key);
}

/// <summary>How MultiInputButton combines its buttons.</summary>
public enum ButtonCombineMode
{
	/// <summary>Down while every button is down.</summary>
	All,
	/// <summary>Down while any button is down.</summary>
	Any,
	/// <summary>Down while no button is down.</summary>
	None,

	And = All,
	Or = Any,
}

/// <summary>The engine's own buttons, which the game can replace with InputManager.OverrideButton.</summary>
public enum InputButtonID
{
	/// <summary>Clicking widgets (default: the left mouse button).</summary>
	MouseClick,
	/// <summary>Dragging views (default: the middle mouse button).</summary>
	MouseDrag,
	/// <summary>Clicking or dragging with the other button (default: the right mouse button).</summary>
	MouseClickDrag,
}

/// <summary>The mouse state of a widget.</summary>
[Flags]
public enum InputState
{
	Normal = 1,
	Highlighted = 2,
	LeftPressed = 4,
	LeftHeld = 8,
	Depressed = 16,
}
