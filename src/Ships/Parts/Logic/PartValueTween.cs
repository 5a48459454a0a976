using System;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Logic;

/// <summary>
/// A value that moves at a steady rate toward OnValue while its toggle is on (and the part is
/// operational) and back toward OffValue otherwise, taking OnTweenDuration or OffTweenDuration for
/// the whole way. It is updated each fixed step only while it is on its way.
/// </summary>
class PartValueTween : OperationalPartComponent, IPartComponentValue
{
	private IPartComponentToggle? _isOnToggle;
	private bool _isUpdating;
	private float p_value;

	public PartValueTween(PartValueTweenRules rules) : base(rules)
	{
		Rules = rules;
		p_value = rules.StartingValue ?? rules.OffValue;
	}

	public new PartValueTweenRules Rules { get; }

	public event EventHandler<EventArgs>? ValueChanged;

	[Serialize(Optional = true)]
	public float Value
	{
		get => p_value;
		private set
		{
			if (!value.Equals(p_value))
			{
				p_value = value;
				ValueChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public override bool HasSaveState => true;

	/// <summary>Where the value is heading now.</summary>
	private float TargetValue => IsOperational && (_isOnToggle?.IsToggleOn ?? true) ? Rules.OnValue : Rules.OffValue;

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		gui.Label($"<white>Value:</white> {Value:0.0##} -> {TargetValue:0.0##}");
	}

	protected override void OnAddedToPart2(Part part)
	{
		if (Rules.IsOnToggle is { } toggle)
		{
			_isOnToggle = part.GetComponent<IPartComponentToggle>(toggle);
			_isOnToggle.ToggleChanged += OnIsOnToggleChanged;
		}
	}

	protected override void OnRemovedFromPart2(Part part)
	{
		if (_isOnToggle != null)
		{
			_isOnToggle.ToggleChanged -= OnIsOnToggleChanged;
			_isOnToggle = null;
		}
		SetUpdating(false);
	}

	protected sealed override void OnOperational() => RefreshUpdating();

	protected sealed override void OnNonOperational() => RefreshUpdating();

	private void OnIsOnToggleChanged(object? sender, EventArgs e) => RefreshUpdating();

	private void RefreshUpdating() => SetUpdating(Part?.Ship != null && !Value.Equals(TargetValue));

	private void SetUpdating(bool updating)
	{
		if (updating == _isUpdating)
			return;
		if (updating)
			Ship!.Parts.RegisterFixedUpdateCallback(-22, OnFixedUpdate);
		else
			Ship!.Parts.UnregisterFixedUpdateCallback(-22, OnFixedUpdate);
		_isUpdating = updating;
	}

	private void OnFixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		float target = TargetValue;
		bool towardOn = target.Equals(Rules.OnValue);
		// The multipliers are the rates over the whole span; a zero duration gives an infinite
		// rate, which arrives at once.
		float rate = Mathx.Abs(towardOn ? Rules.OnTimeScaleMultiplier : Rules.OffTimeScaleMultiplier);
		float step = rate * (float)fixedUpdater.Interval;
		float value = Value;
		Value = float.IsNaN(step) || float.IsInfinity(step) || Mathx.Abs(target - value) <= step
			? target
			: value + Mathx.Sign(target - value) * step;
		if (Value.Equals(target))
			SetUpdating(false);
	}
}
