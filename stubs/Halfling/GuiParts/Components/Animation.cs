// Stands in for the missing Halfling engine: animation influencers (Halfling.Gui.Components.Animation). Each frame a
// widget's animator starts from the plain look (white, no offset, unit scale) and lets each active influencer move
// it by its weight; an influencer whose weight function returns null is done and dropped.
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Triggers;

namespace Halfling.Gui.Components.Animation;

/// <summary>The animated look of a widget: a colour multiplied in, an offset and a scale.</summary>
public struct WidgetAnimState
{
	public static WidgetAnimState Identity => new() { ColorScale = Color.White, Offset = Vector2.Zero, Scale = new Vector2(1, 1) };

	public Color ColorScale;
	public Vector2 Offset;
	public Vector2 Scale;
}

public interface IAnimInfluencer
{
	/// <summary>Applies the influence to the state; false once the influencer is done (it then applies nothing).</summary>
	bool Influence(ref WidgetAnimState state, bool animationsEnabled);
}

/// <summary>The base of influencers weighted by a function: 0 is no influence, 1 full; null ends it.</summary>
public abstract class WeightedInfluencer : IAnimInfluencer
{
	protected WeightedInfluencer(InfluencerWeightFunc weightFunc, bool forceFullInfluence)
	{
		WeightFunc = weightFunc ?? throw new ArgumentNullException(nameof(weightFunc));
		ForceFullInfluence = forceFullInfluence;
	}

	public InfluencerWeightFunc WeightFunc { get; }

	/// <summary>When set, the influence applies even while the animator's animations are off.</summary>
	public bool ForceFullInfluence { get; }

	public bool Influence(ref WidgetAnimState state, bool animationsEnabled)
	{
		var weight = WeightFunc();
		if (weight == null)
			return false;
		if (animationsEnabled || ForceFullInfluence)
			Apply(ref state, Math.Max(0f, Math.Min(1f, weight.Value)));
		return true;
	}

	protected abstract void Apply(ref WidgetAnimState state, float weight);

	internal static float Mix(float from, float to, float weight) => from + (to - from) * weight;

	internal static Vector2 Mix(Vector2 from, Vector2 to, float weight, DimensionMask mask) => new Vector2(
		(mask & DimensionMask.X) != 0 ? Mix(from.X, to.X, weight) : from.X,
		(mask & DimensionMask.Y) != 0 ? Mix(from.Y, to.Y, weight) : from.Y);

	internal static Color Mix(Color from, Color to, float weight, ColorChannelMask mask) => new Color(
		(mask & ColorChannelMask.R) != 0 ? Mix(from.R, to.R, weight) : from.R,
		(mask & ColorChannelMask.G) != 0 ? Mix(from.G, to.G, weight) : from.G,
		(mask & ColorChannelMask.B) != 0 ? Mix(from.B, to.B, weight) : from.B,
		(mask & ColorChannelMask.A) != 0 ? Mix(from.A, to.A, weight) : from.A);
}

/// <summary>Moves the widget by Offset times the weight.</summary>
public class OffsetInfluencer : WeightedInfluencer
{
	public OffsetInfluencer(Vector2 offset, InfluencerWeightFunc weightFunc, bool forceFullInfluence = false, DimensionMask mask = DimensionMask.Both)
		: base(weightFunc, forceFullInfluence)
	{
		Offset = offset;
		Mask = mask;
	}

	public Vector2 Offset { get; set; }
	public DimensionMask Mask { get; }

	protected override void Apply(ref WidgetAnimState state, float weight)
		=> state.Offset = Mix(state.Offset, state.Offset + Offset, weight, Mask);
}
