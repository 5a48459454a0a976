using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Special;

using SerializeAttribute = Halfling.Serialization.SerializeAttribute;

/// <summary>
/// Marks a live ship as a landmark: a place on the map that stays hidden until a player's ships
/// first see it, that may serve as an FTL point, and whose indicator replaces the ship's own.
/// Each simulation keeps a list of its landmarks; StasisLandmark is the form held in stasis.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Landmark")]
internal class Landmark : SpecialShipComponent, ISpecialShipIndicator, ISpecialSightProvider
{
    /// <summary>
    /// Keyed weakly by SimRoot so a discarded simulation drops its list without explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<SimRoot, List<Landmark>> s_simLandmarks = new ConditionalWeakTable<SimRoot, List<Landmark>>();

    /// <summary>
    /// The doodad rules the landmark was spawned from; default for landmarks made without rules
    /// (generated stations and landmarks).
    /// </summary>
    [Serialize(Optional = true)]
    public ID<DoodadRules> DoodadRulesID { get; private set; }

    [Serialize(Optional = true)]
    public bool IsDiscovered { get; set; }

    /// <summary>
    /// Read from the LandmarkDoodadRules the landmark was spawned from; false without rules.
    /// </summary>
    public bool IsFtlPoint => GameApp.Rules.TryGetDoodadRules(DoodadRulesID, out var rules) && rules is LandmarkDoodadRules landmarkRules && landmarkRules.IsFtlPoint;

    /// <summary>
    /// Null rather than false, leaving the choice to the ship's own indicator.
    /// </summary>
    public virtual bool? ShowGhost => null;

    /// <summary>
    /// Null keeps the game mode's colour for the ship.
    /// </summary>
    public virtual Color? IndicatorColor => null;

    public Landmark(ID<DoodadRules> doodadRulesID)
    {
        DoodadRulesID = doodadRulesID;
    }

    [GenericConstructor]
    public Landmark(GenericSerialReader reader)
        : base(reader)
    {
    }

    /// <summary>
    /// Usable only if it is an FTL point, on the player's team radar, and not held by an enemy of
    /// the player; the same rule as StasisLandmark.
    /// </summary>
    public bool IsUsableFtlPointFor(int playerIndex)
    {
        return IsFtlPoint && Sim.Mode.IsLandmarkOnRadarOfTeam(IsDiscovered, Sim.Mode.GetTeamFromPlayerIndex(playerIndex)) == true && !Ship.IsEnemiesWith(playerIndex);
    }

    public static Landmark? GetLandmark(Ship ship)
    {
        if (ship == null)
        {
            throw new ArgumentNullException("ship");
        }
        ship.TryGetSpecialComponent(out Landmark? landmark);
        return landmark;
    }

    public static IEnumerable<Landmark> GetLandmarks(SimRoot sim, Func<Landmark, bool>? condition = null)
    {
        if (sim == null)
        {
            throw new ArgumentNullException("sim");
        }
        if (s_simLandmarks.TryGetValue(sim, out var value))
        {
            if (condition != null)
            {
                return value.Where(condition);
            }
            return value;
        }
        return Enumerable.Empty<Landmark>();
    }

    protected sealed override void OnComponentActivated()
    {
        s_simLandmarks.GetValue(Sim, (SimRoot _) => new List<Landmark>()).Add(this);
        Ship.SpecialShipIndicator = this;
        Ship.SpecialSightProvider = this;
        // Subclass hook runs after base registration and so can rely on it.
        OnComponentActivated2();
    }

    protected virtual void OnComponentActivated2()
    {
    }

    protected sealed override void OnComponentDeactivated()
    {
        if (!s_simLandmarks.TryGetValue(Sim, out var value) || !value.Remove(this))
        {
            throw new InvalidOperationException("Landmark not registered with SimRoot.");
        }
        // Another component may have claimed the hooks since; those are left alone.
        if (Ship.SpecialShipIndicator == this)
        {
            Ship.SpecialShipIndicator = null;
        }
        if (Ship.SpecialSightProvider == this)
        {
            Ship.SpecialSightProvider = null;
        }
        OnComponentDeactivated2();
    }

    protected virtual void OnComponentDeactivated2()
    {
    }

    /// <summary>
    /// An undiscovered landmark is discovered once the ships of any human player see it. The check
    /// uses the deterministic sight of every human player, so each peer discovers it on the same
    /// tick.
    /// </summary>
    protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        // The base would switch fixed updating off, which SpaceStation still needs.
        if (!IsDiscovered && Game is GameRoot game && game.HumanPlayersIndexes.Any(p => Ship.IsWithinSightOfTeam(game.GetPlayerState(p, true).Team)))
        {
            IsDiscovered = true;
            game.EventHub.OnLandmarkDiscovered(this);
        }
    }

    #region ISpecialShipIndicator

    /// <summary>
    /// Shown once discovered, whatever the ship's significance or the player's radar; hidden
    /// before.
    /// </summary>
    bool? ISpecialShipIndicator.IsVisible => IsDiscovered;

    bool? ISpecialShipIndicator.AllowOffScreen => false;

    bool? ISpecialShipIndicator.ShowDefaultIcon => null;

    bool ISpecialShipIndicator.HasSpecialIndicator => true;

    float? ISpecialShipIndicator.ShipRadius => null;

    /// <summary>
    /// Sorted as the landmark's stasis form is, so its place among indicators stays when it leaves
    /// stasis.
    /// </summary>
    int? ISpecialShipIndicator.Sort => 1;

    Direction? ISpecialShipIndicator.IconRotation => IconRotation;

    protected virtual Direction? IconRotation => null;

    bool ISpecialShipIndicator.TryGetIcons(out ISprite normal, out ISprite highlighted, out ISprite pressed) => TryGetIcons(out normal, out highlighted, out pressed);

    /// <summary>
    /// An FTL point shows the FTL point sprites, as its stasis form does; any other landmark keeps
    /// the ship's dot.
    /// </summary>
    protected virtual bool TryGetIcons(out ISprite normal, out ISprite highlighted, out ISprite pressed)
    {
        if (!IsFtlPoint)
        {
            normal = null;
            highlighted = null;
            pressed = null;
            return false;
        }
        ObjectIndicatorRules objectIndicators = GameApp.Rules.Game.GameGui.ObjectIndicators;
        normal = objectIndicators.FtlPointNormalSprite;
        highlighted = objectIndicators.FtlPointHighlightedSprite;
        pressed = objectIndicators.FtlPointPressedSprite;
        return true;
    }

    #endregion

    #region ISpecialSightProvider

    bool? ISpecialSightProvider.GivesSightFor(int team) => null;

    bool? ISpecialSightProvider.IsWithinSightOf(int team) => null;

    /// <summary>
    /// The game mode decides whether a landmark shows on a team's radar, from whether it has been
    /// discovered; null keeps the ship's own radar rule.
    /// </summary>
    bool? ISpecialSightProvider.IsWithinRadarOf(int team) => Sim.Mode.IsLandmarkOnRadarOfTeam(IsDiscovered, team);

    bool? ISpecialSightProvider.ShowInterior() => null;

    #endregion
}
