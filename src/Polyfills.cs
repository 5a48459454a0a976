namespace Garvetix
{
	/// <summary>
	/// Members of the BCL newer than netstandard2.1 that the game calls, for Mono's class library.
	/// </summary>
	internal static class Polyfills
	{
		extension(int)
		{
			public static int Min(int x, int y) => x <= y ? x : y;
		}

		extension(Array)
		{
			/// <summary>The largest number of elements an array may hold.</summary>
			public static int MaxLength => 0x7FFFFFC7;

			/// <summary>Sets every element of the array to its type's default value.</summary>
			public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
		}

		extension(Enum)
		{
			/// <summary>Whether the value is one of the enum's named constants.</summary>
			public static bool IsDefined<TEnum>(TEnum value) where TEnum : struct, Enum => Enum.IsDefined(typeof(TEnum), value);
		}

		extension(float)
		{
			public static float Pi => MathF.PI;
		}

		extension(MathF)
		{
			/// <summary>The number of radians in one turn, 2π.</summary>
			public static float Tau => 2f * MathF.PI;
		}

		/// <summary>The element whose key is the largest; the first of equal ones.</summary>
		public static TSource MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
			=> PickBy(source, keySelector, 1);

		/// <summary>The element whose key is the smallest; the first of equal ones.</summary>
		public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
			=> PickBy(source, keySelector, -1);

		private static TSource PickBy<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector, int sign)
		{
			if (source is null)
				throw new ArgumentNullException(nameof(source));
			if (keySelector is null)
				throw new ArgumentNullException(nameof(keySelector));
			var comparer = Comparer<TKey>.Default;
			using var e = source.GetEnumerator();
			if (!e.MoveNext())
			{
				// As in the newer BCL: an empty sequence of a nullable type gives null.
				if (default(TSource) is null)
					return default!;
				throw new InvalidOperationException("Sequence contains no elements");
			}
			TSource best = e.Current;
			TKey bestKey = keySelector(best);
			while (e.MoveNext())
			{
				TKey key = keySelector(e.Current);
				if (comparer.Compare(key, bestKey) * sign > 0)
				{
					best = e.Current;
					bestKey = key;
				}
			}
			return best;
		}

		extension(ArgumentNullException)
		{
			public static void ThrowIfNull([System.Diagnostics.CodeAnalysis.NotNull] object? argument, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(argument))] string? paramName = null)
			{
				if (argument is null)
					throw new ArgumentNullException(paramName);
			}
		}
	}
}

namespace System.Runtime.Intrinsics.X86
{
	/// <summary>
	/// SSE2 support, as the newer BCL reports it. Every x86-64 processor has it; other processors
	/// are not asked here, so they count as without it.
	/// </summary>
	internal static class Sse2
	{
		public static bool IsSupported =>
			System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.X64;
	}
}

namespace System.Threading.Tasks
{
	/// <summary>
	/// The non-generic TaskCompletionSource of the newer BCL: a completion source whose task has no
	/// result.
	/// </summary>
	internal class TaskCompletionSource
	{
		private readonly TaskCompletionSource<bool> _source = new TaskCompletionSource<bool>();

		public Task Task => _source.Task;

		public void SetResult() => _source.SetResult(true);
	}
}
