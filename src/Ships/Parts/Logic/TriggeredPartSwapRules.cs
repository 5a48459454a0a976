/*
 * Serialized settings for TriggeredPartSwap: the trigger to listen to, the replacement part and
 * its placement, and how health, crew and stored resources carry over.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic
{
  [ReflectiveSerialization(Explicit = true)]
  [SerialDerivedType(TypeName = "TriggeredPartSwap")]
  [ReflectivePortableHashing(Explicit = true)]
  internal class TriggeredPartSwapRules : PartComponentRules
  {
    [Serialize]
    [PortableHash]
    public ID<PartComponentRules> Trigger; // The trigger component to listen to

    [Serialize]
    [PortableHash]
    public ID<PartRules> NewPartID;

    /// <summary>
    /// Cell in the old part's own frame, mapped into ship cells using the old part's location,
    /// rotation and flip.
    /// </summary>
    [Serialize]
    [PortableHash]
    public IntVector2 NewPartLocation;

    /// <summary>
    /// Added to the old part's rotation, modulo 4.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public int NewPartRotation = 0;

    [Serialize(Optional = true)]
    [PortableHash]
    public bool NewPartFlip = false;

    [Serialize(Optional = true)]
    [PortableHash]
    public bool InheritHealthFraction = false;

    [Serialize(Optional = true)]
    [PortableHash]
    public PartsManager.CrewAction CrewAction = default;

    /// <summary>
    /// Multiplies the new part's starting health; with InheritHealthFraction set it is further
    /// scaled by the old part's health share.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public BuffableFloat NewPartHealthFraction = 1;

    [Serialize(Optional = true)]
    [PortableHash]
    public bool InheritResources;

    public override PartComponent CreateComponent() => new TriggeredPartSwap(this);
  }

}
