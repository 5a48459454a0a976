using System;
using System.Collections.Generic;
using Garvetix.Data;
using Halfling;
using Garvetix.Ships;
using Garvetix.Ships.Parts.Resources;

namespace Garvetix.Resources;

/// <summary>
/// How much of each resource a ship can store, measured once from its storages (supplying or not)
/// and the tiles of its flexible grids, which count for every stackable resource.
/// </summary>
internal class ResourceStorageCapacities
{
	private readonly Dictionary<ID<ResourceRules>, int> _capacities = new Dictionary<ID<ResourceRules>, int>();

	public ResourceStorageCapacities(Ship ship)
	{
		if (ship == null)
			throw new ArgumentNullException(nameof(ship));

		int flexTiles = 0;
		foreach (var part in ship.Parts)
		{
			foreach (var component in part.Components)
			{
				switch (component)
				{
					// A storage spread over others counts through them.
					case MultiResourceStorage:
						break;
					case BaseResourceStorage storage:
						_capacities.AddCount(storage.ResourceType, storage.MaxResources);
						break;
					case FlexResourceGrid grid:
						flexTiles += grid.GridWidth * grid.GridHeight;
						break;
				}
			}
		}

		if (flexTiles > 0)
			foreach (var resource in GameApp.Rules.Resources)
				if (resource.IsStackable)
					_capacities.AddCount(resource.ID, flexTiles * resource.MaxStackSize);
	}

	/// <summary>The capacities by resource; a resource the ship cannot store has no entry.</summary>
	public IReadOnlyDictionary<ID<ResourceRules>, int> ByResource => _capacities;
}
