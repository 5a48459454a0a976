using Garvetix.Data;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal abstract class OperationalChainablePartComponentRules : ChainablePartComponentRules
    {
        /// <summary>
        /// The ID of a toggle component on the same part. When it is absent, the component is
        /// treated as always toggled on.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public ID<PartComponentRules>? OperationalToggle;
        [Serialize(Optional = true)]
        [PortableHash]
        public bool InvertOperationalToggle;
        /// <summary>
        /// When true, the component switches off while the part is queued for deconstruction.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public bool DisableWhenDeconstructing;
    }
}
