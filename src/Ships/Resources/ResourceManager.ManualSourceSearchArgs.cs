using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;

namespace Garvetix.Ships.Resources;

partial class ResourceManager
{
	/// <summary>
	/// A search of this ship's sources for a manual transfer to another ship's sink: the resource,
	/// whose anticipated pickups count (the perspective ship, this one when null), the sink's ship
	/// to measure distances to, and the list the candidates go to.
	/// </summary>
	private struct ManualSourceSearchArgs
	{
		public ID<ResourceRules> resourceType;
		public MPValueType valueType;
		public Ship sinkShip;
		public Ship perspectiveShip;
		public ICollection<(IResourceSource source, int available, float pathLength)> sources;

		public ManualSourceSearchArgs(ID<ResourceRules> resourceType, MPValueType valueType, Ship sinkShip, Ship perspectiveShip,
			ICollection<(IResourceSource source, int available, float pathLength)> sources)
		{
			this.resourceType = resourceType;
			this.valueType = valueType;
			this.sinkShip = sinkShip;
			this.perspectiveShip = perspectiveShip;
			this.sources = sources;
		}
	}
}
