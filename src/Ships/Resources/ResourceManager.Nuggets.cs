using Garvetix.Data;
using Garvetix.Resources;

namespace Garvetix.Ships.Resources;

partial class ResourceManager
{
	/// <summary>
	/// Puts the given amount of a resource into space as one nugget at the ship's center and
	/// returns it, for the caller to place and set moving. The resources are not taken from the
	/// ship's stores: the caller already holds them (an airlock ejecting what crew delivered to it).
	/// </summary>
	public Nugget MakeNugget(ID<ResourceRules> resourceType, int amount)
	{
		var nugget = new Nugget(resourceType, amount, Ship.DetWorldCenter, Sim.Rand.Direction());
		Sim.Nuggets.AddNugget(nugget);
		return nugget;
	}
}
