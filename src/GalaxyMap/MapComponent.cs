/*
 * Base class for galaxy map scene components: it requires a non-null MapRoot and exposes its game
 * and the galaxy map rules.
 */
using Garvetix.Game;
using Halfling.Scene2D;
using System;

namespace Garvetix.GalaxyMap;

internal abstract class MapComponent : SceneComponent
{
	public MapRules Rules => GameApp.Rules.GalaxyMap;

	public MapRoot Map { get; }

	public GameRoot Game => Map.Game;

	protected MapComponent(MapRoot map)
	{
		if (map == null)
		{
			throw new ArgumentNullException("map");
		}
		Map = map;
	}
}
