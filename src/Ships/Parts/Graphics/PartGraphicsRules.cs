namespace Garvetix.Ships.Parts.Graphics
{
    using Garvetix.Data;
    using Garvetix.Ships.Rendering;
    using Halfling;
    using Halfling.Geometry;
    using Halfling.Gui.Quick;
    using Halfling.PortableHashing;
    using Halfling.Serialization;
    using Halfling.Serialization.Generic;
    using System.Collections.Generic;
    using PP = Halfling.PortableHashing.PortableHashAttribute;

    /// <summary>
    /// Rules for <see cref="PartGraphics"/>.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Graphics")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartGraphicsRules : OperationalChainablePartComponentRules
    {
        /// <summary>
        /// The <see cref="PartComponent"/> whose <see cref="IPartComponentToggle.ToggleChanged"/> event
        /// toggles the visibility of the toggle-on and toggle-off doodad sprites. If not specified, the
        /// toggle-on and toggle-off doodad sprites are always visible.
        /// </summary>
        [Serialize(Optional = true)]
        public ID<PartComponentRules>? DoodadToggle;

        /// <summary>
        /// The <see cref="PartComponent"/> whose <see cref="IPartComponentToggle.ToggleChanged"/> event
        /// toggles the visibility of animated (scrolling or sizz) sprite faces. If not specified, the
        /// animations are always on.
        /// </summary>
        [Serialize(Optional = true)]
        public ID<PartComponentRules>? AnimationToggle;

        /// <summary>
        /// Optional component whose value scales animation speed; its raw value is remapped through
        /// AnimationSpeedFactorRenormalize.
        /// </summary>
        [Serialize(Optional = true)]
        public ID<PartComponentRules>? AnimationSpeedFactor;

        /// <summary>
        /// Input range mapped onto the speed factor; the default 0 to 1 is the identity mapping.
        /// </summary>
        [Serialize(Optional = true)]
        public Range<float> AnimationSpeedFactorRenormalize = new Range<float>(0, 1);

        /// <summary>
        /// Optional component whose trigger restarts the sprite animations.
        /// </summary>
        [Serialize(Optional = true)]
        public ID<PartComponentRules>? ResetAnimationTrigger;

        /// <summary>
        /// Optional component that supplies the tint colour for these sprites.
        /// </summary>
        [Serialize(Optional = true)]
        public ID<PartComponentRules>? GetColorFrom;

        /// <summary>
        /// If true, toggle-on and toggle-off doodads stay visible even while the part is not
        /// operational.
        /// </summary>
        [Serialize(Optional = true)]
        public bool ShowToggledDoodadsWhenNotOperational;

        /// <summary>
        /// If true, construction progress drives the damage level sprite choice instead of health.
        /// </summary>
        [Serialize(Optional = true)]
        public bool UseConstructionProgressAsDamage;

        /// <summary>
        /// Each sprite set below is optional; a null set contributes no sprites and GetAtlasSprites
        /// skips it.
        /// </summary>
        [Serialize(Optional = true)]
        public DamageLevelSprites? Floor;

        [Serialize(Optional = true)]
        public DamageLevelSprites? OperationalDoodad;

        [Serialize(Optional = true)]
        public DamageLevelSprites? NonOperationalDoodad;

        [Serialize(Optional = true)]
        public DamageLevelSprites? ToggleOnDoodad;

        [Serialize(Optional = true)]
        public DamageLevelSprites? ToggleOffDoodad;

        [Serialize(Optional = true)]
        public DamageLevelSprites? OperationalLighting;

        [Serialize(Optional = true)]
        public DamageLevelSprites? Walls;

        [Serialize(Optional = true)]
        public DamageLevelSprites? WallsStencil;

        [Serialize(Optional = true)]
        public DamageLevelSprites? Roof;

        [Serialize(Optional = true)]
        public DamageLevelSprites? OperationalRoofDoodad;

        [Serialize(Optional = true)]
        public DamageLevelSprites? NonOperationalRoofDoodad;

        [Serialize(Optional = true)]
        public DamageLevelSprites? OperationalRoofLighting;

        /// <inheritdoc/>
        public override PartComponent CreateComponent()
        {
            // Each call makes a fresh component that shares these rules.
            return new PartGraphics(this);
        }

        /// <inheritdoc/>
        public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
        {
            // Sets are checked one by one rather than with else-if, because several sets may share
            // a layer and all of their sprites must be yielded.
            if (Floor is not null && layerID == Floor.Layer)
            {
                foreach (var atlasSprite in Floor.DamageLevels)
                {
                    yield return atlasSprite;
                }
            }
            if (OperationalDoodad is not null && layerID == OperationalDoodad.Layer)
            {
                foreach (var atlasSprite in OperationalDoodad.DamageLevels)
                {
                    yield return atlasSprite;
                }
            }
            if (NonOperationalDoodad is not null && layerID == NonOperationalDoodad.Layer)
            {
                foreach (var atlasSprite in NonOperationalDoodad.DamageLevels)
                {
                    yield return atlasSprite;
                }
            }
            if (ToggleOnDoodad is not null && layerID == ToggleOnDoodad.Layer)
            {
                foreach (var atlasSprite in ToggleOnDoodad.DamageLevels)
                {
                    yield return atlasSprite;
                }
            }
            if (ToggleOffDoodad is not null && layerID == ToggleOffDoodad.Layer)
            {
                foreach (var atlasSprite in ToggleOffDoodad.DamageLevels)
                {
                    yield return atlasSprite;
                }
            }
            if (OperationalLighting is not null && layerID == OperationalLighting.Layer)
            {
                foreach (var atlasSprite in OperationalLighting.DamageLevels)
                {
                    yield return atlasSprite;
                }
            }
            if (Walls is not null && layerID == Walls.Layer)
            {
                foreach (var atlasSprite in Walls.DamageLevels)
                {
                    yield return atlasSprite;
                }
            }
            if (WallsStencil is not null && layerID == WallsStencil.Layer)
            {
                foreach (var atlasSprite in WallsStencil.DamageLevels)
                {
                    yield return atlasSprite;
                }
            }
            if (Roof is not null && layerID == Roof.Layer)
            {
                foreach (var atlasSprite in Roof.DamageLevels)
                {
                    yield return atlasSprite;
                }
            }
            if (OperationalRoofDoodad is not null && layerID == OperationalRoofDoodad.Layer)
            {
                foreach (var atlasSprite in OperationalRoofDoodad.DamageLevels)
                {
                    yield return atlasSprite;
                }
            }
            if (NonOperationalRoofDoodad is not null && layerID == NonOperationalRoofDoodad.Layer)
            {
                foreach (var atlasSprite in NonOperationalRoofDoodad.DamageLevels)
                {
                    yield return atlasSprite;
                }
            }
            if (OperationalRoofLighting is not null && layerID == OperationalRoofLighting.Layer)
            {
                foreach (var atlasSprite in OperationalRoofLighting.DamageLevels)
                {
                    yield return atlasSprite;
                }
            }
        }

        /// <summary>
        /// A set of sprite damage levels that are rendered on a given layer.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        public class DamageLevelSprites
        {
            /// <summary>
            /// The sprites used for different levels of damage, in ascending order. When the part takes
            /// damage, older sprites are replaced with newer sprites in this collection (if more
            /// damage levels are defined).
            /// </summary>
            [Serialize]
            public AtlasSprite[] DamageLevels;

            /// <summary>
            /// The layer to render all the damage levels on.
            /// </summary>
            [Serialize]
            public ID<ShipRenderLayerRules> Layer;

            /// <summary>
            /// The offset for all the damage level sprites.
            /// </summary>
            [Serialize(Optional = true)]
            public Vector2 Offset;

            /// <summary>
            /// If true, a random rotation in increments of 90 degrees is applied to the UVs of all damage
            /// levels when the part is deserialized.
            /// </summary>
            [Serialize(Optional = true)]
            public bool RandomUVRotation;

            /// <summary>
            /// The damage fraction at which the first level is shown (leftmost on the health bar).
            /// </summary>
            [Serialize(Optional = true, DefaultValue = 0f)]
            public float MinDamageFraction = 0;

            /// <summary>
            /// The damage fraction at which the last level is shown (rightmost on the health bar).
            /// </summary>
            [Serialize(Optional = true, DefaultValue = 1f)]
            public float MaxDamageFraction = 1;

            /// <summary>
            /// Returns null when there are no levels or the damage is above MaxDamageFraction, so
            /// the sprite is hidden in those cases.
            /// </summary>
            public AtlasSprite? GetAtlasSpriteForDamage(float damageFraction)
            {
                if (DamageLevels.Length == 0 || damageFraction > MaxDamageFraction)
                {
                    return null;
                }

                // Remaps damage so MinDamageFraction becomes 0 and MaxDamageFraction becomes 1.
                // Example: with min 0.2 and max 0.6, a damage of 0.4 becomes 0.5.
                damageFraction = Mathx.InverseLerp(MinDamageFraction, MaxDamageFraction, damageFraction);
                // Truncation splits the range into equal bands. With 4 levels, 0.5 gives index 2.
                var index = (int)(damageFraction * DamageLevels.Length);
                // A damage of exactly MaxDamageFraction maps to 1.0, which gives Length; clamping
                // keeps it on the last level.
                index = Mathx.Min(DamageLevels.Length - 1, index);
                return DamageLevels[index];
            }
        }
    }
}
