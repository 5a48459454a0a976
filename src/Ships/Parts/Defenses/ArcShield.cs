/*
 * Gives a ship part a directional shield whose protection stats scale with how drained its linked
 * resource storage is, and which tracks the angular arcs that other fixtures block. OnPartAttached
 * and OnPartDetaching keep a per-ship registry of shields that GetAllOnShip reads. Physics fixture
 * events fill the self-blocked arcs, and a per-tick callback drops entries from the others-blocked
 * arcs that were not refreshed on the current tick. Changes to either arc set funnel through
 * SetNeedsRefreshShieldEffects, which merges repeated requests into one queued job that starts or
 * ends continuous shield media effects. OnNonOperational tears all of this down again.
 */
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Dynamics;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;
using System.Runtime.CompilerServices;
using Garvetix.Simulation;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling;
namespace Garvetix.Ships.Parts.Defenses;

internal partial class ArcShield : OperationalChainablePartComponent
{
    #region Static members

    /// <summary>
    /// Keyed weakly by ship, so an entry does not keep its ship alive; each list holds the shields
    /// currently attached to that ship.
    /// </summary>
    private static readonly ConditionalWeakTable<Ship, List<ArcShield>> s_shipShields =
        new ConditionalWeakTable<Ship, List<ArcShield>>();

    /// <summary>
    /// Any shields with a radius smaller than this will not apply protection to parts.
    /// </summary>
    public const float SHIELD_RADIUS_THRESHOLD = 0.5f;

    /// <summary>
    /// Returns the registry's live list rather than a copy, or an empty sequence when the ship has
    /// never had a shield attached.
    /// </summary>
    public static IEnumerable<ArcShield> GetAllOnShip(Ship ship)
    {
        if (ship is null) { throw new ArgumentNullException("ship"); }
        if (s_shipShields.TryGetValue(ship, out var l))
        {
            return l;
        }
        return Enumerable.Empty<ArcShield>();
    }
    #endregion // Static members


    /// <summary>
    /// Collision fixture for the shield itself; removing it is queued on the deterministic queue
    /// rather than done on the spot.
    /// </summary>
    private Fixture? _fixture;
    /// <summary>
    /// Arcs blocked by fixtures this shield is over, each with the tick it was last seen over it
    /// and whether it asks for shield effects; an entry whose tick falls behind is dropped on the
    /// next update.
    /// </summary>
    private readonly Dictionary<Fixture, (Arc blocked, int tickLastOver, bool wantsShieldEffects)>? _othersBlockedArcs;
    /// <summary>
    /// Arcs blocked by fixtures on the shield's own ship, kept in step with the ship's fixture
    /// added and removed events.
    /// </summary>
    private readonly Dictionary<Fixture, Arc>? _selfBlockedArcs;
    /// <summary>
    /// Records whether OnUpdateShieldArcs is registered, so teardown and the empty-map case
    /// unregister it only once.
    /// </summary>
    private bool _fixedUpdateRegistered;
    private readonly List<MultiMediaEffectNode>? _shieldEffects;
    /// <summary>
    /// Set while a refresh job is queued, so further refresh requests before it runs do nothing.
    /// </summary>
    private bool _needsRefreshShieldEffects;

    public ArcShieldRules Rules { get; }

    /// <summary>
    /// The resource storage linked to this shield, which will be drained to absorb damage.
    /// It will be null if <see cref="ArcShieldRules.DrainResourcesFrom"/> was null.
    /// </summary>
    public IResourceStorage? ResourceStorage { get; private set; }

    /// <summary>
    /// The effective health of this shield based on how much defense it provides, and its
    /// current resources.
    /// </summary>
    /// <remarks>
    /// I.e., this is the total amount of damage this shield can absorb.
    /// </remarks>
    public int EffectiveHealth{
        get
        {
            // With no linked storage, nothing is drained, so the shield counts as having unlimited
            // health.
            if (ResourceStorage is null) { return int.MaxValue; }

            // Rounds up, so a partial unit still counts, e.g. 100 resources at 3 per damage gives
            // 33.3, reported as 34.
            return (int)Mathx.Ceiling(
                ResourceStorage.Resources / Rules.ResourceDrainPerDamage.GetValue(Part!));
        }
    }

    /// <summary>
	/// The maximum effective health of this shield based on its current buffs.
    /// </summary>
    /// <see cref="EffectiveHealth"/>
    public int MaxEffectiveHealth
    {
        get
        {
            if (ResourceStorage is null) { return int.MaxValue; }

            return (int)Mathx.Ceiling(
                ResourceStorage.MaxResources / Rules.ResourceDrainPerDamage.GetValue(Part!));
        }
    }

    /// <summary>
    /// The fraction of this shield that is damaged.
    /// </summary>
    /// <value>Zero when not damaged at all, to one when fully damaged.</value>
    /// <remarks>
    /// Will be zero if <see cref="ResourceStorage"/> is null.
    /// </remarks>
    public float DamageFraction
    {
        get
        {
            if (ResourceStorage != null)
            {
                // The cast forces a float division, e.g. 25 of 100 resources gives 1 - 0.25 =
                // 0.75.
                return 1 - ((float)ResourceStorage.Resources / ResourceStorage.MaxResources);
            }
            return 0;
        }
    }

    /// <summary>
    /// The effective beam penetration resistance, which is the chance a collision with this shield will cancel.
    /// </summary>
    /// <remarks>
    /// This takes into account damage already sustained, as determined by <see cref="ResourceStorage"/>.
    /// </remarks>
    public float GetPenetrationResistance()
    {
        // Moves from Min when undamaged toward Max when fully drained, e.g. Min 0.8, Max 0.2 and
        // DamageFraction 0.5 give 0.5.
        return Mathx.Lerp(Rules.PenetrationResistance.Min.GetValue(Part),
            Rules.PenetrationResistance.Max.GetValue(Part),
            DamageFraction);
    }

    public float GetExplosiveDamageAbsorption()
    {
        return Mathx.Lerp(Rules.ExplosiveDamageAbsorption.Min.GetValue(Part),
            Rules.ExplosiveDamageAbsorption.Max.GetValue(Part),
            DamageFraction);
    }

    public float GetDamageResistance(ID<DamageType> damageType)
    {
        // Damage types with no configured range get no resistance; configured ones are
        // interpolated by damage, like the other stats.
        if (Rules.DamageResistances.TryGetValue(damageType, out Range<BuffableFloat> range))
        {
            return Mathx.Lerp(range.Min.GetValue(Part),
                range.Max.GetValue(Part),
                DamageFraction);
        }
        return 0;
    }

    public float WorldRadius => Rules.Radius * Ship.WorldUniformScale;

    /// <summary>
    /// Centres the arc on the facing direction, e.g. a width of 90° facing 0° starts at -45° and
    /// spans to 45°.
    /// </summary>
    public Arc DetWorldArc => new Arc(DetWorldDirection - Rules.Arc / 2, Rules.Arc);
    public Sector DetWorldSector => new Sector(DetWorldLocation, WorldRadius, DetWorldArc);

    public Arc ShipArc => new Arc(ShipDirection - Rules.Arc / 2, Rules.Arc);
    /// <summary>
    /// Uses the unscaled radius because this sector is in ship space, unlike DetWorldSector, which
    /// uses WorldRadius.
    /// </summary>
    public Sector ShipSector => new Sector(ShipLocation, Rules.Radius, ShipArc);


    public ArcShield(ArcShieldRules rules) : base(rules)
    {
        Rules = rules;
        // The blocked-arc maps exist only when some blocking is enabled; the handlers and update
        // code that dereference them with ! rely on this.
        if (rules.BlockedByOperationalParts || rules.BlockedByStructuralParts)
        {
            _othersBlockedArcs = new Dictionary<Fixture, (Arc blocked, int tickLastOver, bool wantsShieldEffects)>();
            _selfBlockedArcs = new Dictionary<Fixture, Arc>();
        }

        if (rules.ShieldMediaEffects != null)
        {
            _shieldEffects = new List<MultiMediaEffectNode>();
        }
    }
    
    public void DrawCoverageArc(Color colorScale)
    {
        if (Rules.CoverageArcSprite != null)
        {
            Rules.DrawCoverageArc(ShipLocation, ShipDirection, colorScale);
        }
    }


    public override void DoExpandedDebugGui(QuickGui gui)
    {
        base.DoExpandedDebugGui(gui);
        gui.Label($"<white>Shield Health:</white> {EffectiveHealth}/{MaxEffectiveHealth}");
        gui.DoExpandableComponentGui(ResourceStorage, "DrainResourcesFrom");
    }


    protected sealed override void OnAddedToPart3(Part part)
    {
        if (Rules.DrainResourcesFrom.HasValue)
        {
            ResourceStorage = part.GetComponent<IResourceStorage>(Rules.DrainResourcesFrom.Value);
            // Intensity updates are subscribed only when effects are configured;
            // OnRemovedFromPart3 tests the same condition before unsubscribing.
            if (_shieldEffects != null)
            {
                ResourceStorage.ValueChanged += OnShieldIntensityChanged;
            }
        }
    }

    protected sealed override void OnRemovedFromPart3(Part part)
    {
        if (ResourceStorage != null)
        {
            if (_shieldEffects != null)
            {
                ResourceStorage.ValueChanged -= OnShieldIntensityChanged;
            }

            ResourceStorage = null;
        }
    }

    protected sealed override void OnNonOperational()
    {
        // Remove fixture if there is one.
        if (this._fixture != null)
        {
            // The handler is detached at once, but the body removal is queued on the deterministic
            // queue for this ship. The static lambda receives the fixture through its data
            // argument, so it captures nothing, and _fixture can be cleared right away.
            this._fixture.OnCollision -= OnCollision;
            Fixture myFixture = _fixture;
            Sim.EnqueueDeterministic(Ship!.UniqueID, myFixture, static data =>
            {
                var fixture = (Fixture)data;
                fixture.Body?.Remove(fixture);
            });
            _fixture = null;
        }
        if (_shieldEffects != null)
        {
            // Effects are ended on the non-deterministic queue, the same queue the refresh job
            // uses to create them.
            Sim.EnqueueNonDeterministic(() =>
            {
                foreach (var eff in _shieldEffects)
                {
                    eff.EndContinuous(immediate: false);
                }
                _shieldEffects.Clear();
            }, false);
        }
        
        if (_fixedUpdateRegistered)
        {
            Ship!.Parts.UnregisterFixedUpdateCallback(FixedUpdateOrder.Tick, OnUpdateShieldArcs);
            _fixedUpdateRegistered = false;
        }

        // Unsubscribe from fixture events.
        if (Rules.BlockedByOperationalParts || Rules.BlockedByStructuralParts)
        {
            Ship!.Physics.FixtureAdded -= OnSelfFixtureAdded;
            Ship!.Physics.FixtureRemoved -= OnSelfFixtureRemoved;
        }

        _othersBlockedArcs?.Clear();
        _selfBlockedArcs?.Clear();

    }

    protected sealed override void OnPartAttached()
    {
        var list = s_shipShields.GetValue(Ship!, _ => new List<ArcShield>());
        list.Add(this);
    }

    protected sealed override void OnPartDetaching()
    {
        // Detaching a shield that OnPartAttached never registered for this ship is treated as an
        // error.
        if (!s_shipShields.TryGetValue(Ship!, out var list)
            || !list.Remove(this))
        {
            throw new InvalidOperationException("Wasn't associated with a ship.");
        }
    }


    private void OnSelfFixtureAdded(object? sender, Fixture f)
    {
        // Confirm we care about this kind of fixture.
        if ((Rules.BlockedByOperationalParts && (f.CollisionCategories & CollisionCategories.OperationalPart) != 0)
            || (Rules.BlockedByStructuralParts && (f.CollisionCategories & CollisionCategories.StructuralPart) != 0))
        {
        }
        else
        {
            // We don't care about fixture.
            return;
        }

        // Skips fixtures that resolve to the shield's own part at its location, so the shield's
        // host never blocks it.
        if (Ship!.Physics.GetLocalContactPart(f, ShipLocation, out _) == Part)
        {
            // It's our part, ignore it.
            return;
        }

        if (GetBlockedArc(f) is Arc blocked)
        {
            _selfBlockedArcs![f] = blocked;
            SetNeedsRefreshShieldEffects();
        }
    }

    private void OnSelfFixtureRemoved(object? sender, Fixture f)
    {
        if (_selfBlockedArcs!.Remove(f))
        {
            SetNeedsRefreshShieldEffects();
        }
    }

    /// <summary>
    /// Each tick, it drops every others-blocked entry whose tickLastOver is not the current tick,
    /// and it requests an effect refresh if anything was dropped or any entry wants effects.
    /// Removals are collected first because the dictionary cannot change while it is being
    /// enumerated. When the map empties, the callback unregisters itself.
    /// </summary>
    private void OnUpdateShieldArcs(FixedUpdater fixedUpdater, SceneRoot root)
    {
        int tick = Sim.Tick;
        using var toRemove = TempList<Fixture>.Alloc();

        bool needRefreshShieldEffects = false;
        foreach ((Fixture fixture, var item) in _othersBlockedArcs!)
        {
            var (_, tickLastOver, wasOver) = item;
            // wasOver is the entry's wantsShieldEffects flag.
            needRefreshShieldEffects |= wasOver;

            if (tickLastOver != tick)
            {
                toRemove.Add(fixture);
                needRefreshShieldEffects = true;
            }
        }


        for (int i = 0; i < toRemove.Count; i++)
        {
            _othersBlockedArcs.Remove(toRemove[i]);
        }

        if (needRefreshShieldEffects)
        {
            SetNeedsRefreshShieldEffects();
        }

        if (_othersBlockedArcs.Count == 0)
        {
            Ship!.Parts.UnregisterFixedUpdateCallback(FixedUpdateOrder.Tick, OnUpdateShieldArcs);
            _fixedUpdateRegistered = false;
            return;
        }
    }

    private void SetNeedsRefreshShieldEffects()
    {
        if (_shieldEffects == null || _needsRefreshShieldEffects)
        {
            return;
        }
        _needsRefreshShieldEffects = true;
        Sim.EnqueueNonDeterministic(() =>
        {
            // Cleared first, so a refresh requested while this job runs queues a new job instead
            // of being lost.
            _needsRefreshShieldEffects = false;

            bool wantsPlay = false;
            foreach (var item in _othersBlockedArcs!.Values)
            {
                if (item.wantsShieldEffects)
                {
                    wantsPlay = true;
                    break;
                }
            }

            if (wantsPlay)
            {
                // Remove all effects that don't have their corresponding fixture.
                if (_shieldEffects!.Count > 0)
                {
                    // Ends and removes every effect whose target fixture has left the map or no
                    // longer wants effects.
                    _shieldEffects.RemoveAll(node =>
                    {
                        if (node.Target is not (_, Fixture fixture)
                        || !_othersBlockedArcs.TryGetValue(fixture, out var value)
                        || !value.wantsShieldEffects)
                        {
                            node.EndContinuous(immediate: false);
                            return true;
                        }

                        return false;
                    });
                }

                // New effects are created only when no effect survived the pruning. Each fixture
                // that wants effects, is current this tick and belongs to a simulated object gets
                // one effect, started at the storage's current value as intensity, or 1 with no
                // storage.
                if (_shieldEffects.Count == 0)
                {
                    int tick = Sim.Tick;
                    foreach ((Fixture fixture, var item) in _othersBlockedArcs!)
                    {
                        if (!item.wantsShieldEffects ||
                            item.tickLastOver != tick || // Not still over this proxy.
                            fixture.Body.UserData is not ISimGameObject gameObject || // Not a simulated body.
                            Rules.ShieldMediaEffects == null)
                        {
                            continue;
                        }
                        
                        var effect = Sim.PlayContinuousMediaEffect(Rules.ShieldMediaEffects,
                            (gameObject, fixture),
                            new PlayMediaEffectOpts()
                            {
                                Intensity = ResourceStorage?.Value ?? 1,
                                BodyType = (ShipLocation!, 0f),
                            });
                        _shieldEffects!.Add(effect);
                    }

                    return;
                }
            }
            else if (_shieldEffects != null && _shieldEffects.Count > 0)
            {
                foreach (var eff in _shieldEffects)
                {
                    eff.EndContinuous(immediate: false);
                }
                _shieldEffects.Clear();
            }
        }, true);

    }

    /// <summary>
    /// Converts the world point into ship space and reports whether its direction from the shield
    /// centre lies inside any arc in either blocked map.
    /// </summary>
    private bool CheckBlocked(Vector2 worldPoint)
    {
        if (_othersBlockedArcs != null)
        {
            // Convert to ship space.
            var shipPoint = Ship!.DetTransformPointFromWorld(worldPoint);
            var direction = ShipLocation.DirectionTo(ref shipPoint);
            
            // Check blockers.
            foreach (var (blocked, _, _) in _othersBlockedArcs.Values)
            {
                if (blocked.Contains(direction))
                {
                    return true;
                }
            }
        }

        if (_selfBlockedArcs != null)
        {
            // Convert to ship space.
            var shipPoint = Ship!.DetTransformPointFromWorld(worldPoint);
            var direction = ShipLocation.DirectionTo(ref shipPoint);

            // Check blockers.
            foreach (var blocked in _selfBlockedArcs.Values)
            {
                if (blocked.Contains(direction))
                {
                    return true;
                }
            }
        }
        return false;
    }
    
    private void OnShieldIntensityChanged(object? sender, EventArgs e)
    {
        // Pushes the storage's new value into every live effect, so visuals follow the shield's
        // charge.
        var intensity = ResourceStorage!.Value;

        for (int i = 0; i < _shieldEffects!.Count; i++)
        {
            _shieldEffects[i].Parameters.Intensity = intensity;
        }
    }

    /// <summary>
    /// Finds arcs blocked by the given fixture.
    /// </summary>
    /// <returns>Null if the fixture doesn't block this shield.</returns>
    private Arc? GetBlockedArc(Fixture f)
    {
        if (f.UserData is not ISimGameObject simObject) { return null; }

        // Determine direction to center of object.
        var antidirection = ShipLocation.DirectionTo(simObject.LocalLocation);

        // Include direction to farthest point.
        var farthestGlobal = DetermineFarthestPoint(f, -antidirection);
        var farthestShip = Ship!.DetTransformPointFromWorld(farthestGlobal);
        var farthestAntiDir = ShipLocation.DirectionTo(farthestShip);
        antidirection = Angle.AverageOf(antidirection, farthestAntiDir);

        // Determine arc width from that point.
        var width = DetermineArcWidth(f);
        // Shapes the raw width, e.g. 1 rad becomes 1 × (1 - (0.524 - 0.35)) ≈ 0.83 and 0.5 rad
        // becomes 0.5 × 0.651 ≈ 0.33, so narrower raw widths shrink by a larger share.
        width *= 1 - (Mathx.PI / 6 - (0.35f * width));

        // Convert to an arc.
        var blocked = new Arc(antidirection - width / 2, width);

        return blocked;
    }


    /// <summary>
    /// Subtracts the blocked arc from every arc in the list and keeps the pieces that survive. For
    /// example, an existing arc of 0–90° blocked by 30–50° becomes 0–30° and 50–90°. An arc that
    /// the blocked arc fully covers disappears, and zero-width remnants are dropped.
    /// </summary>
    private static void DrawBlocker(Arc blocked, ref ArcShield.ArcList arcList)
    {
        // Holds the surviving arcs despite its name; they replace the list's contents at the end.
        using (TempList<Arc> removed = TempList<Arc>.Alloc())
        {
            for (int i = 0; i < arcList.arcs.Count; i++)
            {
                var existing = arcList.arcs[i];
                if (existing.IntersectsWith(ref blocked))
                {
                    // Divide into separate arcs.
                    if (existing.Contains(blocked.NearEdge))
                    {
                        var reallyNear = Arc.FromEdges(existing.NearEdge, blocked.NearEdge);
                        if (reallyNear.Width > Angle.Zero)
                        {
                            removed.Add(reallyNear);
                        }
                    }
                    if (existing.Contains(blocked.FarEdge))
                    {
                        var reallyFar = Arc.FromEdges(blocked.FarEdge, existing.FarEdge);
                        if (reallyFar.Width > Angle.Zero)
                        {
                            removed.Add(reallyFar);
                        }
                    }
                }
                else
                {
                    // Unaffected.
                    removed.Add(existing);
                }
            }

            arcList.arcs.Clear();
            arcList.arcs.AddRange(removed);
        }
    }

    void AddAllSelfBlockingFixtures()
    {
        // Sends each fixture reported by the ship body's tree query through OnSelfFixtureAdded, so
        // fixtures that already exist get the same filtering as new ones. The shield travels as
        // user data, so the static callback captures nothing.
        Ship!.Physics.Body!.FixtureTree.Query(static (aabb, categories, proxyId, userData) =>
        {
            var shield = (ArcShield)userData;
            var fixture = shield.Ship!.Physics.Body!.FixtureTree.GetUserData(proxyId).Fixture;
            shield.OnSelfFixtureAdded(null, fixture);
            return true;
        }, this);
    }
    struct ArcList
    {
        public TempList<Arc> arcs;
    }
}
