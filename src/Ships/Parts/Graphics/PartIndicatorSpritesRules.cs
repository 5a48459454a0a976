using Halfling.Timing;
namespace Garvetix.Ships.Parts.Graphics
{
    using Garvetix.Data;
    using Garvetix.Ships.Rendering;
    using Halfling;
    using Halfling.PortableHashing;
    using Halfling.Serialization;
    using PP = Halfling.PortableHashing.PortableHashAttribute;
    using System.Collections.Generic;

    /// <summary>
    /// Rules for a single-quad indicator sprite chosen from toggle-driven indicators.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "IndicatorSprites")]
    [ReflectivePortableHashing(Explicit = true)]
    class PartIndicatorSpritesRules : ChainablePartComponentRules
    {
        /// <summary>
        /// Ordered list of indicators; the earlier ones take priority when several would be shown.
        /// </summary>
        [Serialize]
        public IndicatorRules[] Indicators;

        /// <summary>
        /// The <see cref="ShipRenderLayerRules"/> to be rendered on for this component.
        /// </summary>
        [Serialize]
        public ID<ShipRenderLayerRules> Layer;

        public override PartComponent CreateComponent()
        {
            return new PartIndicatorSprites(this);
        }

        /// <summary>
        /// All indicator sprites share one layer, so either all of them are yielded or none.
        /// </summary>
        public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
        {
            if (this.Layer == layerID)
            {
                foreach (var indicator in this.Indicators)
                {
                    yield return indicator.AtlasSprite;
                }
            }
        }

        [ReflectiveSerialization(Explicit = true)]
        public class IndicatorRules
        {
            /// <summary>
            /// ID of a component on the same part that implements IPartComponentToggle.
            /// </summary>
            [Serialize]
            public ID<PartComponentRules> Toggle;

            /// <summary>
            /// Toggle state in which this indicator is shown.
            /// </summary>
            [Serialize(Optional = true)]
            public bool ShowWhenToggleOn;

            /// <summary>
            /// If false, the indicator is hidden while the build toolbox is active.
            /// </summary>
            [Serialize(Optional = true)]
            public bool ShowInBuildMode;

            /// <summary>
            /// The time the indicator takes to show after its toggle changes to the showing state.
            /// <br/>If the value is greater than zero, and if the logical simulation is available, the indicator will be
            /// shown with the delay; otherwise, it is shown immediately. Hiding is always immediate.
            /// </summary>
            [Serialize(Optional = true)]
            public Time Delay;

            /// <summary>
            /// Sprite shown when this indicator is the active one.
            /// </summary>
            [Serialize]
            public AtlasSprite AtlasSprite;
        }
    }
}
