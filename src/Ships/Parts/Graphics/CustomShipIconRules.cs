/*
 * Serialized settings for a ship icon part: sprite, optional zoom, a weight for choosing among
 * icons on one ship, and pulse timing and color.
 */
using Garvetix.Ships.Parts.Graphics;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Graphics
{
  [ReflectiveSerialization(Explicit = true)]
  [SerialDerivedType(TypeName = "CustomShipIcon")]
  [ReflectivePortableHashing(Explicit = true)]
  internal class CustomShipIconRules : OperationalPartComponentRules
  {
    [Serialize]
    public ISprite Icon;

    [Serialize(Optional = true)]
    public float? ShowAtZoom;

    /// <summary>
    /// Added to the ship's total for this icon while the part is operational and taken off when it
    /// stops.
    /// </summary>
    [Serialize(Optional = true)]
    public int Weight = 1;

    [Serialize(Optional = true)]
    public Time PulseInterval = 1;

    [Serialize(Optional = true)]
    public Color PulseColor = Color.White;

    public override PartComponent CreateComponent() => new CustomShipIcon(this);
  }
}
