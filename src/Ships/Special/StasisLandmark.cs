/*
 * Represents a landmark held by a stasis spawner as an on-screen and minimap indicator that the
 * player can click, focus on and choose as an FTL jump target. Two weak tables map each spawner to
 * its landmark and each sim to its landmarks. OnComponentActivated2 fills both tables and
 * OnComponentDeactivated2 empties them, and subclasses hook in through OnComponentActivated3 after
 * registration and OnComponentDeactivated3 after removal. Display depends on discovery and FTL
 * state: undiscovered landmarks are hidden, and while the FTL jump selection is active, valid
 * destinations pulse, sort to int.MaxValue and show the fuel cost of the jump.
 */
using Garvetix.Game;
using Garvetix.Game.SelectionStates;
using Garvetix.GalaxyMap;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Scene2D;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Garvetix.Ships.Special;

using SerializeAttribute = Halfling.Serialization.SerializeAttribute;

[ReflectiveSerialization(Explicit = true)]
internal class StasisLandmark : ObjectIndicatorSource, IFocusTarget
{
    private readonly ITextProvider _name;

    /// <summary>
    /// When set, these icons replace the default ones, and they also shrink the indicator and drive
    /// its rotation.
    /// </summary>
    private readonly StasisLandmarkIcons? _customIcons;

    /// <summary>
    /// Weak keys let spawners and sims be collected without unregistering. Each spawner maps to at
    /// most one landmark.
    /// </summary>
    private static readonly ConditionalWeakTable<StasisSpawner, StasisLandmark> s_spawnerLandmarks = new ConditionalWeakTable<StasisSpawner, StasisLandmark>();

    private static readonly ConditionalWeakTable<SimRoot, List<StasisLandmark>> s_simLandmarks = new ConditionalWeakTable<SimRoot, List<StasisLandmark>>();

    public StasisSpawner StasisSpawner { get; }

    [Serialize(Optional = true)]
    public bool IsFtlPoint { get; set; }

    public bool IsUsableFtlPointForLocalPlayer => IsUsableFtlPointFor(base.Game.LocalPlayerIndex);

    [Serialize(Optional = true)]
    public bool IsDiscovered { get; set; }

    public override bool SuppressFutureAutoSlow => false;

    /// <summary>
    /// For example, a base size of 32 with a glow scale of 2 gives 16.
    /// </summary>
    public override float UISize
    {
        get
        {
            float uISize = base.UISize;
            if (_customIcons != null)
            {
                uISize /= GameApp.Rules.Game.GameGui.ObjectIndicators.ShipIconGlowShipScale;
            }
            return uISize;
        }
    }

    public override bool IsEnemy => Sim.Mode.AreEnemies(StasisSpawner.ObjectAllegiance, base.Game.LocalPlayerIndex);

    /// <summary>
    /// A usable FTL point takes the FTL colour before allegiance is checked. Otherwise the neutral
    /// or enemy colour comes from settings.
    /// </summary>
    public override Color Color
    {
        get
        {
            if (IsUsableFtlPointForLocalPlayer)
            {
                return base.Game.Gui.Rules.FtlPointColor;
            }
            bool areEnemies = Sim.Mode.AreEnemies(StasisSpawner.ObjectAllegiance, base.Game.LocalPlayerIndex);
            if (!areEnemies)
            {
                return Settings.GetCurrentNeutralColor();
            }
            return Settings.GetCurrentEnemyColor();
        }
    }

    public override Direction IconRotation
    {
        get
        {
            if (_customIcons == null)
            {
                return base.IconRotation;
            }
            // Subtracts the custom icons' flight direction and the camera rotation from the
            // spawner's direction.
            return StasisSpawner.Direction - (float)_customIcons.FlightDirection - (float)Sim.Camera.WorldRotation;
        }
    }

    public override Color TextColor
    {
        // Keeps hue, saturation and alpha but forces value to 1, so a half-bright colour is shown
        // at full brightness.
        get
        {
            Color.ToHSVA(out var hue, out var saturation, out var _, out var alpha);
            return Color.FromHSVA(hue, saturation, 1f, alpha);
        }
    }

    public override int Sort
    {
        get
        {
            if (((base.Game?.Gui.GetSelectionState()) is LocalFtlJumpState) && IsValidFtlDestinationForLocalPlayer())
            {
                return int.MaxValue;
            }
            return 1;
        }
    }

    public override bool ShowPulse
    {
        get
        {
            if ((base.Game.Gui.GetSelectionState()) is LocalFtlJumpState)
            {
                return IsValidFtlDestinationForLocalPlayer();
            }
            return false;
        }
    }

    public override bool ShowOnMinimap => IsDiscovered;

    public override float? MinimapRadius => null;

    public override bool HasDefaultIcon => true;

    public override bool HasCustomIcon => true;

    public override ISprite MinimapSprite => GameApp.Rules.Game.GameGui.Minimap.NeutralPipSprite;

    public override Ships.Commands.CommandContext CommandContext => new CommandContext.StasisLandmarkContext(this);

    /// <summary>
    /// Focus uses the landmark's world location and treats the landmark as stationary.
    /// </summary>
    Vector2 IFocusTarget.WorldCenter => WorldLocation;

    Vector2 IFocusTarget.WorldVelocity => Vector2.Zero;

    bool IFocusTarget.IsSignificant => true;

    public StasisLandmark(StasisSpawner ss, ITextProvider name, StasisLandmarkIcons? icons, bool isFtlPoint)
    {
        if (ss == null)
        {
            throw new ArgumentNullException("ss");
        }
        StasisSpawner = ss;
        _name = name;
        _customIcons = icons;
        IsFtlPoint = isFtlPoint;
    }

    /// <summary>
    /// Never allows display off screen.
    /// </summary>
    public override bool ShouldShow(bool isCenterOnScreen, out bool allowOffScreen)
    {
        allowOffScreen = false;
        return IsDiscovered;
    }

    public override void GetIcons(out ISprite? normal, out ISprite? highlighted, out ISprite? pressed)
    {
        if (_customIcons != null)
        {
            normal = _customIcons.Normal;
            highlighted = _customIcons.Highlighted;
            pressed = _customIcons.Pressed;
            return;
        }
        ObjectIndicatorRules objectIndicators = GameApp.Rules.Game.GameGui.ObjectIndicators;
        // Without custom icons, FTL points and other landmarks get different default sprite sets.
        if (IsFtlPoint)
        {
            normal = objectIndicators.FtlPointNormalSprite;
            highlighted = objectIndicators.FtlPointHighlightedSprite;
            pressed = objectIndicators.FtlPointPressedSprite;
        }
        else
        {
            normal = objectIndicators.NeutralShipDotNormalSprite;
            highlighted = objectIndicators.NeutralShipDotHighlightedSprite;
            pressed = objectIndicators.NeutralShipDotPressedSprite;
        }
    }

    public override string GetNonMouseoverText()
    {
        if (base.Game.Gui.GetSelectionState() is LocalFtlJumpState localFtlJumpState && IsValidFtlDestinationForLocalPlayer())
        {
            // Sums the fuel the jumping ships need to reach this landmark's location and passes
            // the unknown-costs flag on to the text formatter.
            int jumpFtlFuelCost = Sim.GetTotalFtlJumpFuelCost(localFtlJumpState.GetJumpingShips(), base.WorldLocation, out var hasUnknownCosts);
            return Extensions.ToXmlFuelCostString(jumpFtlFuelCost, hasUnknownCosts);
        }
        return base.GetNonMouseoverText();
    }

    public override void OnClicked()
    {
        // Whether the selection is appended follows the AppendSelection input; OnFocusClicked
        // makes the same call with false in that position.
        Sim.Camera.ViewController.FocusOn(this, Inputs.Game.AppendSelection, true, false, false, false, false, true, true);
    }

    public override void OnFocusClicked()
    {
        Sim.Camera.ViewController.FocusOn(this, false, true, false, false, false, false, true, true);
    }

    public bool IsUsableFtlPointFor(int playerIndex)
    {
        // All three conditions must hold: the landmark is flagged as an FTL point, it is on the
        // radar of the player's team (a null result counts as no), and it is not hostile to that
        // player.
        return IsFtlPoint && Sim.Mode.IsLandmarkOnRadarOfTeam(IsDiscovered, Sim.Mode.GetTeamFromPlayerIndex(playerIndex)) == true && !Sim.Mode.AreEnemies(StasisSpawner.ObjectAllegiance, playerIndex);
    }

    bool IFocusTarget.ExistsInScene(SceneRoot scene)
    {
        // The landmark exists only in the sim it belongs to.
        return Sim == scene;
    }

    public static StasisLandmark? GetLandmark(StasisSpawner spawner)
    {
        if (spawner == null)
        {
            throw new ArgumentNullException("spawner");
        }
        // Null for a spawner with no active landmark.
        s_spawnerLandmarks.TryGetValue(spawner, out var value);
        return value;
    }

    /// <summary>
    /// Returns the live list or a lazy filter over it. A sim with no entry gives an empty sequence.
    /// </summary>
    public static IEnumerable<StasisLandmark> GetLandmarks(SimRoot sim, Func<StasisLandmark, bool>? condition = null)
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
        return Enumerable.Empty<StasisLandmark>();
    }

    protected sealed override void OnComponentActivated2()
    {
        // ConditionalWeakTable.Add throws if the spawner already has a landmark, so a spawner can
        // carry only one active landmark.
        s_spawnerLandmarks.Add(StasisSpawner, this);
        s_simLandmarks.GetValue(base.Sim, (SimRoot _) => new List<StasisLandmark>()).Add(this);
        OnComponentActivated3();
    }

    protected virtual void OnComponentActivated3()
    {
    }

    protected sealed override void OnComponentDeactivated2()
    {
        // Throws if the landmark is not in the sim's list, so deactivation must follow activation.
        if (!s_simLandmarks.TryGetValue(base.Sim, out var value) || !value.Remove(this))
        {
            throw new Exception("StasisLandmark not registered with SimRoot.");
        }
        s_spawnerLandmarks.Remove(StasisSpawner);
        // If the sim already holds a ship under the spawner's reserved ID, move commands for that
        // ID are handed to the ship before the landmark goes away.
        Ship ship = base.Sim.Ships[StasisSpawner.ReservedObjectID];
        if (ship != null)
        {
            MoveCommand.ReplaceMoveCommandsWith(StasisSpawner.ReservedObjectID, ship);
        }
        OnComponentDeactivated3();
    }

    protected virtual void OnComponentDeactivated3()
    {
    }

    /// <summary>
    /// Also requires at least one selected ship that can take commands to have FTL drives.
    /// </summary>
    protected virtual bool IsValidFtlDestinationForLocalPlayer()
    {
        if (!IsUsableFtlPointForLocalPlayer)
        {
            return false;
        }
        return base.Sim.PlayerInput.SelectedCommandExecutableShips.Any((Ship s) => s.Ftl.HasFtlDrives);
    }
}
