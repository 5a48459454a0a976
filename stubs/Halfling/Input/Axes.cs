// Stands in for the missing Halfling engine: input axes (values read each frame, with the last frame's value).
using Halfling.Geometry;

namespace Halfling.Input;

public interface IInputAxis<T>
{
	T Value { get; }
	T PrevValue { get; }
}

/// <summary>Two axes read together, such as a location.</summary>
public interface IInput2Axis<T>
{
	IInputAxis<T> X { get; }
	IInputAxis<T> Y { get; }
}

/// <summary>A float axis; it reads as its value.</summary>
public abstract class InputAxis : IInputAxis<float>
{
	public abstract float Value { get; }
	public abstract float PrevValue { get; }
	public InputManager InputManager => GetInputManager();

	protected abstract InputManager GetInputManager();

	public static implicit operator float(InputAxis axis) => axis.Value;
}

/// <summary>An axis whose values come from the game's functions.</summary>
public class DelegatedInputAxis : InputAxis
{
	readonly InputManager _im;
	readonly Func<float> _value;
	readonly Func<float> _prevValue;

	public DelegatedInputAxis(InputManager im, Func<float> value, Func<float> prevValue)
	{
		_im = im ?? throw new ArgumentNullException(nameof(im));
		_value = value ?? throw new ArgumentNullException(nameof(value));
		_prevValue = prevValue ?? throw new ArgumentNullException(nameof(prevValue));
	}

	public override float Value => _value();
	public override float PrevValue => _prevValue();
	protected override InputManager GetInputManager() => _im;
}

/// <summary>An int axis; it reads as its value.</summary>
public abstract class InputIntAxis : IInputAxis<int>
{
	public abstract int Value { get; }
	public abstract int PrevValue { get; }
	public InputManager InputManager => GetInputManager();

	protected abstract InputManager GetInputManager();

	public static implicit operator int(InputIntAxis axis) => axis.Value;
}

/// <summary>Two int axes read as one location.</summary>
public class WrappingInputInt2Axis : IInput2Axis<int>
{
	public WrappingInputInt2Axis(InputManager im, IInputAxis<int> x, IInputAxis<int> y)
	{
		InputManager = im ?? throw new ArgumentNullException(nameof(im));
		X = x ?? throw new ArgumentNullException(nameof(x));
		Y = y ?? throw new ArgumentNullException(nameof(y));
	}

	public InputManager InputManager { get; }
	public IInputAxis<int> X { get; }
	public IInputAxis<int> Y { get; }
	public IntVector2 Value => new IntVector2(X.Value, Y.Value);
	public IntVector2 PrevValue => new IntVector2(X.PrevValue, Y.PrevValue);
}

/// <summary>The mouse location in window pixels; it reads as an IntVector2 or a Vector2.</summary>
public sealed class MouseLocation : IInput2Axis<int>
{
	readonly Axis _x;
	readonly Axis _y;

	internal MouseLocation(InputManager im)
	{
		_x = new Axis(im);
		_y = new Axis(im);
	}

	public IInputAxis<int> X => _x;
	public IInputAxis<int> Y => _y;
	public IntVector2 Value => new IntVector2(_x.Value, _y.Value);
	public IntVector2 PrevValue => new IntVector2(_x.PrevValue, _y.PrevValue);

	internal void Set(IntVector2 location)
	{
		_x.Set(location.X);
		_y.Set(location.Y);
	}

	public static implicit operator IntVector2(MouseLocation location) => location.Value;
	public static implicit operator Vector2(MouseLocation location) => new Vector2(location._x.Value, location._y.Value);

	public override string ToString() => Value.ToString();

	sealed class Axis : InputIntAxis
	{
		readonly InputManager _im;
		int _value;
		int _prevValue;

		public Axis(InputManager im)
		{
			_im = im;
		}

		public override int Value => _value;
		public override int PrevValue => _prevValue;

		public void Set(int value)
		{
			_prevValue = _value;
			_value = value;
		}

		protected override InputManager GetInputManager() => _im;
	}
}
