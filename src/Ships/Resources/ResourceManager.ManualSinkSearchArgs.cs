using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;

namespace Garvetix.Ships.Resources;

partial class ResourceManager
{
	/// <summary>
	/// A search of this ship's sinks for a manual transfer from another ship's source: the
	/// resource, whose anticipated deliveries count (the perspective ship, this one when null), the
	/// source's ship to measure distances to, and the list the candidates go to.
	/// </summary>
	private struct ManualSinkSearchArgs
	{
		public ID<ResourceRules> resourceType;
		public MPValueType valueType;
		public Ship sourceShip;
		public Ship perspectiveShip;
		public ICollection<(IResourceSink sink, int capacity, float pathLength)> sinks;

		public ManualSinkSearchArgs(ID<ResourceRules> resourceType, MPValueType valueType, Ship sourceShip, Ship perspectiveShip,
			ICollection<(IResourceSink sink, int capacity, float pathLength)> sinks)
		{
			this.resourceType = resourceType;
			this.valueType = valueType;
			this.sourceShip = sourceShip;
			this.perspectiveShip = perspectiveShip;
			this.sinks = sinks;
		}
	}
}
