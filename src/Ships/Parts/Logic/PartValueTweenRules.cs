/*
 * Serialized rules for a part value that moves between an on value and an off value, with a
 * separate duration each way, a toggle ID and an optional starting value; CreateComponent builds a
 * PartValueTween from them.
 */
using Garvetix;
using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Ships.Parts.Logic
{
  [ReflectiveSerialization(Explicit = true)]
  [SerialDerivedType(TypeName = "ValueTween")]
  [ReflectivePortableHashing(Explicit = true)]
  internal class PartValueTweenRules : OperationalPartComponentRules
  {
    [Serialize(Optional = true)] // Serialize in these rules.
    [PortableHash] // Include this field when hashing these rules.
    public float OnValue = 1; // Optional: this field gets a default value if not given instead of throwing an error

    [Serialize]
    [PortableHash]
    public ID<PartComponentRules>? IsOnToggle;

    [Serialize(Optional = true)]
    [PortableHash]
    public float OffValue;

    [Serialize(Optional = true)]
    [PortableHash]
    public float? StartingValue;

    [Serialize]
    [PortableHash]
    public float OnTweenDuration;

    [Serialize]
    [PortableHash]
    public float OffTweenDuration;

    /// <summary>
    /// Derived after reading, neither serialized nor hashed: the value change per unit of duration,
    /// e.g. OnValue 1, OffValue 0 and OnTweenDuration 0.5 give 2.
    /// </summary>
    public float OnTimeScaleMultiplier;
    public float OffTimeScaleMultiplier;

    [ObjectTextConstructor]
    private PartValueTweenRules(ObjectTextSerializer s, IOTNode node)
    {
      s.ReflectiveRead(node, this);
      // Has to run after ReflectiveRead because it uses the values read; a zero duration gives an
      // infinite result, or NaN when the on and off values are equal.
      this.OnTimeScaleMultiplier = (this.OnValue - this.OffValue) / this.OnTweenDuration;
      this.OffTimeScaleMultiplier = (this.OnValue - this.OffValue) / this.OffTweenDuration;
    }

    public override PartComponent CreateComponent() => new PartValueTween(this);
  }
}
