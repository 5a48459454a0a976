// Stands in for the missing Halfling engine: input buttons (keys, mouse buttons, hotkeys, combined, delegated and multi-press buttons).
using Halfling.Timing;

namespace Halfling.Input;

/// <summary>A button read each frame: down now, down in the last frame, and the changes between.</summary>
public interface IInputButton
{
	bool IsDown { get; }
	bool WasDown { get; }
	bool WasPressed { get; }
	bool WasReleased { get; }
}

/// <summary>The base of buttons: pressed means down now and up in the last frame; it reads as a bool (down).</summary>
public abstract class InputButton : IInputButton
{
	public abstract bool IsDown { get; }
	public abstract bool WasDown { get; }
	public virtual bool WasPressed => IsDown && !WasDown;
	public virtual bool WasReleased => !IsDown && WasDown;

	EventHandler<EventArgs>? _pressed;
	EventHandler<EventArgs>? _released;
	Watcher? _watcher;

	/// <summary>Raised at the input step of a frame in which the button went down.</summary>
	public event EventHandler<EventArgs>? Pressed
	{
		add { _pressed += value; Watch(); }
		remove => _pressed -= value;
	}

	/// <summary>Raised at the input step of a frame in which the button went up.</summary>
	public event EventHandler<EventArgs>? Released
	{
		add { _released += value; Watch(); }
		remove => _released -= value;
	}

	/// <summary>The same as IsDown.</summary>
	public bool Value => IsDown;

	/// <summary>The same as IsDown.</summary>
	public bool Active => IsDown;

	public InputManager InputManager => GetInputManager();

	protected abstract InputManager GetInputManager();

	public static implicit operator bool(InputButton button) => button.IsDown;

	/// <summary>Has the input manager look at the button each frame once something listens to its changes.</summary>
	void Watch()
	{
		if (_watcher != null)
			return;
		_watcher = new Watcher(this);
		InputManager.Register(_watcher);
	}

	sealed class Watcher : IFrameUpdatedInput
	{
		readonly InputButton _button;

		public Watcher(InputButton button) => _button = button;

		public void OnFrameUpdate()
		{
			if (_button.WasPressed)
				_button._pressed?.Invoke(_button, EventArgs.Empty);
			else if (_button.WasReleased)
				_button._released?.Invoke(_button, EventArgs.Empty);
		}
	}
}

/// <summary>One keyboard key.</summary>
public sealed class KeyButton : InputButton
{
	readonly KeyboardInput _keyboard;

	public KeyButton(KeyboardInput keyboard, ViKey key)
	{
		_keyboard = keyboard ?? throw new ArgumentNullException(nameof(keyboard));
		Key = key;
	}

	public ViKey Key { get; }
	public override bool IsDown => _keyboard.IsKeyDown(Key);
	public override bool WasDown => _keyboard.WasKeyDown(Key);
	protected override InputManager GetInputManager() => _keyboard.InputManager;
	public override string ToString() => Key.ToString();
}

/// <summary>One mouse button.</summary>
public sealed class MouseButtonInput : InputButton
{
	readonly MouseInput _mouse;

	public MouseButtonInput(MouseInput mouse, MouseButton button)
	{
		_mouse = mouse ?? throw new ArgumentNullException(nameof(mouse));
		Button = button;
	}

	public MouseButton Button { get; }
	public override bool IsDown => _mouse.IsButtonDown(Button, true);
	public override bool WasDown => _mouse.IsButtonDown(Button, false);
	protected override InputManager GetInputManager() => _mouse.InputManager;
	public override string ToString() => Button.ToString();
}

/// <summary>Keys held together; with exclusive modifiers, another modifier held keeps it up.</summary>
public sealed class Hotkey : InputButton
{
	readonly KeyboardInput _keyboard;

	public Hotkey(KeyboardInput keyboard, KeyCombo keys, bool exclusiveModifiers)
	{
		_keyboard = keyboard ?? throw new ArgumentNullException(nameof(keyboard));
		Keys = keys;
		ExclusiveModifiers = exclusiveModifiers;
	}

	public KeyCombo Keys { get; }
	public bool ExclusiveModifiers { get; }
	public override bool IsDown => _keyboard.ComboDown(true, Keys, ExclusiveModifiers);
	public override bool WasDown => _keyboard.ComboDown(false, Keys, ExclusiveModifiers);
	protected override InputManager GetInputManager() => _keyboard.InputManager;
	public override string ToString() => Keys.ToString();
}

/// <summary>Buttons combined: all down, any down, or none down.</summary>
public class MultiInputButton : InputButton
{
	readonly InputManager _im;
	readonly IInputButton[] _buttons;

	public MultiInputButton(InputManager im, ButtonCombineMode mode, params IInputButton[] buttons)
	{
		_im = im ?? throw new ArgumentNullException(nameof(im));
		Mode = mode;
		_buttons = buttons ?? throw new ArgumentNullException(nameof(buttons));
	}

	public ButtonCombineMode Mode { get; }
	public IReadOnlyList<IInputButton> Buttons => _buttons;

	public override bool IsDown => Combine(b => b.IsDown);
	public override bool WasDown => Combine(b => b.WasDown);

	/// <summary>For Any: one of the buttons was pressed; otherwise the combination went down.</summary>
	public override bool WasPressed => Mode == ButtonCombineMode.Any
		? _buttons.Any(b => b.WasPressed)
		: IsDown && !WasDown;

	protected override InputManager GetInputManager() => _im;

	bool Combine(Func<IInputButton, bool> down) => Mode switch
	{
		ButtonCombineMode.All => _buttons.All(down),
		ButtonCombineMode.Any => _buttons.Any(down),
		_ => !_buttons.Any(down),
	};
}

/// <summary>A button whose states come from the game's functions.</summary>
public class DelegatedInputButton : InputButton
{
	readonly InputManager _im;
	readonly Func<bool> _isDown;
	readonly Func<bool> _wasDown;

	public DelegatedInputButton(InputManager im, Func<bool> isDown, Func<bool> wasDown)
	{
		_im = im ?? throw new ArgumentNullException(nameof(im));
		_isDown = isDown ?? throw new ArgumentNullException(nameof(isDown));
		_wasDown = wasDown ?? throw new ArgumentNullException(nameof(wasDown));
	}

	public override bool IsDown => _isDown();
	public override bool WasDown => _wasDown();
	protected override InputManager GetInputManager() => _im;
}

/// <summary>
/// Fires on the n-th press of a button (PressesRequired) when the presses follow each other
/// within MaxPressInterval and the pointer stays within MaxPressDistance. It stays down while
/// the button is held after firing.
/// </summary>
public class MultiPressInputButton : InputButton, IFrameUpdatedInput
{
	readonly InputManager _im;
	readonly IInputButton _button;
	readonly Clock _clock;
	readonly IInput2Axis<int> _location;
	int _presses;
	Time _lastPressTime;
	int _lastX, _lastY;
	long _firedUpdate = -1;
	bool _down, _wasDown;

	public MultiPressInputButton(InputManager im, IInputButton button, Clock clock, IInput2Axis<int> location)
	{
		_im = im ?? throw new ArgumentNullException(nameof(im));
		_button = button ?? throw new ArgumentNullException(nameof(button));
		_clock = clock ?? throw new ArgumentNullException(nameof(clock));
		_location = location ?? throw new ArgumentNullException(nameof(location));
		im.Register(this);
	}

	public int PressesRequired { get; set; } = 2;
	public Time MaxPressInterval { get; set; } = (Time)0.4f;
	/// <summary>How far the pointer may move between presses, in the location's units.</summary>
	public int MaxPressDistance { get; set; } = 6;

	/// <summary>The presses counted towards the next firing.</summary>
	public int PressCount => _presses;

	public override bool IsDown => _down;
	public override bool WasDown => _wasDown;
	public override bool WasPressed => _firedUpdate == _im.UpdateCount;
	public override bool WasReleased => _wasDown && !_down;

	/// <summary>Forgets the presses counted so far.</summary>
	public void ResetPresses() => _presses = 0;

	protected override InputManager GetInputManager() => _im;

	void IFrameUpdatedInput.OnFrameUpdate()
	{
		_wasDown = _down;
		if (_down && !_button.IsDown)
			_down = false;
		if (!_button.WasPressed)
			return;

		var now = _clock.Time;
		int x = _location.X.Value, y = _location.Y.Value;
		bool continues = _presses > 0
			&& now - _lastPressTime <= MaxPressInterval
			&& Math.Abs(x - _lastX) <= MaxPressDistance
			&& Math.Abs(y - _lastY) <= MaxPressDistance;
		_presses = continues ? _presses + 1 : 1;
		_lastPressTime = now;
		_lastX = x;
		_lastY = y;
		if (_presses >= PressesRequired)
		{
			_presses = 0;
			_firedUpdate = _im.UpdateCount;
			_down = true;
		}
	}
}
