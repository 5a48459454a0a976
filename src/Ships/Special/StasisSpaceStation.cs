/*
 * Represents a space station while its spawner is in stasis and keeps only the operating flag.
 * Activation adds it to SpaceStation's shared per-sim station list and to the sim's avoidable
 * doodads. Deactivation removes it from both in the reverse order.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.SelectionStates;
using Garvetix.Localization;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Special;

using SerializeAttribute = Halfling.Serialization.SerializeAttribute;

[ReflectiveSerialization(Explicit = true)]
internal class StasisSpaceStation : StasisLandmark, IAvoidableDoodad
{
    [Serialize(Optional = true)]
    public bool IsOperating { get; set; }

    public override Color Color
    {
        get
        {
            // Unlike the base class, this uses the FTL colour only during the FTL jump selection,
            // and gives friendly or neutral stations the station colour.
            if ((base.Game.Gui.GetSelectionState()) is LocalFtlJumpState && IsValidFtlDestinationForLocalPlayer())
            {
                return base.Game.Gui.Rules.FtlPointColor;
            }
            bool areEnemies = Sim.Mode.AreEnemies(StasisSpawner.ObjectAllegiance, base.Game.LocalPlayerIndex);
            if (!areEnemies)
            {
                return GameApp.Rules.Game.GameGui.ObjectIndicators.SpaceStationColor;
            }
            return Settings.GetCurrentEnemyColor();
        }
    }

    public StasisSpaceStation(StasisSpawner ss, ITextProvider name, StasisLandmarkIcons icons, bool isFtlPoint)
        : base(ss, name, icons, isFtlPoint)
    {
    }

    /// <summary>
    /// The avoidance circle is centred on the spawner's location with the avoidance distance as its
    /// radius, and the station reports zero velocity.
    /// </summary>
    Circle IAvoidableDoodad.WorldCircle => new Circle(StasisSpawner.Location, GameApp.Rules.CareerMode.AIStationAvoidanceDistance);

    float IAvoidableDoodad.Mass => float.PositiveInfinity;

    Vector2 IAvoidableDoodad.LinearVelocity => Vector2.Zero;

    bool IAvoidableDoodad.MatchesTags(HashSet<ID<IAvoidableDoodad>> tags)
    {
        return tags.Overlaps(GameApp.Rules.CareerMode.AIStationAvoidanceTags);
    }

    /// <summary>
    /// Returns null when the spawner has no landmark, when its landmark is not a station, or when
    /// onlyOperating is set and the station is idle.
    /// </summary>
    public static StasisSpaceStation? GetStation(StasisSpawner spawner, bool onlyOperating)
    {
        if (spawner == null)
        {
            throw new ArgumentNullException("spawner");
        }
        if (!(StasisLandmark.GetLandmark(spawner) is StasisSpaceStation stasisSpaceStation))
        {
            return null;
        }
        if (onlyOperating && !stasisSpaceStation.IsOperating)
        {
            return null;
        }
        return stasisSpaceStation;
    }

    protected sealed override void OnComponentActivated3()
    {
        SpaceStation.RegisterStasisStation(Sim, this);
        Sim.Doodads.AddAvoidableDoodad(this);
    }

    protected sealed override void OnComponentDeactivated3()
    {
        Sim.Doodads.RemoveAvoidableDoodad(this);
        SpaceStation.UnregisterStasisStation(Sim, this);
    }
}
