using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation.MediaEffects;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Fires
{
	/// <summary>
	/// Fire settings of a ship type (ShipRules.Fire). Sprites and layers carry no PortableHash, so
	/// changing how fire looks leaves the rules' portable hash unchanged.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class FireRules
	{
		/// <summary>
		/// How many units of FireExtinguishResource put out a new fire.
		/// </summary>
		[Serialize]
		[PortableHash]
		public int Health;

		/// <summary>
		/// Damage a fire does each second to the part it burns on, before the part's
		/// FireDamageFactor. Fires do no damage when the data gives none.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public float DamagePerSecond;

		/// <summary>
		/// The chance each second that a fire lights one of the four cells beside it.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public float SpreadChancePerSecond;

		/// <summary>
		/// The resource crew carry to a fire to put it out.
		/// </summary>
		[Serialize]
		[PortableHash]
		public ID<ResourceRules> FireExtinguishResource;

		/// <summary>
		/// The crew priority of extinguishing, for roles that set none of their own.
		/// </summary>
		[Serialize]
		[PortableHash]
		public int DefaultFireExtinguishPriority;

		/// <summary>
		/// When set, the extinguish job gets a priority entry on this part type, so roles can set
		/// its priority. ShipRules replaces an alternate ID with the part's main ID.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartRules>? AssociateFireExtinguishJobWithPart;

		/// <summary>
		/// Played on a crew member while it puts a fire out.
		/// </summary>
		[Serialize(Optional = true)]
		public MediaEffectRules? ExtinguishSoulEffect;

		/// <summary>
		/// Played from a crew member to the fire it puts out.
		/// </summary>
		[Serialize(Optional = true)]
		public MediaEffectRules? ExtinguishCrewEffect;

		[Serialize(Optional = true)]
		public AtlasSprite? FireSprite;

		[Serialize(Optional = true)]
		public ID<ShipRenderLayerRules> FireSpriteLayer;

		/// <summary>
		/// Drawn over a burning cell so the fire can be seen under the roof.
		/// </summary>
		[Serialize(Optional = true)]
		public AtlasSprite? IndicatorSprite;

		[Serialize(Optional = true)]
		public ID<ShipRenderLayerRules> IndicatorSpriteLayer;

		/// <summary>
		/// The sprites this fire rules draw on the given layer, for building that layer's atlas.
		/// </summary>
		public IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
		{
			if (FireSprite != null && FireSpriteLayer == layerID)
			{
				yield return FireSprite;
			}
			if (IndicatorSprite != null && IndicatorSpriteLayer == layerID)
			{
				yield return IndicatorSprite;
			}
		}
	}
}
