// Stands in for the missing Halfling engine: the animation side of widgets (Halfling.Gui.Components.Triggers): the
// influencer weight function, a widget's animator (its active influencers and tweens) and its trigger list.
using System.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Triggers;
using Halfling.Timing;

namespace Halfling.Gui.Components.Triggers;

/// <summary>An influencer's weight now: 0 is no influence, 1 full, null means the influencer is done.</summary>
public delegate float? InfluencerWeightFunc();

/// <summary>
/// The animation of one widget. Update (run as the widget is drawn) starts from the plain look and applies each
/// active influencer in the order added, dropping those that are done; ColorScale, Offset and Scale are the result.
/// Tweens are influencers on the app clock; their tasks complete when they reach their end. A "To" tween then
/// holds its end value until the next tween of the same kind (colour, offset, scale) starts.
/// </summary>
public class WidgetAnimator
{
	readonly Widget _widget;
	readonly List<IAnimInfluencer> _influencers = new();
	readonly List<PendingTween> _pending = new();
	readonly Dictionary<TweenKind, IAnimInfluencer> _held = new();
	WidgetAnimState _state = WidgetAnimState.Identity;

	public WidgetAnimator(Widget widget)
	{
		_widget = widget ?? throw new ArgumentNullException(nameof(widget));
	}

	public Widget Widget => _widget;

	/// <summary>When off, only influencers that force full influence apply.</summary>
	public bool Enabled { get; set; } = true;

	public Color ColorScale => _state.ColorScale;
	public Vector2 Offset => _state.Offset;
	public Vector2 Scale => _state.Scale;

	public void AddActiveInfluencer(IAnimInfluencer influencer)
	{
		if (influencer == null)
			throw new ArgumentNullException(nameof(influencer));
		_influencers.Add(influencer);
	}

	/// <summary>Recomputes the animated look for this frame.</summary>
	public void Update()
	{
		var state = WidgetAnimState.Identity;
		for (int i = 0; i < _influencers.Count; i++)
		{
			if (!_influencers[i].Influence(ref state, Enabled))
				_influencers.RemoveAt(i--);
		}
		_state = state;
		float now = Now;
		for (int i = 0; i < _pending.Count; i++)
		{
			var p = _pending[i];
			if (now >= p.End || !_influencers.Contains(p.Influencer))
			{
				_pending.RemoveAt(i--);
				p.Completion.TrySetResult(true);
			}
		}
	}

	static float Now => App.Clock != null ? (float)App.Clock.Time : 0f;

	enum TweenKind { Color, Offset, Scale }

	sealed class PendingTween
	{
		public IAnimInfluencer Influencer = null!;
		public float End;
		public TaskCompletionSource<bool> Completion = new();
	}

	sealed class TweenInfluencer : IAnimInfluencer
	{
		public float Start, Duration;
		public bool Reverse, Hold;
		public Func<float, float>? Ease;
		public Func<WidgetAnimState, float, WidgetAnimState> Apply = null!;
		public bool Stopped;

		public bool Influence(ref WidgetAnimState state, bool animationsEnabled)
		{
			if (Stopped)
				return false;
			float t = Duration <= 0 ? 1f : Math.Max(0f, Math.Min(1f, (Now - Start) / Duration));
			if (t >= 1f && !Hold)
				return false;
			float w = Ease != null ? Ease(t) : t;
			if (Reverse)
				w = 1f - w;
			if (animationsEnabled)
				state = Apply(state, w);
			return true;
		}
	}

	Task StartTween(TweenKind kind, Time time, Func<float, float>? ease, bool reverse, Func<WidgetAnimState, float, WidgetAnimState> apply)
	{
		if (_held.TryGetValue(kind, out var held))
		{
			((TweenInfluencer)held).Stopped = true;
			_held.Remove(kind);
		}
		float start = Now;
		float duration = (float)time;
		var tween = new TweenInfluencer { Start = start, Duration = duration, Reverse = reverse, Hold = !reverse, Ease = ease, Apply = apply };
		_influencers.Add(tween);
		if (!reverse)
			_held[kind] = tween;
		var pending = new PendingTween { Influencer = tween, End = start + duration };
		_pending.Add(pending);
		return pending.Completion.Task;
	}

	static Color MixColor(Color current, Color value, float w, bool relative, ColorChannelMask mask)
		=> WeightedInfluencer.Mix(current, relative ? current * value : value, w, mask);

	static Vector2 MixOffset(Vector2 current, Vector2 value, float w, bool relative, DimensionMask mask)
		=> WeightedInfluencer.Mix(current, relative ? current + value : value, w, mask);

	static Vector2 MixScale(Vector2 current, Vector2 value, float w, bool relative, DimensionMask mask)
		=> WeightedInfluencer.Mix(current, relative ? current * value : value, w, mask);

	/// <summary>Tweens the colour from plain to the given one (absolute, or multiplied in when relative) and holds it.</summary>
	public Task TweenColorTo(Color color, Time time, Func<float, float>? ease = null, bool relative = false, ColorChannelMask channelMask = ColorChannelMask.All)
		=> StartTween(TweenKind.Color, time, ease, false, (s, w) => { s.ColorScale = MixColor(s.ColorScale, color, w, relative, channelMask); return s; });

	/// <summary>Tweens the colour from the given one back to plain.</summary>
	public Task TweenColorFrom(Color color, Time time, Func<float, float>? ease = null, bool relative = false, ColorChannelMask fromMask = ColorChannelMask.All)
		=> StartTween(TweenKind.Color, time, ease, true, (s, w) => { s.ColorScale = MixColor(s.ColorScale, color, w, relative, fromMask); return s; });

	public Task TweenOffsetTo(Vector2 offset, Time time, Func<float, float>? ease = null, bool relative = false, DimensionMask mask = DimensionMask.Both)
		=> StartTween(TweenKind.Offset, time, ease, false, (s, w) => { s.Offset = MixOffset(s.Offset, offset, w, relative, mask); return s; });

	public Task TweenOffsetFrom(Vector2 offset, Time time, Func<float, float>? ease = null, bool relative = false, DimensionMask fromMask = DimensionMask.Both)
		=> StartTween(TweenKind.Offset, time, ease, true, (s, w) => { s.Offset = MixOffset(s.Offset, offset, w, relative, fromMask); return s; });

	public Task TweenScaleTo(Vector2 scale, Time time, Func<float, float>? ease = null, bool relative = false, DimensionMask mask = DimensionMask.Both)
		=> StartTween(TweenKind.Scale, time, ease, false, (s, w) => { s.Scale = MixScale(s.Scale, scale, w, relative, mask); return s; });

	public Task TweenScaleFrom(Vector2 scale, Time time, Func<float, float>? ease = null, bool relative = false, DimensionMask fromMask = DimensionMask.Both)
		=> StartTween(TweenKind.Scale, time, ease, true, (s, w) => { s.Scale = MixScale(s.Scale, scale, w, relative, fromMask); return s; });
}

/// <summary>The triggers of a widget: adding one attaches it to the widget, removing it detaches it.</summary>
public class WidgetTriggerCollection : IList<IWidgetTrigger>, IReadOnlyList<IWidgetTrigger>
{
	readonly Widget _widget;
	readonly List<IWidgetTrigger> _items = new();

	public WidgetTriggerCollection(Widget widget)
	{
		_widget = widget ?? throw new ArgumentNullException(nameof(widget));
	}

	public int Count => _items.Count;
	public int Length => _items.Count;
	public bool IsReadOnly => false;

	public IWidgetTrigger this[int index]
	{
		get => _items[index];
		set
		{
			_items[index].Detach(_widget);
			_items[index] = value;
			value.Attach(_widget);
		}
	}

	public void Add(IWidgetTrigger trigger)
	{
		if (trigger == null)
			throw new ArgumentNullException(nameof(trigger));
		_items.Add(trigger);
		trigger.Attach(_widget);
	}

	public void AddRange(IEnumerable<IWidgetTrigger> triggers)
	{
		foreach (var t in triggers.ToArray())
			Add(t);
	}

	public void Insert(int index, IWidgetTrigger trigger)
	{
		_items.Insert(index, trigger);
		trigger.Attach(_widget);
	}

	public bool Remove(IWidgetTrigger trigger)
	{
		if (!_items.Remove(trigger))
			return false;
		trigger.Detach(_widget);
		return true;
	}

	public void RemoveAt(int index) => Remove(_items[index]);

	public void Clear()
	{
		foreach (var t in _items.ToArray())
			t.Detach(_widget);
		_items.Clear();
	}

	/// <summary>Adds the other widget's triggers to this one (a trigger serves every widget it is attached to).</summary>
	public void CopyFrom(WidgetTriggerCollection source)
	{
		foreach (var t in source._items)
			if (!_items.Contains(t))
				Add(t);
	}

	public int IndexOf(IWidgetTrigger trigger) => _items.IndexOf(trigger);
	public bool Contains(IWidgetTrigger trigger) => _items.Contains(trigger);
	public void CopyTo(IWidgetTrigger[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
	public List<IWidgetTrigger>.Enumerator GetEnumerator() => _items.GetEnumerator();
	IEnumerator<IWidgetTrigger> IEnumerable<IWidgetTrigger>.GetEnumerator() => _items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
