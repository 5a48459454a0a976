/*
 * Rules for a circular collider of the given Radius, whose weight is the area pi r squared times
 * its own density or else the part's; radius 1 with density 2 weighs about 6.28.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

// ReSharper disable once CheckNamespace
namespace Garvetix.Ships.Parts.Colliders;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("CircleCollider")]
[ReflectivePortableHashing(Explicit = true)]
internal class CircleColliderRules : BaseColliderRules
{
    [Serialize, PortableHash] public float Radius;

    public override float GetWeight() => Radius.Squared() * MathF.PI * (Density ?? PartRules.Density);

    public override PartComponent CreateComponent() => new CircleCollider(this);
}
