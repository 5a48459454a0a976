// Stand-in for the missing Halfling engine: weighted random choice (WeightedObject, FloatRouletteWheel, and the pooled
// TempFloatRouletteWheel and TempIntRouletteWheel).
using Halfling.Pooling;

namespace Halfling.Random;

public struct WeightedObject<T, TWeight>
{
	public T Object;
	public TWeight Weight;

	public WeightedObject(T obj, TWeight weight)
	{
		Object = obj;
		Weight = weight;
	}

	public override readonly string ToString() => Object + " ×" + Weight;
}

/// <summary>Picks entries at random with probability proportional to their weight.</summary>
public abstract class RouletteWheel<T, TWeight> : IEnumerable<WeightedObject<T, TWeight>>
{
	protected readonly List<WeightedObject<T, TWeight>> Items = new();

	protected abstract double ToDouble(TWeight weight);

	public int Count => Items.Count;
	public IReadOnlyList<WeightedObject<T, TWeight>> Entries => Items;
	public double TotalWeight
	{
		get
		{
			double total = 0;
			foreach (var item in Items)
				total += ToDouble(item.Weight);
			return total;
		}
	}

	/// <summary>Adds an entry; entries of zero or negative weight are never picked.</summary>
	public void Add(T obj, TWeight weight) => Items.Add(new WeightedObject<T, TWeight>(obj, weight));

	public void Add(WeightedObject<T, TWeight> item) => Items.Add(item);

	public void Clear() => Items.Clear();

	public List<WeightedObject<T, TWeight>>.Enumerator GetEnumerator() => Items.GetEnumerator();
	IEnumerator<WeightedObject<T, TWeight>> IEnumerable<WeightedObject<T, TWeight>>.GetEnumerator() => Items.GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Items.GetEnumerator();

	int PickIndex(Rand rand)
	{
		double total = TotalWeight;
		if (Items.Count == 0 || total <= 0)
			throw new InvalidOperationException("The roulette wheel has nothing with weight to pick.");
		double r = rand.Double() * total;
		for (int i = 0; i < Items.Count; i++)
		{
			double w = ToDouble(Items[i].Weight);
			if (w <= 0)
				continue;
			if (r < w)
				return i;
			r -= w;
		}
		for (int i = Items.Count - 1; i >= 0; i--)
			if (ToDouble(Items[i].Weight) > 0)
				return i;
		throw new InvalidOperationException("The roulette wheel has nothing with weight to pick.");
	}

	public WeightedObject<T, TWeight> PickRandom(Rand rand) => Items[PickIndex(rand)];

	/// <summary>Picks an entry at random and takes it off the wheel.</summary>
	public WeightedObject<T, TWeight> RemoveRandom(Rand rand)
	{
		int i = PickIndex(rand);
		var item = Items[i];
		Items.RemoveAt(i);
		return item;
	}
}

public class FloatRouletteWheel<T> : RouletteWheel<T, float>
{
	protected override double ToDouble(float weight) => weight;
}

public class IntRouletteWheel<T> : RouletteWheel<T, int>
{
	protected override double ToDouble(int weight) => weight;
}

/// <summary>A pooled FloatRouletteWheel: <see cref="Alloc"/> it inside a using block.</summary>
public sealed class TempFloatRouletteWheel<T> : FloatRouletteWheel<T>, IDisposable
{
	static readonly Pool<TempFloatRouletteWheel<T>> s_pool = new(() => new TempFloatRouletteWheel<T>());

	public static TempFloatRouletteWheel<T> Alloc() => s_pool.Take();

	public void Dispose()
	{
		Clear();
		s_pool.Return(this);
	}
}

/// <summary>A pooled IntRouletteWheel: <see cref="Alloc"/> it inside a using block.</summary>
public sealed class TempIntRouletteWheel<T> : IntRouletteWheel<T>, IDisposable
{
	static readonly Pool<TempIntRouletteWheel<T>> s_pool = new(() => new TempIntRouletteWheel<T>());

	public static TempIntRouletteWheel<T> Alloc() => s_pool.Take();

	public void Dispose()
	{
		Clear();
		s_pool.Return(this);
	}
}
