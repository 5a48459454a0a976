/*
 * Serialized settings for ProxyHandler: an optional target cell, the list of component candidates,
 * and an optional toggle that gates proxying and can be inverted.
 */
using Garvetix;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Immutable;

namespace Garvetix.Ships.Parts.Logic
{
  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  internal class ProxyRules
  {
    /// <summary>
    /// Cell in the owning part's own frame; when absent, the owning part's own components are
    /// proxied.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public IntVector2? PartLocation;

    /// <summary>
    /// Looks for the first ProxyableComponent that can proxy the part's components for this part
    /// </summary>
    [PortableHash]
    public ProxyableComponent[] ProxyableComponents;

    [Serialize(Optional = true)]
    [PortableHash]
    public ID<PartComponentRules>? ProxyToggle;

    [Serialize(Optional = true)]
    [PortableHash]
    public bool InvertProxyToggle;

    [GenericConstructor]
    protected ProxyRules(GenericSerialReader reader, ProgressTracker pt)
    {
      reader.ReflectiveRead(this);

      // The candidate list is read by hand: an explicit ProxyableComponents array when present,
      // otherwise one candidate read from the same node and wrapped in a one-element array.
      if (reader.HasValueAt("ProxyableComponents"))
        ProxyableComponents = reader.ReadFromPath<ProxyableComponent[]>("ProxyableComponents");
      else
        ProxyableComponents = new ProxyableComponent[1] { reader.Read<ProxyableComponent>() };
    }

    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    public class ProxyableComponent
    {
      /// <summary>
      /// When null, any part in the target cell matches this candidate.
      /// </summary>
      [Serialize(Optional = true)]
      [PortableHash]
      public RelativePartCriteria PartCriteria;

      [Serialize]
      [PortableHash]
      public ID<PartComponentRules> ComponentID;
    }
  }
}
