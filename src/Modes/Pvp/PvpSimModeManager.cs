/*
 * Runs the simulation-side rules of a player-versus-player match: it spawns each non-observer
 * player's ships from serialized ship data, positions them and generates asteroids around them.
 * When a perimeter distance is set, it derives a circular boundary centered at the origin, damages
 * ships outside it each fixed tick, confines AI movement and targeting to it, and draws it in the
 * world and on the minimap. With a shrinking perimeter the radius scales with the fraction of time
 * remaining, computed exactly for logic and interpolated for drawing. Subclasses supply the rules
 * and can override spawning, camera framing and extra spawn tags.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Network;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garvetix.Modes.Pvp;

[ReflectiveSerializationAttribute(Explicit = true)]
internal abstract partial class PvpSimModeManager : SimModeManager
{
    protected abstract PvpModeRules GetPvpModeRules();

    /// <summary>
    /// Calls GetPvpModeRules on every access; nothing is cached here.
    /// </summary>
    public PvpModeRules Rules => GetPvpModeRules();

    /// <summary>
    /// Null means the match has no boundary, and the perimeter checks below then do nothing. Set
    /// only by InitSimRoot and serialized, so a loaded game keeps the same boundary.
    /// </summary>
    [Serialize]
    public Circle? InitialPerimeter { get; protected set; }

    /// <summary>
    /// Created in the pre-input callback from OnSimStarting and released in Dispose; it also serves
    /// as the flag that the perimeter is being drawn.
    /// </summary>
    private CircleRenderer _perimeterRenderer;

    /// <summary>
    /// Holds the fraction of time remaining, pushed each fixed tick by UpdatePerimeterCircle and
    /// interpolated between ticks when drawing.
    /// </summary>
    protected Interpolated<float> _circleRadiusFactor;

    public GameRoot Game => base.Game;

    public PvpGameModeManager GameMode => (PvpGameModeManager)Game.Mode;

    public PvpInit Init => GameMode.Init;

    /// <summary>
    /// Null when there is no time limit; otherwise TotalTime minus logical time, clamped at zero,
    /// so 650 s into a 600 s match gives zero rather than a negative value.
    /// </summary>
    public override Time? TimeRemaining => (Init.TimeLimit <= Time.Zero) ? null : (Time)Mathx.Max((float)(Init.TotalTime - Sim.LogicalTime), 0f);

    protected abstract string GetKeyStringGroup();

    protected PvpSimModeManager(SimRoot sim)
        : base(sim)
    {
    }

    /// <summary>
    /// Takes the SimRoot from the enclosing serialization operation, then opens a nested operation
    /// that registers this manager so objects read by ReflectiveRead can reach it.
    /// </summary>
    [GenericConstructor]
    protected PvpSimModeManager(GenericSerialReader reader)
        : base(SerialState.CurrentOperation.GetCustomObject<SimRoot>())
    {
        using SerialState state = SerialState.BeginOperation(null);
        // Must precede ReflectiveRead, or nested objects would not find their manager.
        state.SetCustomObject<SimModeManager>(this);
        reader.ReflectiveRead(this);
    }

    public override void Dispose()
    {
        _perimeterRenderer?.Dispose();
        _perimeterRenderer = null;
    }

    /// <summary>
    /// Ships are collected without being added so PositionStartingShips can arrange them first;
    /// they are then added, the perimeter is sized from them, and asteroids are generated around
    /// them.
    /// </summary>
    public override void InitSimRoot()
    {
        // Sets both the multiplayer clock value and the local clock factor from the same game
        // speed.
        Sim.ClockScale = new MPValue<float>(Init.GameSpeed);
        Sim.Clock.ScaleFactor = Init.GameSpeed;
        List<Ship> ships = new List<Ship>();
        for (int i = 0; i < Init.MPPlayers.Count; i++)
        {
            if (!Init.MPPlayers[i].IsObserver)
            {
                // Passes the loop index as the player index, so spawned ships keep the index their
                // Init entry has; observers spawn nothing.
                SpawnPlayer(i, setControlGroups: true, addToSim: false, ships);
            }
        }
        PositionStartingShips(ships);
        foreach (Ship ship in ships)
        {
            Sim.Ships.Add(ship, giveDefaultCommand: true);
        }
        if (Init.PerimeterDistance > 0f)
        {
            float perimeterRadius = 0f;
            // Runs after the ships are added, because GetPerimeterDistanceObjects reads Sim.Ships.
            // The radius is the farthest reach of any object from the origin plus
            // PerimeterDistance: a ship at (300, 400) with radius 50 reaches 550, and a distance
            // of 1000 makes 1550.
            foreach (Circle perimeterDistanceObject in GetPerimeterDistanceObjects())
            {
                Circle circle = perimeterDistanceObject;
                perimeterRadius = Mathx.Max(circle.Center.DistanceTo(in Circle.Zero) + circle.Radius, perimeterRadius);
            }
            perimeterRadius += Init.PerimeterDistance;
            InitialPerimeter = new Circle(in Vector2.Zero, perimeterRadius);
        }
        // The "player" tag maps to each starting ship's deterministic bounding circle; subclasses
        // add tags through GetExtraTagLocs before the generator receives them together with the
        // perimeter radius, or zero when there is none.
        Dictionary<ID<SimObjectSpawner>, List<Circle>> tagLocs = new Dictionary<ID<SimObjectSpawner>, List<Circle>>();
        List<Circle> playerCircles = new List<Circle>();
        tagLocs.Add(new ID<SimObjectSpawner>("player"), playerCircles);
        foreach (Ship ship in ships)
        {
            playerCircles.Add(ship.DetWorldBoundingCircle);
        }
        GetExtraTagLocs(tagLocs);
        Rules.AsteroidDensities[Init.AsteroidDensityIndex].Generator.Generate(Sim, Sim.Rand, loadInstantly: true, default(Vector2), InitialPerimeter?.Radius ?? 0f, tagLocs);
    }

    public override void OnSimStarting(bool loaded)
    {
        // The work is deferred to a one-time pre-input callback; the camera is framed only for a
        // fresh game, so a loaded game keeps its view.
        Sim.AddOneTimePreInputCallback(delegate
        {
            if (InitialPerimeter.HasValue)
            {
                _perimeterRenderer = new CircleRenderer(Rules.PerimeterCircle);
                _perimeterRenderer.InnerRadius = InitialPerimeter.Value.Radius;
                Rect uVRect = _perimeterRenderer.UVRect;
                // Scales the texture width so the pattern repeats around the circumference: width
                // 1, radius 1000 and thickness 50 give 2π·1000/50 ≈ 125.7, rounded up to 126.
                uVRect.Width = Mathx.Ceiling(uVRect.Width * 2f * 3.1415927f * InitialPerimeter.Value.Radius / _perimeterRenderer.Thickness);
                _perimeterRenderer.UVRect = uVRect;
                Sim.Overlays.DrawingCustomOverlays += OnDrawPerimeter;
            }
            if (!loaded)
            {
                InitializeCamera();
            }
        });
    }

    public override bool CanAttack(int sourcePlayer, int targetPlayer)
    {
        // A player may always attack its own ships; any other target is allowed only if
        // operational damage could be dealt without explicit targeting.
        return sourcePlayer == targetPlayer || CanDamage(sourcePlayer, targetPlayer, HealthType.Operational, false, false);
    }

    public override bool CanDamage(int sourcePlayer, int targetPlayer, HealthType? healthType, bool isExplicitlyTargeted, bool isSameShip)
    {
        // With friendly fire on, any health type other than structural, including a null one, may
        // be damaged; otherwise the base rules decide.
        if (Init.FriendlyFire && healthType != HealthType.Structural)
        {
            return true;
        }
        return base.CanDamage(sourcePlayer, targetPlayer, healthType, isExplicitlyTargeted, isSameShip);
    }

    public override bool TeamHasUnlimitedSight(int team)
    {
        // Fog of war lifts for everyone once the battle has ended, and observers never have it.
        return !Init.FogOfWar || GameMode.IsBattleEnded || team == MPConfig.ObserverTeam;
    }

    public override bool TeamHasUnlimitedRadar(int team)
    {
        return true;
    }

    public override int GetShipSaleRefund(int baseCost, bool isPlayer)
    {
        // The cast truncates toward zero: a base cost of 999 at a 0.5 refund gives 499.
        return (int)((float)baseCost * Rules.ShipSaleRefund);
    }

    public override bool IsShipSignificant(Ship ship)
    {
        // A special significance provider overrides the default, which is a player-owned ship
        // (index zero or above) with command parts.
        return ship.SpecialSignificanceProvider?.IsSignificant ?? (ship.Metadata.PlayerIndex >= 0 && ship.Commands.HasCommandParts);
    }

    public override int GetAllegianceForReducedShip(Ship ship, Ship originalShip, out int? updateCrewAllegiance)
    {
        updateCrewAllegiance = null;
        // A ship with no assigned crew, or one with no command parts whose weapons are all
        // defensive-only (true also when it has no weapons), gets owner -3, the same value
        // OnPlayerForfeited assigns.
        if (ship.Crew.Assigned.Count == 0 || (!ship.Commands.HasCommandParts && ship.Weapons.All((Weapon w) => w.Rules.IsDefensiveOnly)))
        {
            return -3;
        }
        return ship.Metadata.PlayerIndex;
    }

    public override float GetNuggetDropChance(ResourceRules rr, NuggetDropSource dropSource, float salvageFraction, bool isPlayer, Ship sourceShip)
    {
        // Full chance with resource drops; otherwise, with ship construction, the base chance
        // scales by salvageFraction, so 0.4 at a salvage fraction of 0.5 gives 0.2; with neither,
        // nothing drops.
        if (Init.ResourceDrops)
        {
            return base.GetNuggetDropChance(rr, dropSource, salvageFraction, isPlayer, sourceShip);
        }
        if (Init.ShipConstruction)
        {
            return Mathx.Lerp(0f, base.GetNuggetDropChance(rr, dropSource, salvageFraction, isPlayer, sourceShip), salvageFraction);
        }
        return 0f;
    }

    public override void FixedUpdate()
    {
        // Runs before the null check, so the interpolated factor advances even without a
        // perimeter.
        UpdatePerimeterCircle();
        if (!InitialPerimeter.HasValue)
        {
            return;
        }
        Circle curPerimeter = GetPerimeterCircle(deterministic: true);
        foreach (Ship ship in Sim.Ships)
        {
            if (!ship.Rules.ImmuneToEnvDamage && !curPerimeter.Contains(ship.DetWorldBoundingCircle))
            {
                float distanceOutside = ship.DetWorldCenter.DistanceTo(in curPerimeter);
                // Damage grows linearly with distance: a base fraction of 0.01 plus 0.001 per
                // unit, for a ship 50 units out, gives 0.06 per tick.
                float fractionPerTick = Rules.PerimeterDamageFractionPerTick + Rules.PerimeterDamageFractionPerTickPerDistance * distanceOutside;
                // Makes the ship's own player the source of the damage for the duration of the
                // call.
                using (Sim.PushCurrentActionSourcePlayer(ship.Metadata.PlayerIndex))
                {
                    // Only parts whose physical center lies outside the circle can take damage, so
                    // a ship straddling the edge loses only its outer parts.
                    ship.ApplyContinuousDamage(Rules.PerimeterDamageChancePerTick, fractionPerTick, Rules.PerimeterDamageMediaEffects, (Part part) => !curPerimeter.Contains(part.Ship.DetTransformShapeToWorld(part.LocalPhysicalCenter)));
                }
            }
        }
    }

    public virtual void UpdatePerimeterCircle()
    {
        if (Init.ShrinkingPerimeter && TimeRemaining.HasValue)
        {
            // 150 s remaining of 600 s gives 0.25, the same ratio GetPerimeterCircle applies in
            // deterministic mode.
            _circleRadiusFactor.Update(TimeRemaining.Value / Init.TotalTime);
        }
    }

    public override void ClampAIDestination(Ship ship, ref Vector2 avoidanceLoc)
    {
        if (InitialPerimeter.HasValue)
        {
            Circle perimeterCircle = GetPerimeterCircle(deterministic: true);
            float shipRadius = ship?.WorldBoundingRadius ?? 0f;
            // Shrinks the allowed area by the ship's diameter, clamped at zero: radius 1000 with a
            // ship radius of 40 leaves 920. A null ship uses zero.
            perimeterCircle.Radius = Mathx.Max(perimeterCircle.Radius - shipRadius * 2f, 0f);
            avoidanceLoc = perimeterCircle.ClampPoint(in avoidanceLoc);
        }
    }

    public override bool AllowAIToAttack(Ship sourceShip, Ship targetShip)
    {
        if (InitialPerimeter.HasValue)
        {
            Circle perimeterCircle = GetPerimeterCircle(deterministic: true);
            // The AI may not target a ship whose bounding circle lies wholly outside the current
            // perimeter.
            if (!perimeterCircle.IntersectsWith(targetShip.DetWorldBoundingCircle))
            {
                return false;
            }
        }
        return true;
    }

    public override IEnumerable<RotRect> GetMinimapViewRects(Direction minimapRot)
    {
        if (InitialPerimeter.HasValue)
        {
            // Uses the interpolated radius, as this only affects display.
            yield return GetPerimeterCircle(deterministic: false).BoundingRect.RotateAroundCenter(minimapRot);
        }
    }

    public override void DrawMinimapObjects(float pixelScale)
    {
        if (_perimeterRenderer != null)
        {
            Circle perimeterCircle = GetPerimeterCircle(deterministic: false);
            _perimeterRenderer.InnerRadius = perimeterCircle.Radius;
            float thickness = _perimeterRenderer.Thickness;
            // Scales the thickness for the minimap and restores it afterwards, because the same
            // renderer also draws the world perimeter.
            _perimeterRenderer.Thickness *= pixelScale;
            _perimeterRenderer.Draw(App.Graphics, perimeterCircle.Center, Color.White);
            _perimeterRenderer.Thickness = thickness;
        }
    }

    public override string GetShipMouseOverText(Ship ship, Color? overrideColor = null)
    {
        string playerName = GameMode.GetPlayerName(ship.Metadata.PlayerIndex);
        if (playerName != null)
        {
            // Escapes the player name for XML and wraps it in nostyle so it shows as plain text
            // under the base text.
            return base.GetShipMouseOverText(ship, overrideColor) + "\n<nostyle>" + playerName.EscapeForXml() + "</nostyle>";
        }
        return base.GetShipMouseOverText(ship, overrideColor);
    }

    public int CalculateTeamValue(int team)
    {
        int totalValue = 0;
        foreach (Ship ship in Sim.Ships.AllShips)
        {
            int shipTeam = Game.GetPlayerState(ship.Metadata.PlayerIndex, false).Team;
            // A ship with no Sim is counted regardless of significance; one in a sim counts only
            // if significant.
            if (shipTeam == team && (ship.Sim == null || ship.IsSignificant))
            {
                totalValue += ship.TotalPhysicalValue;
            }
        }
        return totalValue;
    }

    public int CalculatePlayerValue(int playerIndex)
    {
        int totalValue = 0;
        foreach (Ship ship in Sim.Ships.AllShips)
        {
            if (ship.Metadata.PlayerIndex == playerIndex && (ship.Sim == null || ship.IsSignificant))
            {
                totalValue += ship.TotalPhysicalValue;
            }
        }
        return totalValue;
    }

    /// <summary>
    /// Deletes every assigned crew member and sets each of the player's ships to owner -3.
    /// </summary>
    public virtual void OnPlayerForfeited(int playerIndex)
    {
        foreach (Ship item in Sim.Ships.AllShips.Where((Ship s) => s.Metadata.PlayerIndex == playerIndex))
        {
            item.Crew.DeleteAllAssigned();
            item.Metadata.PlayerIndex = -3;
        }
    }

    public override void OnPlayerLeft(int playerIndex, MessengerID playerID)
    {
        base.OnPlayerLeft(playerIndex, playerID);
        // Observers leave without forfeiting, since they own no ships.
        if (Game.GetPlayerState(playerIndex, true).Team != MPConfig.ObserverTeam)
        {
            OnPlayerForfeited(playerIndex);
        }
    }

    protected virtual IEnumerable<Circle> GetPerimeterDistanceObjects()
    {
        // Uses the world bounding circle of each ship in the sim; subclasses can supply other
        // objects to size the perimeter.
        foreach (Ship item in Sim.Ships)
        {
            yield return item.WorldBoundingCircle;
        }
    }

    protected virtual void InitializeCamera()
    {
        Rect? rect = null;
        // An observer frames every ship; a player frames and selects only their own. The view is
        // centered on the union of bounding rectangles and left unchanged when there are no ships.
        bool isObserver = Game.LocalPlayerState.Team == MPConfig.ObserverTeam;
        IEnumerable<Ship> framedShips = (isObserver ? Sim.Ships : Sim.Ships.LocalPlayerShips);
        foreach (Ship ship in framedShips)
        {
            if (!isObserver)
            {
                Sim.PlayerInput.SelectShip(ship);
            }
            Rect shipRect = ship.WorldBoundingCircle.BoundingRect;
            rect = ((!rect.HasValue) ? shipRect : Rect.BoundRects(rect.Value, shipRect));
        }
        if (rect.HasValue)
        {
            Sim.Camera.WorldLocation = rect.Value.Center;
            Sim.Camera.ViewController.ZoomToFit(rect.Value.Size);
        }
    }

    protected virtual void SpawnPlayer(int playerIndex, bool setControlGroups, bool addToSim = true, List<Ship> ships = null)
    {
        MPPlayerInit mPPlayerInit = Init.MPPlayers[playerIndex];
        for (int i = 0; i < mPPlayerInit.Ships.Count; i++)
        {
            // A null result is an illegal ship and is skipped, so the list may hold fewer ships
            // than the Init entry.
            Ship item = SpawnShip(mPPlayerInit.PlayerID, playerIndex, i, setControlGroups, addToSim);
            if (item != null)
            {
                ships?.Add(item);
            }
        }
    }

    protected virtual Ship SpawnShip(MessengerID playerID, int playerIndex, int shipIndex, bool setControlGroup, bool addToSim = true)
    {
        Ship ship = LoadSpawnShip(playerIndex, shipIndex);
        // An illegal ship is disposed and null returned, so callers must handle null.
        if (!GameMode.IsShipLegal(playerIndex, shipIndex, ship))
        {
            ship.Dispose();
            return null;
        }
        // Only ship indices 0 to 9 get a control group.
        if (setControlGroup && shipIndex < 10)
        {
            ship.Metadata.AddControlGroupForCommandablePlayers(shipIndex, Init.MPPlayers, GameMode);
        }
        ship.InitializeToMax(fillResources: true, teleportCrew: true);
        MPPlayerInit mPPlayerInit = Init.MPPlayers[playerIndex];
        if (mPPlayerInit.IsAIPlayer)
        {
            ship.AI = new ShipAI(GameApp.Rules.ShipAIs[mPPlayerInit.AIType.Value]);
        }
        if (addToSim)
        {
            Sim.Ships.Add(ship, giveDefaultCommand: true);
        }
        // The FTL jump-in animation waits for the next draw and is skipped if the ship is gone
        // from the sim by then.
        Sim.AddOneTimePreDrawCallback(delegate
        {
            if (ship.ExistsInSim(Sim, true, false))
            {
                ship.Renderer.AnimateFtlJumpIn(ship.TransformRotationToWorld(ship.FlightDirection));
            }
        });
        return ship;
    }

    protected virtual Ship LoadSpawnShip(int playerIndex, int shipIndex)
    {
        MPPlayerInit mPPlayerInit = Init.MPPlayers[playerIndex];
        MPShipInit shipInit = mPPlayerInit.Ships[shipIndex];
        return LoadSpawnShip(playerIndex, shipIndex, shipInit);
    }

    protected Ship LoadSpawnShip(int playerIndex, int shipIndex, MPShipInit shipInit)
    {
        // Any failure while loading or checking legality attaches the raw ship bytes to crash
        // reports as the ship name plus ".ship", then rethrows the original exception.
        if (shipInit == null)
        {
            throw new ArgumentNullException("shipInit");
        }
        using MemoryStream memoryStream = new MemoryStream(shipInit.ShipData);
        try
        {
            // A fixed seed, as the ship's own random source places the crew that SpawnShip teleports
            // aboard before the sim reseeds it: every peer spawns the same ship.
            Ship ship = Ship.Load(memoryStream, shipInit.ShipName, playerIndex, randSeed: 0);
            if (!GameMode.IsShipLegal(playerIndex, shipIndex, ship))
            {
                throw new InvalidOperationException("Player " + GameMode.GetPlayerName(playerIndex) + " tried to spawn an illegal ship.");
            }
            return ship;
        }
        catch
        {
            ErrorReporter.AttachFilesOnCrash.Add((shipInit.ShipData, shipInit.ShipName + ".ship"));
            throw;
        }
    }

    /// <summary>
    /// Measures to each ship's bounding circle, not its center; returns null when no ship matches,
    /// and on a tie keeps the first found because the comparison is strict.
    /// </summary>
    protected Ship GetClosestShip(Vector2 loc, Predicate<Ship> condition = null)
    {
        Ship result = null;
        float closestDistance = float.MaxValue;
        foreach (Ship ship in Sim.Ships)
        {
            if (condition == null || condition(ship))
            {
                float distance = ship.DetWorldBoundingCircle.DistanceTo(in loc);
                if (distance < closestDistance)
                {
                    result = ship;
                    closestDistance = distance;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Hook for subclasses to add spawn tags; the default adds nothing.
    /// </summary>
    protected virtual void GetExtraTagLocs(Dictionary<ID<SimObjectSpawner>, List<Circle>> extraTagLocs)
    {
    }

    /// <summary>
    /// Requires InitialPerimeter to be set. Deterministic mode uses the exact time ratio for logic;
    /// otherwise the factor is interpolated at the fixed updater's fraction so drawing shrinks
    /// smoothly between ticks.
    /// </summary>
    protected virtual Circle GetPerimeterCircle(bool deterministic)
    {
        Circle result = InitialPerimeter.Value;
        if (Init.ShrinkingPerimeter && TimeRemaining.HasValue)
        {
            if (deterministic)
            {
                result.Radius *= TimeRemaining.Value / Init.TotalTime;
            }
            else
            {
                result.Radius *= _circleRadiusFactor.Lerp(Sim.FixedUpdater.TValue);
            }
        }
        return result;
    }

    private void OnDrawPerimeter(object sender, EventArgs e)
    {
        Circle perimeterCircle = GetPerimeterCircle(deterministic: false);
        // Skips drawing when the whole view lies inside the circle; otherwise the thickness is
        // scaled by the camera scale raised to the zoom exponent, then restored.
        if (!perimeterCircle.Contains(Sim.WorldViewRect))
        {
            _perimeterRenderer.InnerRadius = perimeterCircle.Radius;
            float thickness = _perimeterRenderer.Thickness;
            _perimeterRenderer.Thickness *= Mathx.Pow(Sim.Camera.WorldUniformScale, Rules.PerimeterCircleThicknessZoomExponent);
            _perimeterRenderer.Draw(App.Graphics, perimeterCircle.Center, Color.White);
            _perimeterRenderer.Thickness = thickness;
        }
    }
}
