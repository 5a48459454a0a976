/*
 * Lets a part expose an emitter that forwards to another component, which a ProxyHandler selects
 * using the proxy rules. EmitterProxyRules is the serialized rules type that builds the proxy.
 * Each emitter member forwards to the proxied component when there is one and otherwise returns a
 * neutral fallback. The part lifecycle hooks pass straight to the handler so it can resolve and
 * release its target.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("EmitterProxy")]
[ReflectivePortableHashing(Explicit = true)]
class EmitterProxyRules : ChainablePartComponentRules
{
    [Serialize(Alias = "")]
    public ProxyRules ProxyRules;

    public override PartComponent CreateComponent()
    {
        return new EmitterProxy(this);
    }
}

class EmitterProxy(EmitterProxyRules rules) : ChainablePartComponent(rules), IEmitter
{
    /// <summary>
    /// Built from the rules at construction. Its ProxiedComponent may be null, and every member
    /// below handles that case.
    /// </summary>
    private readonly ProxyHandler<IEmitter> _proxy = new(rules.ProxyRules);

    /// <summary>
    /// With nothing proxied, the proxy reports no resources, and the usedResources tally is left
    /// untouched.
    /// </summary>
    public bool HasResources(bool useAnticipated, IDictionary<IResourceStorage, int>? usedResources = null)
    {
        return _proxy.ProxiedComponent?.HasResources(useAnticipated, usedResources) ?? false;
    }

    /// <summary>
    /// Ranges fall back to 0 when nothing is proxied, and GetFireDelay falls back to zero time.
    /// </summary>
    public float GetStandardRange()
    {
        return _proxy.ProxiedComponent?.GetStandardRange() ?? 0;
    }

    public float GetStandardIdealRange(float targetRadius)
    {
        return _proxy.ProxiedComponent?.GetStandardIdealRange(targetRadius) ?? 0;
    }

    public float GetCurrentRange()
    {
        return _proxy.ProxiedComponent?.GetCurrentRange() ?? 0;
    }

    public float GetCurrentIdealRange(float targetRadius)
    {
        return _proxy.ProxiedComponent?.GetCurrentIdealRange(targetRadius) ?? 0;
    }

    public float? GetEmittedRadius()
    {
        return _proxy.ProxiedComponent?.GetEmittedRadius();
    }

    /// <summary>
    /// Spawn positions and directions fall back to this proxy's own pose in ship space or world
    /// space.
    /// </summary>
    public Vector2 GetLocalSpawnLoc()
    {
        return _proxy.ProxiedComponent?.GetLocalSpawnLoc() ?? ShipLocation;
    }

    public Direction GetLocalSpawnDir()
    {
        return _proxy.ProxiedComponent?.GetLocalSpawnDir() ?? ShipDirection;
    }

    public Vector2 GetWorldSpawnLoc()
    {
        return _proxy.ProxiedComponent?.GetWorldSpawnLoc() ?? DetWorldLocation;
    }

    public Direction GetWorldSpawnDir()
    {
        return _proxy.ProxiedComponent?.GetWorldSpawnDir() ?? DetWorldDirection;
    }

    public Time GetFireDelay()
    {
        return _proxy.ProxiedComponent?.GetFireDelay() ?? Time.Zero;
    }

    public bool TryGetAimLocation(ITarget target, bool considerDelay, out Vector2 aimLoc)
    {
        if (_proxy.ProxiedComponent is { } fc)
        {
            return fc.TryGetAimLocation(target, considerDelay, out aimLoc);
        }

        // The out parameter must be assigned even when there is no emitter to ask, so it gets a
        // default location and the method reports no aim.
        aimLoc = default;
        return false;
    }

    /// <summary>
    /// Each sealed lifecycle hook forwards to the handler, passing the component's Part.
    /// </summary>
    protected sealed override void OnAddedToPart2(Part part)
    {
        _proxy.OnAddedToPart(Part);
    }

    protected sealed override void OnRemovedFromPart2(Part part)
    {
        _proxy.OnRemovedFromPart(Part);
    }

    protected sealed override void OnPartAttached()
    {
        _proxy.OnPartAttached(Part);
    }

    protected sealed override void OnPartDetaching()
    {
        _proxy.OnPartDetaching(Part);
    }
}
