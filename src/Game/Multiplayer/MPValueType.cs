namespace Garvetix.Game.Multiplayer;

/// <summary>
/// Which state of an <see cref="MPValue{T}"/> to read: the local one, with the user's inputs not
/// yet confirmed, or the one every peer agrees on.
/// </summary>
internal enum MPValueType
{
	/// <summary>
	/// The local state, including the inputs the user has made since the last confirmed input.
	/// Read it for what is shown on screen.
	/// </summary>
	Displayed,

	/// <summary>
	/// The synchronized state. Read it for anything that must come out the same on every peer.
	/// </summary>
	Confirmed,
}
