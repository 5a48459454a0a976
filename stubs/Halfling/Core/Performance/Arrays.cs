// Stand-in for the missing Halfling engine: flat 2D/3D arrays (Fast2DArray, UnmanagedFast2DArray, Fast3DArray) and FloatLookupTable.
using System.Reflection;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Halfling.Performance;

/// <summary>A width × height grid kept in one flat array, indexed [x, y]; saved as its size and its items row by row.</summary>
public class Fast2DArray<T> : IGenericSerializable
{
	protected readonly T[] _data;

	public Fast2DArray(int width, int height)
	{
		Width = width;
		Height = height;
		_data = new T[width * height];
	}

	[GenericConstructor]
	protected Fast2DArray(GenericSerialReader reader)
		: this(reader.ReadFromPath<int>("Width"), reader.ReadFromPath<int>("Height"))
		=> reader.ReadFromPath<T[]>("Data").CopyTo(_data, 0);

	void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
	{
		writer.WriteToPath("Width", Width, typeof(int));
		writer.WriteToPath("Height", Height, typeof(int));
		writer.WriteToPath("Data", _data, typeof(T[]));
	}

	public int Width { get; }
	public int Height { get; }
	public int Length => _data.Length;
	/// <summary>The flat storage, row by row.</summary>
	public T[] Data => _data;

	public ref T this[int x, int y] => ref _data[y * Width + x];

	public void Clear() => Array.Clear(_data, 0, _data.Length);
	public void Fill(T value)
	{
		for (int i = 0; i < _data.Length; i++)
			_data[i] = value;
	}

	public Fast2DArray<T> Clone()
	{
		var copy = new Fast2DArray<T>(Width, Height);
		Array.Copy(_data, copy._data, _data.Length);
		return copy;
	}

	/// <summary>Copies the other array's items over this one's (as many as both hold).</summary>
	public void CopyFrom(Fast2DArray<T> other) => Array.Copy(other._data, _data, Math.Min(_data.Length, other._data.Length));
}

/// <summary>A Fast2DArray of unmanaged items (bytes, masks, pixels).</summary>
public class UnmanagedFast2DArray<T> : Fast2DArray<T>, IDisposable where T : unmanaged
{
	public UnmanagedFast2DArray(int width, int height) : base(width, height) { }

	/// <summary>The stand-in keeps the cells in a managed array, so there is no native memory to free.</summary>
	public void Dispose() { }

	public new UnmanagedFast2DArray<T> Clone()
	{
		var copy = new UnmanagedFast2DArray<T>(Width, Height);
		Array.Copy(_data, copy._data, _data.Length);
		return copy;
	}
}

/// <summary>A width × height × depth block kept in one flat array, indexed [x, y, z].</summary>
public class Fast3DArray<T>
{
	readonly T[] _data;

	public Fast3DArray(int width, int height, int depth)
	{
		Width = width;
		Height = height;
		Depth = depth;
		_data = new T[width * height * depth];
	}

	public int Width { get; }
	public int Height { get; }
	public int Depth { get; }
	public int Length => _data.Length;

	public ref T this[int x, int y, int z] => ref _data[(z * Height + y) * Width + x];

	public void Clear() => Array.Clear(_data, 0, _data.Length);
	public void Fill(T value)
	{
		for (int i = 0; i < _data.Length; i++)
			_data[i] = value;
	}

	public Fast3DArray<T> Clone()
	{
		var copy = new Fast3DArray<T>(Width, Height, Depth);
		Array.Copy(_data, copy._data, _data.Length);
		return copy;
	}
}

/// <summary>A function of one float sampled into a table over [minIn, maxIn]; <see cref="Lookup"/> interpolates and clamps.</summary>
public class FloatLookupTable
{
	readonly float[] _table;

	public FloatLookupTable(float minIn, float maxIn, int tableLength, Func<float, float> function)
	{
		if (tableLength < 2)
			throw new ArgumentOutOfRangeException(nameof(tableLength));
		MinIn = minIn;
		MaxIn = maxIn;
		_table = new float[tableLength];
		for (int i = 0; i < tableLength; i++)
			_table[i] = function(i / (float)(tableLength - 1));
	}

	public float MinIn { get; }
	public float MaxIn { get; }

	/// <summary>The function's value at <paramref name="x"/>, where the function was given t = (x - minIn) / (maxIn - minIn) in 0..1.</summary>
	public float Lookup(float x)
	{
		float t = Mathx.InverseLerp(MinIn, MaxIn, x) * (_table.Length - 1);
		int i = Math.Min((int)t, _table.Length - 2);
		return Mathx.UnclampedLerp(_table[i], _table[i + 1], t - i);
	}
}
