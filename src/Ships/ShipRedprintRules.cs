/*
 * Serialized drawing settings for ship redprints. A separate indicator material and atlas hold the
 * repair and repairing indicator sprites.
 */
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Timing;
using System.Collections.Generic;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	class ShipRedprintRules
	{
		[Serialize] public Material Material;
		[Serialize] public AtlasTextureParams RepairIndicatorAtlasTextureParams;
		[Serialize] public Material IndicatorsMaterial;
		[Serialize] public AtlasSprite RepairIndicatorSprite;
		[Serialize] public AtlasSprite RepairingIndicatorSprite;

		public Texture[] AtlasTextures;
		public Texture[] IndicatorsAtlasTextures;

		/// <summary>
		/// Yields the two indicator sprites in a fixed order, repair first and then repairing. The
		/// enumeration is lazy, so it reads the fields when it is iterated, not when it is called.
		/// </summary>
		public IEnumerable<AtlasSprite> GetIndicatorsAtlasSprites()
		{
			yield return RepairIndicatorSprite;
			yield return RepairingIndicatorSprite;
		}
	}
}
