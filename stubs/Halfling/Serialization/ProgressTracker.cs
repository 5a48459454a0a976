// Stands in for the missing Halfling engine: ProgressTracker, the nested progress of a long read (the loading bar).
namespace Halfling.Serialization;

/// <summary>
/// Progress through nested operations. Each level has a number of steps; a sub-operation takes
/// one step of the level it was begun in (or the weight the reader gave it) and counts as done
/// when disposed. <see cref="CurrentProgress"/> is the overall fraction, 0 to 1.
/// </summary>
public sealed class ProgressTracker
{
	sealed class Level
	{
		public float Total;
		public float Done;
		public string? Name;
		public float ChildWeight = 1f;
		public float ChildStart;
	}

	readonly List<Level> _levels = new();

	public ProgressTracker(float steps)
	{
		_levels.Add(new Level { Total = Math.Max(steps, 1e-6f) });
	}

	/// <summary>Begins a sub-operation of <paramref name="steps"/> steps; disposing it completes it.</summary>
	public IDisposable BeginSubOperation(float steps, string? name = null)
	{
		Level parent, level;
		lock (_levels)
		{
			parent = _levels[_levels.Count - 1];
			parent.ChildStart = parent.Done;
			level = new Level { Total = Math.Max(steps, 1e-6f), Name = name };
			_levels.Add(level);
		}
		return new SubOperation(this, parent, level);
	}

	/// <summary>Advances the innermost operation by <paramref name="steps"/> steps.</summary>
	public void IncreaseProgress(float steps = 1f)
	{
		lock (_levels)
		{
			var top = _levels[_levels.Count - 1];
			top.Done = Math.Min(top.Total, top.Done + steps);
		}
	}

	/// <summary>The overall progress, from 0 to 1.</summary>
	public float CurrentProgress
	{
		get
		{
			lock (_levels)
			{
				float child = 0f;
				for (int i = _levels.Count - 1; i >= 0; i--)
				{
					var level = _levels[i];
					float done = i == _levels.Count - 1 ? level.Done : level.ChildStart + level.ChildWeight * child;
					child = Math.Max(0f, Math.Min(1f, done / level.Total));
				}
				return child;
			}
		}
	}

	/// <summary>The names of the open sub-operations, outermost first, joined by " / ".</summary>
	public string CurrentSubOperationNameStack
	{
		get
		{
			lock (_levels)
				return string.Join(" / ", _levels.Where(l => l.Name != null).Select(l => l.Name));
		}
	}

	/// <summary>The weight the next sub-operation (or step) of the innermost level takes.</summary>
	internal void SetNextChildWeight(float weight)
	{
		lock (_levels)
			_levels[_levels.Count - 1].ChildWeight = weight;
	}

	/// <summary>Sets the innermost level's done steps (the reflective reader's member count).</summary>
	internal void SetDone(float done)
	{
		lock (_levels)
		{
			var top = _levels[_levels.Count - 1];
			top.Done = Math.Min(top.Total, done);
		}
	}

	internal float Done
	{
		get
		{
			lock (_levels)
				return _levels[_levels.Count - 1].Done;
		}
	}

	sealed class SubOperation : IDisposable
	{
		readonly ProgressTracker _tracker;
		readonly Level _parent;
		readonly Level _level;
		bool _disposed;

		public SubOperation(ProgressTracker tracker, Level parent, Level level)
		{
			_tracker = tracker;
			_parent = parent;
			_level = level;
		}

		public void Dispose()
		{
			if (_disposed)
				return;
			_disposed = true;
			lock (_tracker._levels)
			{
				int index = _tracker._levels.IndexOf(_level);
				if (index >= 0)
					_tracker._levels.RemoveRange(index, _tracker._levels.Count - index);
				_parent.Done = Math.Min(_parent.Total, _parent.ChildStart + _parent.ChildWeight);
				_parent.ChildWeight = 1f;
			}
		}
	}
}
