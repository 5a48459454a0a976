using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Ships.Buffs;

/// <summary>
/// A source of one buff type in a BuffManager. The manager finds the receivers near ApproximateArea,
/// lets ShouldBuff decide for each, and recalculates their values when BuffValueChanged is raised.
/// </summary>
internal interface IBuffProvider<TBuffProvider, TBuffReceiver>
	where TBuffProvider : IBuffProvider<TBuffProvider, TBuffReceiver>
	where TBuffReceiver : IBuffReceiver<TBuffProvider, TBuffReceiver>
{
	/// <summary>
	/// Raised with the provider as sender when the value it gives its receivers changes.
	/// </summary>
	event EventHandler<EventArgs>? BuffValueChanged;

	/// <summary>
	/// The cells this provider may buff; a coarse bound that ShouldBuff narrows down.
	/// </summary>
	IntRect ApproximateArea { get; }

	PartInfo PartInfo { get; }

	bool ShouldBuff(PartInfo receiver);

	float GetBuffValue(PartInfo receiver);

	void OnBuffReceiverAdded(TBuffReceiver receiver);

	void OnBuffReceiverRemoved(TBuffReceiver receiver);
}
