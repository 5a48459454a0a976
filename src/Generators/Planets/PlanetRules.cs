/*
 * Holds loaded planet settings: the styles keyed by ID, read with parallel deserialisation, and
 * the default materials that new layer rules copy when they are created.
 */
using System.Collections.Generic;
using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Serialization;
using Garvetix.Data;
using Garvetix.Generators.Textures;

namespace Garvetix.Generators.Planets
{
	[ReflectiveSerialization(Explicit = true)]
	class PlanetRules
	{
		[Serialize, ParallelDeserialize]
		public readonly Dictionary<ID<PlanetStyleRules>, PlanetStyleRules> Styles;
		[Serialize]
		public readonly Material DefaultPlanetMaterial;
		[Serialize]
		public readonly Material DefaultWavesMaterial;
		[Serialize]
		public readonly Material DefaultHaloMaterial;
		[Serialize]
		public readonly Material DefaultRingMaterial;
	}
}
