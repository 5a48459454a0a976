/*
 * Rules for PartOpenCloseSprite: two sprite arrays indexed by damage level, plus a render layer. A
 * custom constructor fills them. After the reflective read of the Serialize-marked fields, each
 * array comes from a single-sprite key, wrapped into a one-element array, or else from a
 * damage-level array key; if both keys are missing it throws DeserializeException. GetAtlasSprites
 * lists the open sprites, then the closed ones, for the matching layer. The two lookup methods
 * turn a damage fraction into an array index.
 */
namespace Garvetix.Ships.Parts.Graphics
{
    using Garvetix.Data;
    using Garvetix.Ships.Rendering;
    using Halfling;
    using Halfling.PortableHashing;
    using Halfling.Serialization;
    using Halfling.Serialization.Generic;
    using System.Collections.Generic;

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "OpenCloseSprite")]
    [ReflectivePortableHashing(Explicit = true)]
    class PartOpenCloseSpriteRules : OperationalChainablePartComponentRules
    {
        /// <summary>
        /// The sprites shown when the part is operational, one for each damage level, in ascending order.
        /// </summary>
        public AtlasSprite[] OpenDamageLevelSprites;

        /// <summary>
        /// The sprites shown when the part is not operational.
        /// </summary>
        public AtlasSprite[] ClosedDamageLevelSprites;

        /// <summary>
        /// The <see cref="ShipRenderLayerRules"/> to be rendered on for this component.
        /// </summary>
        [Serialize]
        public ID<ShipRenderLayerRules> Layer;

        /// <summary>
        /// The sprite arrays lack Serialize, so ReflectiveRead leaves them untouched and they are
        /// filled from explicit paths below.
        /// </summary>
        [GenericConstructor]
        public PartOpenCloseSpriteRules(GenericSerialReader reader, ProgressTracker pt)
        {
            reader.ReflectiveRead(this, progressTracker: pt);
            // When both keys are present, the single sprite takes precedence and the damage-level
            // array is ignored.
            if (reader.HasValueAt("OpenAtlasSprite"))
            {
                var sprite = reader.ReadFromPath<AtlasSprite>("OpenAtlasSprite");
                OpenDamageLevelSprites = new[] { sprite };
            }
            else if (reader.HasValueAt("OpenDamageLevels"))
            {
                OpenDamageLevelSprites = reader.ReadFromPath<AtlasSprite[]>("OpenDamageLevels");
            }
            else
            {
                throw new DeserializeException("OpenCloseSprite component must define one of 'OpenAtlasSprite' or 'OpenDamageLevels'.");
            }
            if (reader.HasValueAt("ClosedAtlasSprite"))
            {
                var sprite = reader.ReadFromPath<AtlasSprite>("ClosedAtlasSprite");
                ClosedDamageLevelSprites = new[] { sprite };
            }
            else if(reader.HasValueAt("ClosedDamageLevels"))
            {
                ClosedDamageLevelSprites = reader.ReadFromPath<AtlasSprite[]>("ClosedDamageLevels");
            }
            else
            {
                throw new DeserializeException("OpenCloseSprite component must define one of 'ClosedAtlasSprite' or 'ClosedDamageLevels'.");
            }
        }

        public override PartComponent CreateComponent()
        {
            return new PartOpenCloseSprite(this);
        }

        public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
        {
            if (layerID == this.Layer)
            {
                foreach (var sprite in this.OpenDamageLevelSprites)
                {
                    yield return sprite;
                }
                foreach (var sprite in this.ClosedDamageLevelSprites)
                {
                    yield return sprite;
                }
            }
        }

        /// <summary>
        /// Splits 0..1 into equal buckets with floor(fraction × length), clamped to the last index.
        /// With 3 sprites, 0.2 gives 0, 0.5 gives 1, and 1.0 gives 3, clamped to 2. Unlike
        /// DamageLevelSprites there is no min/max remapping and no null result.
        /// </summary>
        public AtlasSprite GetOpenAtlasSpriteForDamage(float damageFraction)
        {
            var index = (int)(damageFraction * this.OpenDamageLevelSprites.Length);
            index = Mathx.Min(this.OpenDamageLevelSprites.Length - 1, index);
            return this.OpenDamageLevelSprites[index];
        }
        /// <summary>
        /// Same bucketing as the open lookup, applied to ClosedDamageLevelSprites.
        /// </summary>
        public AtlasSprite GetClosedAtlasSpriteForDamage(float damageFraction)
        {
            var index = (int)(damageFraction * this.ClosedDamageLevelSprites.Length);
            index = Mathx.Min(this.ClosedDamageLevelSprites.Length - 1, index);
            return this.ClosedDamageLevelSprites[index];
        }
    }
}
