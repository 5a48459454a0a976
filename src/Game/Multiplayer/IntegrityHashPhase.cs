namespace Garvetix.Game.Multiplayer;

/// <summary>
/// Where in a tick an integrity hash was taken: at the start of an input tick, or after one fixed
/// update bucket (the hash's Bucket then names it).
/// </summary>
enum IntegrityHashPhase
{
	None,
	TickStart,
	FixedUpdate,
}
