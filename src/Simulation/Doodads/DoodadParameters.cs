/*
 * Abstract, empty base for per-placement settings that a DoodadRules subtype reads and receives
 * again in its spawn methods. It is registered as a serializable and hashable base type.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Doodads {

    [ReflectiveSerialization (Explicit = true)]
    [ReflectivePortableHashing (Explicit = true)]
    [SerialBaseType (Explicit = true, ValueFieldName = "")]
    abstract class DoodadParameters
    {
        protected DoodadParameters ()
        {
        }
    }
}
