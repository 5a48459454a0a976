/*
 * Base for special components attached to ships. The reader constructor fills marked members by
 * reflection, and the two stasis copy hooks are empty so that only subclasses with state to move
 * to or from stasis components need to override them.
 */
using Garvetix.Data;
using Halfling;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;

namespace Garvetix.Ships.Special;

using SerializeAttribute = Halfling.Serialization.SerializeAttribute;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true, ValueFieldName = "")]
internal abstract class SpecialShipComponent : ShipComponent
{
    protected SpecialShipComponent()
    {
    }

    protected SpecialShipComponent(GenericSerialReader reader)
    {
        reader.ReflectiveRead(this);
    }

    public virtual void CopyToStasisComponents(IEnumerable<SceneComponent> components)
    {
    }

    public virtual void CopyFromStasisComponents(IEnumerable<SceneComponent> components)
    {
    }
}
