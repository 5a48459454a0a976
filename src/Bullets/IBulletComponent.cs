using Garvetix.Game.Multiplayer;
using Halfling.Serialization.Generic;

namespace Garvetix.Bullets
{
	/// <summary>
	/// A piece of a bullet built from one of its component rules (physics, death, targeting, hits,
	/// graphics). The bullet keeps its components by rules ID, hashes them in that order, and saves
	/// each under its ID.
	/// </summary>
	interface IBulletComponent
	{
		void GetIntegrityHash(IntegrityHash iHash);

		void WriteTo(GenericSerialWriter writer);

		void ReadFrom(GenericSerialReader reader);
	}
}
