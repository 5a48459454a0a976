/*
 * Rules for PartMultiColor. They list the colour component IDs to combine and optional
 * buff-proxied sources, choose how RGB and alpha values are merged (multiply by default), and set
 * the InvertRGB and InvertA flags. CreateComponent builds a PartMultiColor bound to these rules.
 */
namespace Garvetix.Ships.Parts.Graphics
{
    using Garvetix.Data;
    using Garvetix.Ships.Parts.Logic;
    using Halfling.PortableHashing;
    using Halfling.Serialization;
    using PP = Halfling.PortableHashing.PortableHashAttribute;

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "MultiColor")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartMultiColorRules : PartComponentRules
    {
        [Serialize(Optional = true)]
        public ID<PartComponentRules>[]? Colors;

        [Serialize(Optional = true), PP]
        public BuffMultiProxyRules? ViaBuffs;

        [Serialize]
        public MultiValueMode RGBMode = MultiValueMode.Multiply;

        [Serialize]
        public MultiValueMode AMode = MultiValueMode.Multiply;

        [Serialize(Optional = true)]
        public bool InvertRGB;

        [Serialize(Optional = true)]
        public bool InvertA;

        public override PartComponent CreateComponent()
        {
            return new PartMultiColor(this);
        }
    }
}
