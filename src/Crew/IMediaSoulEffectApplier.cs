using Garvetix.Simulation.MediaEffects;

namespace Garvetix.Crew
{
	/// <summary>
	/// A crew member as the anchor of an effect: the effect follows the crew member through
	/// whatever form it has (walking in a ship or floating in space), rather than one body.
	/// </summary>
	internal interface IMediaSoulEffectApplier : IEffectAnchor
	{
	}
}
