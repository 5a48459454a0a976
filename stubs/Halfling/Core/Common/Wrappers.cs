// Stand-in for the missing Halfling engine: Wrapper<T> (a boxed value that reports changes) and Interpolated<T> (a value with its previous step).
using Halfling.Events;
using Halfling.Serialization;

namespace Halfling;

/// <summary>A value in a box, raising <see cref="ValueChanged"/> when it is set to something different.</summary>
public class Wrapper<T>
{
	T _value;

	public Wrapper(T value) { _value = value; }
	public Wrapper() { _value = default!; }

	public event EventHandler<ValueChangedEventArgs<T>>? ValueChanged;

	public T Value
	{
		get => _value;
		set
		{
			if (EqualityComparer<T>.Default.Equals(_value, value))
				return;
			T old = _value;
			_value = value;
			ValueChanged?.Invoke(this, new ValueChangedEventArgs<T>(old, value));
		}
	}

	public static implicit operator T(Wrapper<T> wrapper) => wrapper.Value;

	public override string ToString() => _value?.ToString() ?? "null";
}

/// <summary>
/// A value updated once per fixed step that remembers the previous step's value, so that drawing can
/// interpolate between the two with the fixed updater's TValue.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public struct Interpolated<T>
{
	[Serialize(Optional = true)] public T Previous;
	[Serialize(Optional = true)] public T Current;

	public Interpolated(T value)
	{
		Previous = value;
		Current = value;
	}

	/// <summary>Steps on: the current value becomes the previous one.</summary>
	public void Update(T value)
	{
		Previous = Current;
		Current = value;
	}

	/// <summary>Sets both values, so there is nothing to interpolate.</summary>
	public void Set(T value)
	{
		Previous = value;
		Current = value;
	}

	/// <summary>The value between the previous (t = 0) and the current (t = 1).</summary>
	public readonly T Lerp(float t)
		=> RangeMath.FromDouble<T>(Mathx.Lerp(RangeMath.ToDouble(Previous), RangeMath.ToDouble(Current), (double)t));

	public static implicit operator T(Interpolated<T> value) => value.Current;

	public override readonly string ToString() => Previous + " -> " + Current;
}
