using Garvetix.Data;
using Garvetix.Game;
using Garvetix.GalaxyMap;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Special;

using SerializeAttribute = Halfling.Serialization.SerializeAttribute;

/// <summary>
/// A landmark that leads to a neighbouring map node: ships jump through it to that node. Each
/// simulation keeps one list of its gates, live and in stasis (StasisFtlGate), and the galaxy map
/// is told when a live gate comes or goes.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "FtlGate")]
internal class FtlGate : Landmark
{
    /// <summary>
    /// The galaxy map's node manager, told when gates are added to or removed from the current
    /// node, since they can change which lanes are jumpable.
    /// </summary>
    public interface IMapNodeManagerMembers
    {
        void OnFtlGateAdded(FtlGate gate);
        void OnFtlGateRemoved(FtlGate gate);
    }

    /// <summary>
    /// Keyed weakly by SimRoot so a discarded simulation drops its gate list without explicit
    /// cleanup. Live and stasis gates share one list.
    /// </summary>
    private static readonly ConditionalWeakTable<SimRoot, List<MetaFtlGate>> s_simGates = new ConditionalWeakTable<SimRoot, List<MetaFtlGate>>();

    [Serialize]
    public ObjectID DestinationID { get; private set; }

    /// <summary>
    /// Where, in ship-local space, the gate's jump effects play; the ship's center when null.
    /// </summary>
    [Serialize(Optional = true)]
    public Vector2? JumpEffectsSource { get; private set; }

    public MapNode? DestinationNode => Game?.Map.Nodes[DestinationID];

    public FtlGate(MapNode destNode, Vector2? jumpEffectsSource, ID<DoodadRules> doodadRulesID)
        : base(doodadRulesID)
    {
        if (destNode == null)
        {
            throw new ArgumentNullException("destNode");
        }
        DestinationID = destNode.UniqueID;
        JumpEffectsSource = jumpEffectsSource;
    }

    [GenericConstructor]
    public FtlGate(GenericSerialReader reader)
        : base(reader)
    {
    }

    /// <summary>
    /// Points toward the destination node: ninety degrees aligns the sprite, and the camera
    /// rotation is taken off so the arrow stays true on screen (as StasisFtlGate does).
    /// </summary>
    protected override Direction? IconRotation => DestinationNode is MapNode dest ? Sim.MapNode.Location.DirectionTo(dest.Location) + (float)Angle.Ninety - (float)Sim.Camera.WorldRotation : null;

    protected override bool TryGetIcons(out ISprite normal, out ISprite highlighted, out ISprite pressed)
    {
        ObjectIndicatorRules objectIndicators = GameApp.Rules.Game.GameGui.ObjectIndicators;
        normal = objectIndicators.FtlGateNormalSprite;
        highlighted = objectIndicators.FtlGateHighlightedSprite;
        pressed = objectIndicators.FtlGatePressedSprite;
        return true;
    }

    public static FtlGate? GetGate(Ship ship)
    {
        if (ship == null)
        {
            throw new ArgumentNullException("ship");
        }
        ship.TryGetSpecialComponent(out FtlGate? gate);
        return gate;
    }

    /// <summary>
    /// Every gate of the simulation, live or in stasis, in the order they were registered.
    /// </summary>
    public static IEnumerable<MetaFtlGate> GetGates(SimRoot sim)
    {
        if (sim == null)
        {
            throw new ArgumentNullException("sim");
        }
        if (s_simGates.TryGetValue(sim, out var value))
        {
            return value;
        }
        return Enumerable.Empty<MetaFtlGate>();
    }

    public static void RegisterStasisGate(SimRoot sim, StasisFtlGate stasisGate)
    {
        if (sim == null)
        {
            throw new ArgumentNullException("sim");
        }
        if (stasisGate == null)
        {
            throw new ArgumentNullException("stasisGate");
        }
        s_simGates.GetValue(sim, (SimRoot _) => new List<MetaFtlGate>()).Add(stasisGate);
    }

    public static void UnregisterStasisGate(SimRoot sim, StasisFtlGate stasisGate)
    {
        if (sim == null)
        {
            throw new ArgumentNullException("sim");
        }
        if (stasisGate == null)
        {
            throw new ArgumentNullException("stasisGate");
        }
        // Removing an unregistered stasis gate is treated as a pairing error, not ignored.
        if (!s_simGates.TryGetValue(sim, out var value) || !value.Remove(stasisGate))
        {
            throw new InvalidOperationException("StasisFtlGate wasn't registered to a SimRoot.");
        }
    }

    protected sealed override void OnComponentActivated2()
    {
        s_simGates.GetValue(Sim, (SimRoot _) => new List<MetaFtlGate>()).Add(this);
        if (Game is GameRoot game)
        {
            ((IMapNodeManagerMembers)game.Map.Nodes).OnFtlGateAdded(this);
        }
    }

    protected sealed override void OnComponentDeactivated2()
    {
        if (!s_simGates.TryGetValue(Sim, out var value) || !value.Remove(this))
        {
            throw new InvalidOperationException("FtlGate wasn't registered to a SimRoot.");
        }
        if (Game is GameRoot game)
        {
            ((IMapNodeManagerMembers)game.Map.Nodes).OnFtlGateRemoved(this);
        }
    }
}
