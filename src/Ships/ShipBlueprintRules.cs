/*
 * Serialized drawing settings for ship blueprints: atlas parameters, a normal and an invalid
 * material, external wall rules and the prohibited-zone categories to draw.
 */
using Garvetix.Data;
using Garvetix.Simulation;
using Halfling.Graphics;
using Halfling.Geometry;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;

namespace Garvetix.Ships
{

	[ReflectiveSerialization(Explicit = true)]
	class ShipBlueprintRules
	{
		[Serialize] public AtlasTextureParams AtlasTextureParams;
		[Serialize] public Material Material;
		[Serialize] public Material InvalidMaterial;
		[Serialize] public ExternalBlueprintWallRules ExternalWalls;
		[Serialize] public HashSet<ID<ProhibitCategory>> DrawProhibitedZoneCategories;

		/// <summary>
		/// Unlike the fields above, this has no [Serialize] mark, so reading the rules does not
		/// fill it.
		/// </summary>
		public Texture[] AtlasTextures;
	}

}
