// Stand-in for the missing Halfling engine: DataStack, a per-thread stack of frames of context values looked up by type.
namespace Halfling;

/// <summary>
/// A per-thread stack of frames. A caller pushes a frame with some values (and may <see cref="Set{T}"/> more into the top
/// frame); code further down the call finds them by type with <see cref="Get{T}"/>, newest first. Disposing the
/// <see cref="StackFramePopper"/> pops the frame.
/// </summary>
public static class DataStack
{
	[ThreadStatic] static List<List<object?>>? t_frames;

	static List<List<object?>> Frames => t_frames ??= new List<List<object?>>();

	/// <summary>Pops the frame it was made for when disposed.</summary>
	public readonly struct StackFramePopper : IDisposable
	{
		readonly int _depth;

		internal StackFramePopper(int depth) { _depth = depth; }

		public void Dispose()
		{
			var frames = Frames;
			if (frames.Count != _depth)
				throw new InvalidOperationException("DataStack frames were popped out of order.");
			frames.RemoveAt(frames.Count - 1);
		}
	}

	public static StackFramePopper PushStackFrame(params object?[] values)
	{
		var frames = Frames;
		frames.Add(new List<object?>(values));
		return new StackFramePopper(frames.Count);
	}

	public static StackFramePopper PushStackFrame<T>(T value)
	{
		var frames = Frames;
		frames.Add(new List<object?> { value });
		return new StackFramePopper(frames.Count);
	}

	/// <summary>Puts a value into the top frame, replacing a value of the same type there.</summary>
	public static void Set<T>(T value)
	{
		var frames = Frames;
		if (frames.Count == 0)
			throw new InvalidOperationException("DataStack.Set needs a frame; push one first.");
		var top = frames[frames.Count - 1];
		for (int i = 0; i < top.Count; i++)
		{
			if (top[i] is T)
			{
				top[i] = value;
				return;
			}
		}
		top.Add(value);
	}

	/// <summary>The newest value of type T on the stack.</summary>
	public static T Get<T>()
	{
		if (TryGetValue(out T value))
			return value;
		throw new InvalidOperationException("Nothing of type " + typeof(T).Name + " is on the DataStack.");
	}


	public static bool TryGetValue<T>(out T value)
	{
		var frames = Frames;
		for (int f = frames.Count - 1; f >= 0; f--)
		{
			var frame = frames[f];
			for (int i = frame.Count - 1; i >= 0; i--)
			{
				if (frame[i] is T t)
				{
					value = t;
					return true;
				}
			}
		}
		value = default!;
		return false;
	}

	public static bool Contains<T>() => TryGetValue<T>(out _);
}
