using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Garvetix.Bullets.Targeting;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Quick;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Ships.Parts.Weapons;

namespace Garvetix.Modes;

/// <summary>
/// Defines gameplay and play mode rules that vary between modes, including single player.
/// </summary>
[SerialBaseType(TypeFieldName = "Class", ValueFieldName = "", Explicit = true)]
[SerialDerivedType(TypeName = "None")]
[ReflectiveSerialization(Explicit = true)]
internal class SimModeManager
    : IDisposable, IGenericSerializable
{
    /// <summary>
    /// Gets the simulation that this mode manager is associated with.
    /// </summary>
    public SimRoot Sim { get; }

    /// <summary>
    /// The overall game state.
    /// </summary>
    public GameRoot? Game => Sim.Game;

    /// <summary>
    /// If non-null, contains the galaxy map screen state.
    /// </summary>
    public MapRoot? Map => Game?.Map;

    /// <summary>
    /// Whether the last part of a ship may be deleted.
    /// </summary>
    public virtual bool AllowLastPartDeletion => false;

    /// <summary>
    /// If mode manager has a time limit for the game, that limit.
    /// </summary>
    public virtual Time? TimeRemaining => null;

    /// <summary>
    /// Whether free building is allowed.
    /// </summary>
    public virtual bool AllowFreeBuild => false;
    /// <summary>
    /// Mappings from message senders to ships that are locked against culling due to a request from the sender.
    /// </summary>
    public Dictionary<MessengerID, Ship> CullLocks { get; } = [];

    /// <summary>
    /// Initializes a new <see cref="SimModeManager" /> associated with the given simulation.
    /// </summary>
    /// <param name="sim">The simulation.</param>
    public SimModeManager(SimRoot sim)
    {
        // A null sim is rejected at once. Every later use of Sim, Game and Map relies on it being
        // set.
        Sim = sim ?? throw new ArgumentNullException(nameof(sim));
    }

    /// <summary>
    /// Disposes any resources held by this object.
    /// </summary>
    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Called after SimRoot has been loaded (via startup or quicksave).
    /// </summary>
    public virtual void InitSimRoot()
    {
    }

    /// <summary>
    /// Called when the simulation is starting.
    /// </summary>
    /// <param name="loaded">
    /// If <c>true</c>, the simulation has been loaded from a saved game; if <c>false</c>, it has been freshly created.
    /// </param>
    public virtual void OnSimStarting(bool loaded)
    {
    }

    /// <summary>
    /// Called to allow the mode manager to process input.
    /// </summary>
    public virtual void Input()
    {
    }

    /// <summary>
    /// Called when the mode manager should process queued input.
    /// </summary>
    /// <param name="dt">Delta in time since the last input tick.</param>
    public virtual void OnInputTick(Time dt)
    {
    }

    /// <summary>
    /// Called on each update.
    /// </summary>
    public virtual void Update()
    {
    }

    /// <summary>
    /// Called on each fixed update.
    /// </summary>
    public virtual void FixedUpdate()
    {
    }

    /// <summary>
    /// Called on each draw.
    /// </summary>
    public virtual void Draw()
    {
    }

    /// <summary>
    /// Ask this mode manager to include its own data in an integrity hash.
    /// </summary>
    /// <param name="iHash">The integrity hash.</param>
    public virtual void GetIntegrityHash(IntegrityHash iHash)
    {
    }

    /// <summary>
    /// Decides whether to include a ship in hash checks.
    /// </summary>
    /// <param name="ship">The ship in question.</param>
    public virtual bool IncludeInIntegrityHash(Ship ship)
    {
        // The base rule hashes only significant ships. Overriding this changes what both sides
        // compare, so every peer must use the same rule.
        return ship.IsSignificant;
    }

    /// <summary>
    /// Determines whether two players are enemies.
    /// </summary>
    /// <param name="player1">Player 1.</param>
    /// <param name="player2">Player 2.</param>
    public virtual bool AreEnemies(int player1, int player2)
    {
        // The order of these checks decides the mixed cases. -3 wins over -2, so -3 paired with -2
        // is not enemies. -2 wins over -1 and -4, so -2 paired with either is enemies.
        if (player1 == -3
            || player2 == -3)
        {
            return false;
        }
        else if (player1 == -2
            || player2 == -2)
        {
            return true;
        }
        else if (player1 == -1
            || player2 == -1)
        {
            return false;
        }
        else if (player1 == -4
            || player2 == -4)
        {
            return false;
        }
        else
        {
            // With no Game, each player index counts as its own team, so any two different
            // non-negative indices are enemies.
            int team1 = Game?.GetPlayerState(player1, false).Team ?? player1;
            int team2 = Game?.GetPlayerState(player2, false).Team ?? player2;

            return team1 != team2;
        }
    }

    /// <summary>
    /// Determines whether two players are allies.
    /// </summary>
    public virtual bool AreAllies(int player1, int player2)
    {
        // -4 is checked first, so -4 counts as an ally of everyone, even of -3 and -2. That
        // differs from AreEnemies, which treats -4 as neither enemy nor ally of -3.
        if (player1 == -4
            || player2 == -4)
        {
            return true;
        }
        else if (player1 == -3
            || player2 == -3
            || player1 == -2
            || player2 == -2
            || player1 == -1
            || player2 == -1)
        {
            return false;
        }
        else
        {
            // Without a Game, allies means the same index, because both calls fall back to the
            // player index.
            int team1 = GetTeamFromPlayerIndex(player1);
            int team2 = GetTeamFromPlayerIndex(player2);

            return team1 == team2;
        }
    }

    /// <summary>
    /// Gets the team that a particular player index maps to. If no such team exists, gives back the player index as if
    /// it were a team.
    /// </summary>
    /// <param name="playerIndex">The player index.</param>
    public int GetTeamFromPlayerIndex(int playerIndex)
        => Game?.GetTeamFromPlayerIndex(playerIndex) ?? playerIndex;

    /// <summary>
    /// Determines whether two players are the same player.
    /// </summary>
    /// <param name="player1">Player 1.</param>
    /// <param name="player2">Player 2.</param>
    public virtual bool AreSamePlayer(int player1, int player2)
        => player1 >= 0 && player1 == player2;

    /// <summary>
    /// Determines whether a source player can deal damage to a target player.
    /// </summary>
    /// <param name="sourcePlayer">Player of the ship causing the damage.</param>
    /// <param name="targetPlayer">Player of the ship being damaged.</param>
    /// <param name="healthType">Category of damage.</param>
    /// <param name="isExplicitlyTargeted">Are we explicitly targeting the thing that got damaged?</param>
    /// <param name="isSameShip">Are we on the same ship?</param>
    public virtual bool CanDamage(int sourcePlayer, int targetPlayer, HealthType? healthType, bool isExplicitlyTargeted, bool isSameShip)
    {
        // A -3 target takes damage from any source on another ship, whatever the alliances.
        // Non-enemies on another ship, and anything on the same ship, can be damaged only through
        // explicit targeting, which CanAttack may still refuse.
        if ((!isSameShip && AreEnemies(sourcePlayer, targetPlayer))
            || (targetPlayer == -3 && !isSameShip))
        {
            return true;
        }
        else
        {
            return isExplicitlyTargeted && CanAttack(sourcePlayer, targetPlayer);
        }
    }

    /// <summary>
    /// Determines whether a source player can explicitly attack a target player.
    /// </summary>
    /// <param name="sourcePlayer">The source player.</param>
    /// <param name="targetPlayer">The target player.</param>
    public virtual bool CanAttack(int sourcePlayer, int targetPlayer)
    {
        return true;
    }

    /// <summary>
    /// Determines whether a player can salvage a particular ship.
    /// </summary>
    /// <param name="sourcePlayer">The source player ID.</param>
    /// <param name="ship">The ship to be salvaged.</param>
    /// <param name="allowSalvageOwnShip">Is it allowed to salvage a player's own ships?</param>
    public virtual bool CanSalvage(int sourcePlayer, Ship ship, bool allowSalvageOwnShip)
    {
        // A junk ship can be salvaged by anyone, whatever the flag. Otherwise salvage needs the
        // flag together with either the owning player or a -4 source.
        return
            (allowSalvageOwnShip && (sourcePlayer == -4 || ship.Metadata.PlayerIndex == sourcePlayer))
            || ship.IsJunk;
    }

    /// <summary>
    /// Determines whether a fire can be started on a ship.
    /// </summary>
    /// <param name="ship">The ship in question.</param>
    public virtual bool CanStartFire(Ship ship)
    {
        return true;
    }

    /// <summary>
    /// Determines whether a ship is significant.
    /// </summary>
    /// <param name="ship">The ship.</param>
    public virtual bool IsShipSignificant(Ship ship)
    {
        // A SpecialSignificanceProvider overrides the default completely. Without one, a ship
        // needs command parts and at least one assigned crew member.
        return ship.SpecialSignificanceProvider?.IsSignificant ?? (ship.Commands.HasCommandParts && ship.Crew.Assigned.Count > 0);
    }

    /// <summary>
    /// Gets the legality level of starting new construction projects on a particular ship at this time.
    /// </summary>
    /// <param name="ship">The ship building.</param>
    public virtual ConstructionLegality GetConstructionLegality(Ship ship)
    {
        // A null ship throws instead of being reported as illegal.
        if (ship is null) throw new ArgumentNullException(nameof(ship));

        if (ship.IsSelfDestructing) return ConstructionLegality.IllegalSelfDestructing;

        return ConstructionLegality.Legal;
    }

    /// <summary>
    /// Gets the text describing the construction legality of the ship.
    /// </summary>
    /// <param name="ship">The ship building.</param>
    public ITextProvider GetConstructionIllegalityText(Ship ship)
    {
        ConstructionLegality legality = GetConstructionLegality(ship);
        // The key is built from the enum member name, so renaming a ConstructionLegality member
        // also requires a matching "ConstructionLegality/<name>" string entry.
        return Strings.KeyString($"ConstructionLegality/{legality}");
    }

    /// <summary>
    /// Determines whether a newly created ship is allowed to start with a particular allegiance.
    /// </summary>
    /// <param name="playerIndex">The allegiance.</param>
    /// <param name="worldLoc">The location of the ship.</param>
    /// <param name="errorText">
    /// If false, the error text provided; if true, <see langword="null" />.
    /// </param>
    public virtual bool AllowStartNewShip(
        int playerIndex,
        Vector2 worldLoc,
        [MaybeNullWhen(true)] out string? errorText)
    {
        // The out value is always null on success, which matches the MaybeNullWhen(true)
        // annotation. Overrides that return false should set the text.
        errorText = null;
        return true;
    }

    /// <summary>
    /// Get the construction mode for a particular ship.
    /// </summary>
    /// <param name="ship">The ship.</param>
    public virtual ConstructionMode GetConstructionMode(Ship ship)
        => ship.Rules.OverrideConstructionMode ?? ConstructionMode.CrewResources;

    /// <summary>
    /// Determines whether a helper ship can help with construction on a ship under construction.
    /// </summary>
    /// <param name="helper">The potential helping ship</param>
    /// <param name="underConstruction">The ship under construction.</param>
    public virtual bool CanShipHelpWithConstruction(Ship helper, Ship underConstruction)
        => helper.Metadata.HelpsWithConstruction.Confirmed && helper.IsAlliesWith(underConstruction);

    /// <summary>
    /// Determines whether to allow construction on a ship to proceed even if resources are insufficient.
    /// </summary>
    /// <param name="ship">The ship.</param>
    public virtual bool AllowInsufficientResources(Ship ship)
        => GetConstructionMode(ship) == ConstructionMode.CrewResources;

    /// <summary>
    /// Gets the amount that should be refunded when selling a ship.
    /// </summary>
    /// <param name="baseCost">The base cost of the ship.</param>
    /// <param name="isPlayer">
    /// <c>true</c> if this ship belongs to the player or an ally thereof; <c>false</c> otherwise.
    /// </param>
    public virtual int GetShipSaleRefund(int baseCost, bool isPlayer)
    {
        return baseCost;
    }

    /// <summary>
    /// Get the resource cost of building a part when spawning it.
    /// </summary>
    /// <param name="part">The part.</param>
    /// <param name="getToggleMode">Gets the current mode of a given toggle ID.</param>
    public virtual int GetSpawnedResourceCost(PartRules part, Func<ID<PartToggleGuiRules>, int?> getToggleMode)
        => 0;

    /// <summary>
    /// Get the resource cost of spawning a unit of flexible resources.
    /// </summary>
    /// <param name="resourceType">The resource type.</param>
    public virtual int GetSpawnedFlexResourceCost(ResourceRules resourceType)
        => 0;

    /// <summary>
    /// Get the resource cost of building a part when spawning it on a ship.
    /// </summary>
    /// <param name="part">The part.</param>
    /// <param name="ship">The ship the part is on.</param>
    public int GetSpawnedResourceCost(PartInfo part, Ship ship)
    {
        if (ship == null) throw new ArgumentNullException(nameof(ship));

        var psd = new PartSaveData(part);
        // Toggle states are looked up by the part's save data together with the toggle ID. An
        // unset toggle gives null, not a default mode.
        return GetSpawnedResourceCost(part.Rules, toggleID =>
            ship.Metadata.PartUIToggleStates.TryGetValue((psd, toggleID), out int n) ? n : null);
    }

    /// <summary>
    /// Get the cost of buying a unit of a particular resource.
    /// </summary>
    /// <param name="resourceType">The resource type.</param>
    /// <param name="sourcePlayerIndex">The player buying the resource.</param>
    public virtual int GetResourceBuyCost(ID<ResourceRules> resourceType, int? sourcePlayerIndex)
        => resourceType.GetResourceRules().BuyPrice;

    /// <summary>
    /// Get the refund amount for selling a unit of a particular resource.
    /// </summary>
    /// <param name="resourceType">The resource type.</param>
    /// <param name="destPlayerIndex">The player selling the resource.</param>
    public virtual int GetResourceSellRefund(ID<ResourceRules> resourceType, int? destPlayerIndex)
    {
        var rr = resourceType.GetResourceRules();

        // Without a SellPrice, a sale refunds the full buy price.
        return rr.SellPrice ?? rr.BuyPrice;
    }

    /// <summary>
    /// Determines whether resources may be traded directly between two ships.
    /// </summary>
    /// <param name="caller">The ship whose crew member is doing the trading.</param>
    /// <param name="callee">The other ship.</param>
    public virtual bool AllowResourceTrade(Ship caller, Ship callee)
    {
        return false;
    }

    /// <summary>
    /// Determines whether a crew member may refill oxygen on a ship.
    /// </summary>
    /// <param name="ship">The ship.</param>
    /// <param name="crew">The crew member.</param>
    public virtual bool AllowO2Refill(Ship ship, CrewSoul crew)
    {
        return ship.IsAlliesWith(crew.PlayerIndex);
    }

    /// <summary>
    /// Determines whether a crew member may delete the resource it carries.
    /// </summary>
    /// <param name="crew">The crew member.</param>
    public virtual bool AllowDeleteCarriedResource(CrewSoul crew)
    {
        return !crew.CarriedResource.TypeRules.ReturnToStorage;
    }

    /// <summary>
    /// Gets the chance that a unit of a particular resource type should drop due to a particular source of drop
    /// activity.
    /// </summary>
    /// <param name="rr">The resource type.</param>
    /// <param name="dropSource">The source of the drops.</param>
    /// <param name="salvageFraction">The fraction that was salvaged.</param>
    /// <param name="isPlayer">Is this a player drop?</param>
    /// <param name="sourceShip">Ship the drops are coming from, or <see langword="null" />.</param>
    public virtual float GetNuggetDropChance(ResourceRules rr, NuggetDropSource dropSource, float salvageFraction, bool isPlayer, Ship? sourceShip)
    {
        if (rr == null) throw new ArgumentNullException(nameof(rr));

        var drops = rr.DropRates;
        float destroyedChance = dropSource switch
        {
            NuggetDropSource.Part => isPlayer ? drops.PlayerPartDestroyed ?? drops.PartDestroyed : drops.PartDestroyed,
            NuggetDropSource.Storage => isPlayer ? drops.PlayerStorageDestroyed ?? drops.StorageDestroyed : drops.StorageDestroyed,
            NuggetDropSource.Crew => isPlayer
                ? drops.PlayerCrewKilled ?? drops.CrewKilled ?? drops.PlayerStorageDestroyed ?? drops.StorageDestroyed
                : drops.CrewKilled ?? drops.StorageDestroyed,
            _ => throw new ArgumentOutOfRangeException(nameof(dropSource), dropSource, null)
        };

        float salvagedChance = dropSource switch
        {
            NuggetDropSource.Part => isPlayer ? drops.PlayerPartSalvaged ?? drops.PartSalvaged : drops.PartSalvaged,
            NuggetDropSource.Storage => isPlayer ? drops.PlayerStorageSalvaged ?? drops.StorageSalvaged : drops.StorageSalvaged,
            NuggetDropSource.Crew => destroyedChance,
            _ => throw new ArgumentOutOfRangeException(nameof(dropSource), dropSource, null)
        };

        // Linear blend by salvage fraction. For example, destroyed 0.2, salvaged 0.6 and fraction
        // 0.5 give 0.4. A fraction of 0 gives the destroyed chance, and 1 gives the salvaged
        // chance.
        return Mathx.Lerp(destroyedChance, salvagedChance, salvageFraction);
    }

    /// <summary>
    /// Determines whether a part should generate partial deconstruction resource refunds.
    /// </summary>
    /// <param name="part">The part.</param>
    public virtual bool IsPartialDeconstructionRefund(Part part)
    {
        return false;
    }

    /// <summary>
    /// Gets a factor by which to multiply damage, where 100% is a normal factor.
    /// </summary>
    /// <param name="sourcePlayer">The source player, which is <c>null</c> if it didn't involve any ship.</param>
    /// <param name="hitPlayer">The hit player, which is <c>null</c> if it didn't involve any ship.</param>
    public virtual float GetDamageFactor(int? sourcePlayer, int? hitPlayer)
        => 1f;

    /// <summary>
    /// Gets a factor by which to multiply damage dealt to the hit ship, where 100% is a normal factor.
    /// </summary>
    /// <param name="sourceShip">The ship that hit the other ship, which may be <see langword="null" /> if there wasn't
    /// one.</param>
    /// <param name="hitShip">The ship that was hit.</param>
    public float GetDamageFactor(Ship? sourceShip, Ship hitShip)
        => GetDamageFactor(sourceShip?.Metadata.PlayerIndex, hitShip.Metadata.PlayerIndex);

    /// <summary>
    /// Gets a factor by which to multiply damage dealt to the hit bullet, where 100% is a normal factor.
    /// </summary>
    /// <param name="sourceShip">The ship that hit the bullet, which may be <see langword="null" /> if there wasn't
    /// one.</param>
    /// <param name="hitBullet">The bullet that is hit.</param>
    public float GetDamageFactor(Ship? sourceShip, BulletTargetable hitBullet)
        => GetDamageFactor(sourceShip?.Metadata.PlayerIndex, hitBullet.Bullet.SourceShip?.Metadata.PlayerIndex);

    /// <summary>
    /// Gets a factor by which to multiply damage dealt to the hit crew, where 100% is a normal factor.
    /// </summary>
    /// <param name="sourceShip">The ship that hit the crew, which may be <see langword="null" /> if there wasn't
    /// one.</param>
    /// <param name="hitCrew">The crew being hit.</param>
    public float GetDamageFactor(Ship? sourceShip, SpaceCrew hitCrew)
        => hitCrew.Soul.HomeShip?.IsInvulnerable ?? false
            ? 0f
            : GetDamageFactor(sourceShip?.Metadata.PlayerIndex, hitCrew.Soul.PlayerIndex);

    /// <summary>
    /// Determines whether a ship is invulnerable.
    /// </summary>
    public virtual bool IsInvulnerable(Ship ship)
        => false;

    /// <summary>
    /// Gets a factor by which to multiply resource drain, where 100% is a normal amount of drainage.
    /// </summary>
    /// <param name="sourcePlayer">The source player, which is <see langword="null" /> if it didn't involve any ship.</param>
    /// <param name="hitPlayer">The hit player</param>
    public virtual float GetResourceDrainFactor(int? sourcePlayer, int hitPlayer)
        => 1f;

    /// <summary>
    /// Gets a factor by which to multiply the hit ship's resource drain, where 100% is a normal amount.
    /// </summary>
    /// <param name="sourceShip">The ship that hit the other ship, which may be <see langword="null" /> if there wasn't
    /// one.</param>
    /// <param name="hitShip">The ship that was hit.</param>
    public float GetResourceDrainFactor(Ship? sourceShip, Ship hitShip)
        => GetResourceDrainFactor(sourceShip?.Metadata.PlayerIndex, hitShip.Metadata.PlayerIndex);

    /// <summary>
    /// Gets a factor by which to multiply fire chance on hits, where 100% is a normal amount of fire chance.
    /// </summary>
    /// <param name="sourcePlayer">The source player, which is <see langword="null" /> if it didn't involve any ship.</param>
    /// <param name="hitPlayer">The hit player</param>
    public virtual float GetFireChanceFactor(int? sourcePlayer, int hitPlayer)
        => 1f;

    /// <summary>
    /// Gets a factor by which to multiply fire chance on the hit ship, where 100% is a normal amount.
    /// </summary>
    /// <param name="sourceShip">The ship that hit the other ship, which may be <see langword="null" /> if there wasn't
    /// one.</param>
    /// <param name="hitShip">The ship that was hit.</param>
    public float GetFireChanceFactor(Ship? sourceShip, Ship hitShip)
        => GetFireChanceFactor(sourceShip?.Metadata.PlayerIndex, hitShip.Metadata.PlayerIndex);

    /// <summary>
    /// Determines the cost of repairing damage.
    /// </summary>
    /// <param name="rr">Resource type repairing with.</param>
    /// <param name="buildCost">Amount originally needed to build.</param>
    /// <param name="damageFraction">Amount of current damage.</param>
    /// <param name="isPlayer">
    /// <see langword="true" /> if the repair is on behalf of a player or ally of a player; <see langword="false" />
    /// otherwise.
    /// </param>
    public virtual int GetRepairCost(ResourceRules rr, int buildCost, float damageFraction, bool isPlayer)
    {
        if (rr == null) throw new ArgumentNullException(nameof(rr));

        var drops = rr.DropRates;
        float perCostFraction = isPlayer ? drops.PlayerPartRepairCost ?? drops.PartRepairCost : drops.PartRepairCost;

        // Rounded up, so any damage costs at least 1 when the rate is positive. For example,
        // buildCost 100, damageFraction 0.25 and rate 0.5 give 12.5, which becomes 13.
        return (int)Mathx.Ceiling(buildCost * damageFraction * perCostFraction);
    }

    /// <summary>
    /// Determines whether crew can be added to a ship.
    /// </summary>
    /// <param name="ship">The ship in question.</param>
    /// <param name="automatic">
    /// <c>true</c> if this is an automatic addition; <c>false</c> if it comes from a manual request.
    /// </param>
    public virtual bool AllowAddCrew(Ship ship, bool automatic)
    {
        return false;
    }

    /// <summary>
    /// Determines whether crew can be removed from a ship.
    /// </summary>
    /// <param name="ship">The ship in question.</param>
    /// <param name="automatic">
    /// <c>true</c> if this is an automatic removal; <c>false</c> if it comes from a manual request.
    /// </param>
    /// <param name="givesRefund">Whether resources are given back for the crew member.</param>
    public virtual bool AllowRemoveCrew(Ship ship, bool automatic, out bool givesRefund)
    {
        givesRefund = false;
        return false;
    }

    /// <summary>
    /// Determines whether repairs hire crew to replace lost crew on a ship.
    /// </summary>
    /// <param name="ship">The ship that is repairing.</param>
    public virtual bool RepairHiresCrew(Ship ship)
    {
        // By default, repairs hire crew exactly when automatic crew additions are allowed.
        // Overriding AllowAddCrew therefore also changes repair hiring.
        return AllowAddCrew(ship, true);
    }

    /// <summary>
    /// Gets the maximum number of additional crew members for a player.
    /// </summary>
    /// <param name="playerIndex">The player to get the max for.</param>
    public virtual int GetMaxAdditionalPlayerCrew(int playerIndex)
    {
        return int.MaxValue;
    }

    /// <summary>
    /// Determines whether a ship is a human player ship or not.
    /// </summary>
    /// <param name="ship">The ship in question.</param>
    public virtual bool IsHumanPlayerShip(Ship ship)
    {
        // With no Game, no ship counts as human.
        if (Game is null) return false;

        int p = ship.Metadata.PlayerIndex;
        var humanPlayers = Game.HumanPlayersIndexes;
        for (int i = 0, c = humanPlayers.Count; i < c; i++)
        {
            int hp = humanPlayers[i];
            // A -4 entry in the human list makes every ship count as a human player ship.
            if (p == hp || hp == -4)
            {
                return true;
            }
        }

        return false;
    }

    public virtual bool DontUsePlayerNuggetsForConstruction(Ship ship)
    {
        if (ship == null) throw new ArgumentNullException(nameof(ship));

        return false;
    }

    /// <summary>
    /// Determines whether a ship has sight.
    /// </summary>
    /// <param name="ship">The ship.</param>
    public virtual bool DoesShipHaveSight(Ship ship)
    {
        // Junk ships have no sight unless something keeps them significant.
        return ship.ExistsInSim(Sim, true, false)
            && (!ship.IsJunk || ship.IsSignificant);
    }

    /// <summary>
    /// Determines whether a ship may be culled.
    /// </summary>
    /// <param name="ship">The ship.</param>
    public virtual bool AllowCullShip(Ship ship)
    {
        if (ship == null) throw new ArgumentNullException(nameof(ship));

        // This is a linear scan over all locks. A ship locked by any sender cannot be culled.
        return !CullLocks.Values.Contains(ship);
    }

    /// <summary>
    /// Determines whether a homeless crew member can be culled.
    /// </summary>
    /// <param name="crew">The crew member.</param>
    public virtual bool AllowCullHomelessCrew(CrewSoul crew)
    {
        return false;
    }

    /// <summary>
    /// Gets the type of stasis for a ship.
    /// </summary>
    /// <param name="ship">The ship.</param>
    public virtual StasisMode GetShipStasisMode(Ship ship)
        => StasisMode.Exempt;

    /// <summary>
    /// Called when a new ship is spawned.
    /// </summary>
    /// <param name="ship">The spawning ship.</param>
    /// <param name="isInitSpawn">
    /// If <c>true</c>, this ship was spawned as part of creating a new game.
    /// </param>
    public virtual void OnShipSpawned(Ship ship, bool isInitSpawn)
    {
    }

    /// <summary>
    /// Called when a part on a ship gets damaged, but not destroyed.
    /// </summary>
    /// <param name="ship">The ship the part is on.</param>
    /// <param name="part">The part taking damage.</param>
    /// <param name="damage">Amount of damage taken.</param>
    public virtual void OnPartDamaged(Ship ship, Part part, int damage)
    {
    }

    /// <summary>
    /// Called when a part on a ship gets destroyed.
    /// </summary>
    /// <param name="ship">The ship that lost the part.</param>
    /// <param name="part">The destroyed part.</param>
    public virtual void OnPartDestroyed(Ship ship, Part part)
    {
        if (ship is null) throw new ArgumentNullException(nameof(ship));
        if (part is null) throw new ArgumentNullException(nameof(part));

        // Parts removed through queued deconstruction do not change allegiance. Only parts
        // actually destroyed do.
        if (ship.OptionalConstructionManager?.IsDeconstructionQueued(part, true) == true) return;

        SetReducedShipAllegiance(
            ship,
            GetAllegianceForReducedShip(ship, null, out int? updateCrewAllegiance),
            updateCrewAllegiance);
    }

    /// <summary>
    /// Called when a shield on a ship gets damaged, but not destroyed.
    /// </summary>
    /// <param name="ship">The ship the part is on.</param>
    /// <param name="shield">The shield taking damage.</param>
    /// <param name="damage">Amount of damage taken.</param>
    public virtual void OnShieldDamaged(Ship ship, ArcShield shield, int damage)
    {
    }

    /// <summary>
    /// Called when a ship splits into two or more new ships.
    /// </summary>
    /// <param name="oldShip">The original ship.</param>
    /// <param name="newShips">The new ships.</param>
    public virtual void OnShipSplit(Ship oldShip, List<Ship> newShips)
    {
        if (oldShip == null) throw new ArgumentNullException(nameof(oldShip));
        if (newShips == null) throw new ArgumentNullException(nameof(newShips));

        // The old ship is handled first. Each new ship is then judged with the old ship passed as
        // its origin.
        SetReducedShipAllegiance(
            oldShip,
            GetAllegianceForReducedShip(oldShip, null, out int? updateCrewAllegiance),
            updateCrewAllegiance);

        foreach (var newShip in newShips)
        {
            SetReducedShipAllegiance(
                newShip,
                GetAllegianceForReducedShip(newShip, oldShip, out updateCrewAllegiance),
                updateCrewAllegiance);
        }
    }

    /// <summary>
    /// Called when a crew member is killed.
    /// </summary>
    /// <param name="crew">The killed crew member.</param>
    /// <param name="worldLoc">Position in world space where the crew member was.</param>
    /// <param name="wasOnShip">The ship the crew member was on.</param>
    /// <param name="wasAssignedToShip">The ship the crew member was assigned to.</param>
    public virtual void OnCrewKilled(CrewSoul crew, Vector2 worldLoc, Ship? wasOnShip, Ship? wasAssignedToShip)
    {
        if (crew == null) throw new ArgumentNullException(nameof(crew));

        // Only the ship the crew member was assigned to is re-evaluated. The ship it happened to
        // be standing on is left unchanged.
        if (wasAssignedToShip is object)
        {
            SetReducedShipAllegiance(
                wasAssignedToShip,
                GetAllegianceForReducedShip(wasAssignedToShip, null, out int? updateCrewAllegiance),
                updateCrewAllegiance);
        }
    }

    /// <summary>
    /// Gets the allegiance for a ship that has been reduced. Also tells whether to update crew.
    /// </summary>
    /// <param name="ship">The ship.</param>
    /// <param name="originalShip">The ship it was split off from, or <see langword="null" />.</param>
    /// <param name="updateCrewAllegiance">The new crew allegiance, or <see langword="null" /> to leave the crew
    /// unchanged.</param>
    public virtual int GetAllegianceForReducedShip(Ship ship, Ship? originalShip, out int? updateCrewAllegiance)
    {
        // The base rule never changes crew allegiance, so SetReducedShipAllegiance leaves crew
        // untouched unless an override supplies a value.
        updateCrewAllegiance = default;

        // A significant ship always keeps its owner.
        if (ship.IsSignificant) return ship.Metadata.PlayerIndex;
        // All() is true when there are no weapons. So an insignificant ship with no command parts
        // and no weapons becomes -3, as does one with no assigned crew at all.
        if (ship.Crew.Assigned.Count == 0 || (!ship.Commands.HasCommandParts && ship.Weapons.All(w => w.Rules.IsDefensiveOnly)))
        {
            return -3;
        }

        return ship.Metadata.PlayerIndex;
    }

    public virtual Vector2 GetNoGateFtlJumpInLocation()
        => Vector2.Zero;

    /// <summary>
    /// The text shown while the mouse is over a ship's indicator: the ship's name, in its indicator
    /// color unless another color is given.
    /// </summary>
    public virtual string GetShipMouseOverText(Ship ship, Halfling.Graphics.Color? overrideColor = null)
    {
        var color = overrideColor ?? Game?.Mode.GetShipIndicatorColor(ship, brightenNeutral: true) ?? Halfling.Graphics.Color.White;
        return color.FormatWithXml(ship.Metadata.XmlShipName);
    }

    /// <summary>
    /// Gets whether a team has unlimited sight.
    /// </summary>
    public virtual bool TeamHasUnlimitedSight(int team)
        => false;

    /// <summary>
    /// Gets whether a team has unlimited radar.
    /// </summary>
    public virtual bool TeamHasUnlimitedRadar(int team)
        => TeamHasUnlimitedSight(team);

    /// <summary>
    /// Gets whether a landmark is on the radar of a team.
    /// </summary>
    public virtual bool? IsLandmarkOnRadarOfTeam(bool isDiscovered, int team)
        => true;

    /// <summary>
    /// Gets extra sight circles from the mode manager.
    /// </summary>
    /// <param name="team">The team that this mode manager should find circles for.</param>
    /// <param name="sightCircles">A collection to add any circles to.</param>
    public virtual void GetCustomSightCircles(int team, ICollection<(Circle, object)> sightCircles)
    {
    }

    /// <summary>
    /// Gets extra radar circles from the mode manager.
    /// </summary>
    /// <param name="team">The team that this mode manager should find circles for.</param>
    /// <param name="radarCircles">A collection to add any circles to.</param>
    public virtual void GetCustomRadarCircles(int team, ICollection<(Circle, object)> radarCircles)
    {
        // By default, radar sees at least what sight sees, because the sight circles go into the
        // radar collection.
        GetCustomSightCircles(team, radarCircles);
    }

    /// <summary>
    /// Clamps an AI destination to a valid location in the world.
    /// </summary>
    /// <param name="ship">The ship the destination is for.</param>
    /// <param name="avoidanceLoc">The destination, which may be clamped.</param>
    public virtual void ClampAIDestination(Ship ship, ref Vector2 avoidanceLoc)
    {
    }

    /// <summary>
    /// Determines whether an AI ship is allowed to attack another ship.
    /// </summary>
    /// <param name="sourceShip">The AI ship.</param>
    /// <param name="targetShip">The ship the AI would like to attack.</param>
    public virtual bool AllowAIToAttack(Ship sourceShip, Ship targetShip)
    {
        return true;
    }

    /// <summary>
    /// Modifies how much an AI ship wants to attack a target ship.
    /// </summary>
    /// <param name="sourceShip">The AI ship.</param>
    /// <param name="targetShip">The ship the AI would like to attack.</param>
    /// <param name="value">The attack value, which may be raised or lowered.</param>
    public virtual void ModifyAIAttackValue(Ship sourceShip, Ship targetShip, ref float value)
    {
    }

    /// <summary>
    /// Determines whether an unlimited self-destruct countdown is allowed.
    /// </summary>
    public virtual bool AllowUnlimitedSelfDestruct()
    {
        return false;
    }

    /// <summary>
    /// Determines whether the player can go into resource debt for repairs.
    /// </summary>
    /// <param name="playerIndex">The player the ship belongs to.</param>
    /// <param name="message">The output message if repairs are denied.</param>
    public virtual bool AllowRepairDebt(int playerIndex, out ITextProvider? message)
    {
        message = null;
        return false;
    }

    /// <summary>
    /// Determines whether the player can go into resource debt for repairs.
    /// </summary>
    /// <param name="playerIndex">The player the ship belongs to.</param>
    public bool AllowRepairDebt(int playerIndex) => AllowRepairDebt(playerIndex, out _);

    /// <summary>
    /// Determines whether the player can go into debt to buy fuel.
    /// </summary>
    /// <param name="playerIndex">The player the ship belongs to.</param>
    public virtual bool AllowBuyFuelDebt(int playerIndex)
    {
        return false;
    }

    /// <summary>
    /// Gets the view rectangles to show on the minimap.
    /// </summary>
    public virtual IEnumerable<RotRect> GetMinimapViewRects(Direction minimapRot)
    {
        return Enumerable.Empty<RotRect>();
    }

    /// <summary>
    /// Called when it's time to draw extra objects on the minimap.
    /// </summary>
    /// <param name="pixelScale">Multiplier on pixel scale.</param>
    public virtual void DrawMinimapObjects(float pixelScale)
    {
    }

    /// <summary>
    /// Notifies the mode manager of a resource trade pickup.
    /// </summary>
    /// <param name="tradeType">The trade type.</param>
    /// <param name="resourceType">The resource.</param>
    /// <param name="amount">The amount.</param>
    /// <param name="crew">The crew.</param>
    /// <param name="sourceShip">The source ship.</param>
    /// <param name="sinkShip">The sink ship.</param>
    public virtual void OnResourceTradePickup(TradeType tradeType, ID<ResourceRules> resourceType, int amount,
        CrewSoul crew, Ship sourceShip, Ship sinkShip)
    {
    }

    /// <summary>
    /// Notifies the mode manager of a resource trade delivery.
    /// </summary>
    /// <param name="tradeType">The trade type.</param>
    /// <param name="resourceType">The resource.</param>
    /// <param name="amount">The amount.</param>
    /// <param name="crew">The crew.</param>
    /// <param name="sourceShip">The source ship.</param>
    /// <param name="sinkShip">The sink ship.</param>
    public virtual void OnResourceTradeDelivery(TradeType tradeType, ID<ResourceRules> resourceType, int amount,
        CrewSoul crew, Ship sourceShip, Ship sinkShip)
    {
    }

    public virtual void OnPlayerLeft(int playerIndex, MessengerID playerID)
    {
    }

    public virtual void OnDebugMenus(QuickGui gui)
    {
    }

    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
    {
        // Serialization goes through the protected virtual, so subclasses can extend what gets
        // written.
        WriteTo(writer);
    }

    /// <summary>
    /// Writes the mode manager information to a serial writer.
    /// </summary>
    /// <param name="writer">The writer.</param>
    protected virtual void WriteTo(GenericSerialWriter writer)
    {
        if (writer == null) throw new ArgumentNullException(nameof(writer));

        // Writes only members marked for reflective serialization, because the class is declared
        // Explicit.
        writer.ReflectiveWrite(this, null, null);
    }

    /// <summary>
    /// Changes the ship's player index to the given allegiance, and if <paramref name="updateCrew" /> has a value will
    /// also set the player indices for all crew members that are assigned to this ship to that value.
    /// </summary>
    /// <param name="ship">The ship.</param>
    /// <param name="allegiance">The new allegiance.</param>
    /// <param name="updateCrew">The new crew allegiance if any.</param>
    protected virtual void SetReducedShipAllegiance(Ship ship, int allegiance, int? updateCrew)
    {
        // Nothing happens when the allegiance is unchanged, so crew are not reassigned and no junk
        // handling runs.
        if (allegiance != ship.Metadata.PlayerIndex)
        {
            TempList<CrewSoul>? reassignCrew = null;
            // The crew are copied before junking, because OnShipJunked unassigns every crew
            // member. Reading ship.Crew.Assigned afterward would find it empty.
            if (updateCrew.HasValue) reassignCrew = TempList<CrewSoul>.Alloc(ship.Crew.Assigned);

            if (allegiance == -3)
            {
                // Runs before PlayerIndex changes, so the handler still sees the old owner on the
                // ship as well as in oldAllegiance.
                this.OnShipJunked(ship, ship.Metadata.PlayerIndex);
            }

            ship.Metadata.PlayerIndex = allegiance;
            if (updateCrew.HasValue)
            {
                int value = updateCrew.GetValueOrDefault();
                foreach (var crewMember in reassignCrew!)
                {
                    crewMember.PlayerIndex = value;
                }
            }
        }
    }

    protected virtual void OnShipJunked(Ship ship, int oldAllegiance)
    {
        ship.Resources.ClearAllManualTransferJobs();
        ship.Resources.ClearAllSalvageJobs();

        // Crew are removed from the end, so each removal leaves the remaining indices in place.
        while (ship.Crew.Assigned.Count > 0)
        {
            ship.Crew.UnassignCrew(ship.Crew.Assigned[^1], false, true);
        }

        // A junked ship no longer has AI control.
        ship.AI = null;
    }
}
