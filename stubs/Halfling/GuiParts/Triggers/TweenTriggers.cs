// Stands in for the missing Halfling engine: colour and scale influencers and the tween triggers
// (Halfling.Gui.Triggers.TweenTriggers), which, when their widget turns on or off (or gains focus, or the mouse
// comes over it), hand the game's influence callback a weight that runs from 0 to 1 over InTime, or back to 0
// over OutTime, on the app clock.
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Triggers;

namespace Halfling.Gui.Triggers.TweenTriggers;

/// <summary>Multiplies the widget's colour by Color, as far as the weight says, on the masked channels.</summary>
public class ColorInfluencer : WeightedInfluencer
{
	public ColorInfluencer(Color color, InfluencerWeightFunc weightFunc, bool forceFullInfluence = false, ColorChannelMask flags = ColorChannelMask.All)
		: base(weightFunc, forceFullInfluence)
	{
		Color = color;
		Flags = flags;
	}

	public Color Color { get; set; }
	public ColorChannelMask Flags { get; }

	protected override void Apply(ref WidgetAnimState state, float weight)
		=> state.ColorScale = Mix(state.ColorScale, state.ColorScale * Color, weight, Flags);
}

/// <summary>Multiplies the widget's scale by Scale, as far as the weight says, on the masked axes.</summary>
public class ScaleInfluencer : WeightedInfluencer
{
	public ScaleInfluencer(Vector2 scale, InfluencerWeightFunc weightFunc, bool forceFullInfluence = false, DimensionMask mask = DimensionMask.Both)
		: base(weightFunc, forceFullInfluence)
	{
		Scale = scale;
		Mask = mask;
	}

	public Vector2 Scale { get; set; }
	public DimensionMask Mask { get; }

	protected override void Apply(ref WidgetAnimState state, float weight)
		=> state.Scale = Mix(state.Scale, state.Scale * Scale, weight, Mask);
}

/// <summary>
/// The base of tween triggers: Start(widget, true) runs the weight up to 1 over InTime, Start(widget, false) down to
/// 0 over OutTime, from where it is; each start hands the influence callback a new weight function, and ends the
/// previous one's influencers.
/// </summary>
public abstract class TweenTrigger : IWidgetTrigger
{
	readonly Dictionary<Widget, Tween> _tweens = new();

	protected TweenTrigger(Action<Widget, InfluencerWeightFunc> influence)
	{
		Influence = influence ?? throw new ArgumentNullException(nameof(influence));
	}

	public Action<Widget, InfluencerWeightFunc> Influence { get; }
	public float InTime { get; set; } = 0.1f;
	public float OutTime { get; set; } = 0.1f;

	/// <summary>When set, the weight function returns null once the weight reaches 1, ending the influencers.</summary>
	public bool DontAnimateAtFull { get; set; }

	sealed class Tween
	{
		public float From, To, Start, Duration;
		public bool Ended;
	}

	static float Now => App.Clock != null ? (float)App.Clock.Time : 0f;

	float CurrentWeight(Widget widget)
	{
		if (!_tweens.TryGetValue(widget, out var t))
			return 0f;
		return WeightOf(t);
	}

	static float WeightOf(Tween t)
	{
		float p = t.Duration <= 0 ? 1f : Math.Max(0f, Math.Min(1f, (Now - t.Start) / t.Duration));
		return t.From + (t.To - t.From) * p;
	}

	/// <summary>Starts the weight towards 1 (on) or 0 (off) and calls the influence callback with it.</summary>
	public void Start(Widget widget, bool on)
	{
		float from = CurrentWeight(widget);
		if (_tweens.TryGetValue(widget, out var old))
			old.Ended = true;
		var tween = new Tween { From = from, To = on ? 1f : 0f, Start = Now, Duration = (on ? InTime : OutTime) * Math.Abs((on ? 1f : 0f) - from) };
		_tweens[widget] = tween;
		InfluencerWeightFunc weight = () =>
		{
			if (tween.Ended)
				return null;
			float w = WeightOf(tween);
			if (DontAnimateAtFull && w >= 1f)
			{
				tween.Ended = true;
				return null;
			}
			return w;
		};
		Influence(widget, weight);
	}

	public void Attach(Widget widget)
	{
		if (_tweens.ContainsKey(widget))
			return;
		_tweens[widget] = new Tween { From = IsOn(widget) ? 1f : 0f, To = IsOn(widget) ? 1f : 0f };
		Subscribe(widget);
	}

	public void Detach(Widget widget)
	{
		if (!_tweens.Remove(widget))
			return;
		Unsubscribe(widget);
	}

	protected abstract bool IsOn(Widget widget);
	protected abstract void Subscribe(Widget widget);
	protected abstract void Unsubscribe(Widget widget);
}

/// <summary>Tweens as the widget's SelfActive turns on and off.</summary>
public class WidgetSelfActiveTweenTrigger : TweenTrigger
{
	public WidgetSelfActiveTweenTrigger(Action<Widget, InfluencerWeightFunc> influence) : base(influence) { }

	protected override bool IsOn(Widget widget) => widget.SelfActive;

	protected override void Subscribe(Widget widget)
	{
		widget.SelfActivated += OnSelfActivated;
		widget.SelfDeactivated += OnSelfDeactivated;
	}

	protected override void Unsubscribe(Widget widget)
	{
		widget.SelfActivated -= OnSelfActivated;
		widget.SelfDeactivated -= OnSelfDeactivated;
	}

	void OnSelfActivated(object? sender, EventArgs e) => Start((Widget)sender!, true);
	void OnSelfDeactivated(object? sender, EventArgs e) => Start((Widget)sender!, false);
}

/// <summary>Tweens as the mouse comes over the widget and leaves it.</summary>
public class WidgetMouseOverTweenTrigger : TweenTrigger
{
	public WidgetMouseOverTweenTrigger(Action<Widget, InfluencerWeightFunc> influence) : base(influence) { }

	protected override bool IsOn(Widget widget) => widget.IsMouseOver;

	protected override void Subscribe(Widget widget)
	{
		widget.MouseEntered += OnEntered;
		widget.MouseLeft += OnLeft;
	}

	protected override void Unsubscribe(Widget widget)
	{
		widget.MouseEntered -= OnEntered;
		widget.MouseLeft -= OnLeft;
	}

	void OnEntered(object? sender, EventArgs e) => Start((Widget)sender!, true);
	void OnLeft(object? sender, EventArgs e) => Start((Widget)sender!, false);
}

/// <summary>Tweens as the focus controller the getter picks for the widget gains and loses the focus.</summary>
public class WidgetFocusedTweenTrigger : TweenTrigger
{
	readonly Dictionary<Widget, (WidgetFocusController controller, EventHandler<EventArgs> on, EventHandler<EventArgs> off)> _subs = new();

	public WidgetFocusedTweenTrigger(Func<Widget, WidgetFocusController> getFocusController, Action<Widget, InfluencerWeightFunc> influence)
		: base(influence)
	{
		GetFocusController = getFocusController ?? throw new ArgumentNullException(nameof(getFocusController));
	}

	public Func<Widget, WidgetFocusController> GetFocusController { get; }

	protected override bool IsOn(Widget widget) => GetFocusController(widget)?.IsFocused ?? false;

	protected override void Subscribe(Widget widget)
	{
		var controller = GetFocusController(widget);
		if (controller == null)
			return;
		EventHandler<EventArgs> on = (_, _) => Start(widget, true);
		EventHandler<EventArgs> off = (_, _) => Start(widget, false);
		controller.Focused += on;
		controller.Defocused += off;
		_subs[widget] = (controller, on, off);
	}

	protected override void Unsubscribe(Widget widget)
	{
		if (!_subs.TryGetValue(widget, out var sub))
			return;
		sub.controller.Focused -= sub.on;
		sub.controller.Defocused -= sub.off;
		_subs.Remove(widget);
	}
}
