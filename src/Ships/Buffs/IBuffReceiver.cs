using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Ships.Buffs;

/// <summary>
/// A target of one buff type in a BuffManager. The manager tells it when providers link to it or
/// leave it, and when its combined value is set, changes or goes away.
/// </summary>
internal interface IBuffReceiver<TBuffProvider, TBuffReceiver>
	where TBuffProvider : IBuffProvider<TBuffProvider, TBuffReceiver>
	where TBuffReceiver : IBuffReceiver<TBuffProvider, TBuffReceiver>
{
	/// <summary>
	/// The cells this receiver covers, used to find the providers near it.
	/// </summary>
	IntRect Rect { get; }

	PartInfo PartInfo { get; }

	void OnBuffAdded(BuffType buffType, float buffValue);

	void OnBuffUpdated(BuffType buffType, float buffValue);

	void OnBuffRemoved(BuffType buffType);

	void OnBuffProviderAdded(BuffType buffType, TBuffProvider provider);

	void OnBuffProviderRemoved(BuffType buffType, TBuffProvider provider);
}
