/*
 * Marks a stasis spawner as an FTL gate that leads to another map node, stored by that node's
 * unique ID. Its label is the gate format string filled with the destination's name, it always
 * uses the FTL gate sprites, and its icon is rotated to point toward the destination. Activation
 * and deactivation register and unregister it in FtlGate's per-sim stasis gate list.
 */
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using System;
using Garvetix.GalaxyMap;

namespace Garvetix.Ships.Special;

using SerializeAttribute = Halfling.Serialization.SerializeAttribute;

[ReflectiveSerialization(Explicit = true)]
internal class StasisFtlGate : StasisLandmark
{
    [Serialize]
    public ObjectID DestinationID { get; private set; }

    /// <summary>
    /// Null when there is no game.
    /// </summary>
    public MapNode? DestinationNode => this.Game?.Map.Nodes[DestinationID];

    /// <summary>
    /// True when the first hop on the map path to the confirmed destination is this gate's node;
    /// this also switches on the custom icon.
    /// </summary>
    public bool IsDestinationGate => this.Game?.DestinationMapNode.Confirmed != null && this.Game.Map.Nodes.GetFirstNodeInPathTo(this.Game.DestinationMapNode.Confirmed, true) == DestinationNode;

    /// <summary>
    /// Takes the map direction from the current node to the destination, adds ninety degrees, and
    /// subtracts the camera's world rotation.
    /// </summary>
    public override Direction IconRotation => Sim.MapNode.Location.DirectionTo(DestinationNode.Location) + (float)Angle.Ninety - (float)Sim.Camera.WorldRotation;

    public override bool HasDefaultIcon => true;

    public override bool HasCustomIcon => IsDestinationGate;

    public StasisFtlGate(StasisSpawner ss, bool isFtlPoint, MapNode destNode)
        : base(ss, Strings.KeyStringFmt("Hud/FtlGateFmt", new object[] { destNode.Name }), null, isFtlPoint)
    {
        if (destNode == null)
        {
            throw new ArgumentNullException("destNode");
        }
        DestinationID = destNode.UniqueID;
    }

    public override void GetIcons(out ISprite? normal, out ISprite? highlighted, out ISprite? pressed)
    {
        ObjectIndicatorRules objectIndicators = GameApp.Rules.Game.GameGui.ObjectIndicators;
        normal = objectIndicators.FtlGateNormalSprite;
        highlighted = objectIndicators.FtlGateHighlightedSprite;
        pressed = objectIndicators.FtlGatePressedSprite;
    }

    public static StasisFtlGate? GetGate(StasisSpawner spawner)
    {
        if (spawner == null)
        {
            throw new ArgumentNullException("spawner");
        }
        return StasisLandmark.GetLandmark(spawner) as StasisFtlGate;
    }

    protected sealed override void OnComponentActivated3()
    {
        FtlGate.RegisterStasisGate(Sim, this);
    }

    protected override void OnComponentDeactivated3()
    {
        FtlGate.UnregisterStasisGate(Sim, this);
    }
}
