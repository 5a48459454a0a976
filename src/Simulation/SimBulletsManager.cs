using System.Collections;
using Garvetix.Bullets;
using Garvetix.Bullets.Targeting;
using Garvetix.Game.Multiplayer;
using Halfling.Geometry;
using Halfling.Geometry.Containers2D;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation;

/// <summary>
/// Maintains a collection of all bullets on a <see cref="Simulation.SimRoot"/>.
/// </summary>
class SimBulletsManager : SimComponent, IReadOnlyCollection<Bullet>
{
    /// <summary>
    /// Holds the bullets in insertion order; this order is what gets saved and what the desync hash
    /// walks.
    /// </summary>
    private readonly List<Bullet> _bullets = new();

    /// <summary>
    /// Gets a <see cref="GeoTree{T, V}"/> of <see cref="BulletTargetable"/>, which can
    /// be used to find any <see cref="BulletTargetable"/> from anywhere on the map.
    /// </summary>
    public GeoTree<BulletTargetable, Vector2> TargetableBullets { get; } = new(); 


    public int Count => _bullets.Count;


    public SimBulletsManager(SimRoot sim)
        : base(sim)
    {
        sim.Components.Add(this);
    }


    public void GetIntegrityHash(IntegrityHash iHash)
    {
        // The count is always hashed, so a differing number of bullets shows up even when
        // per-bullet hashing is off.
        _bullets.Count.GetIntegrityHash(iHash);

        // The individual bullets are only hashed when desync debugging is enabled.
        if (Game?.NetManager.DesyncDebuggingEnabled ?? false)
        {
            // Per-bullet hashing only runs when a game exists and its net manager has desync
            // debugging on; without a game only the count is hashed.
            for (int i = 0; i < _bullets.Count; i++)
                _bullets[i].GetIntegrityHash(iHash);
        }
    }


    public void WriteTo(GenericSerialWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException(nameof(writer));

        writer.Write(_bullets);
    }


    public void ReadFrom(GenericSerialReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(nameof(reader));

        // Null entries in the saved array are skipped; every other bullet goes through Add, which
        // throws if it already has a root.
        var bullets = reader.Read<Bullet[]>();
        foreach (var bullet in bullets)
            if (bullet != null)
                Add(bullet);
    }


    /// <summary>
    /// Adds the specified <see cref="Bullet"/> to this collection.
    /// </summary>
    /// <param name="bullet">The <see cref="Bullet"/> to add. Must not be <c>null</c>, and not already
    /// be rooted into another scene.</param>
    /// <exception cref="ArgumentNullException"><c>bullet</c> is <c>null</c>.</exception>
    /// <exception cref="InvalidOperationException"><c>bullet</c> is already part of another scene tree.</exception>
    public void Add(Bullet bullet)
    {
        if (bullet == null)
            throw new ArgumentNullException(nameof(bullet));

        // A bullet may belong to one scene tree only; adding it here makes the simulation its
        // parent.
        if (bullet.Root != null)
            throw new InvalidOperationException("The specified bullet is already part of another scene.");

        _bullets.Add(bullet);
        // Setting the parent after the list add means the bullet is already in the list when it
        // becomes part of the simulation.
        bullet.Parent = Sim;
    }


    /// <summary>
    /// Removes the specified <see cref="Bullet"/> from this collection.
    /// </summary>
    /// <param name="bullet">The <see cref="Bullet"/> to remove. Must not be <c>null</c>, and
    /// must be a child of this <see cref="Simulation.SimRoot"/>.</param>
    /// <exception cref="ArgumentNullException"><c>bullet</c> is <c>null</c>.</exception>
    /// <exception cref="InvalidOperationException"><c>bullet</c> is not part of this scene tree.</exception>
    public void Remove(Bullet bullet)
    {
        if (bullet == null)
            throw new ArgumentNullException(nameof(bullet));

        // Only bullets rooted in this simulation can be removed; the list entry goes first, then
        // the bullet is detached from the scene.
        if (bullet.Root != Sim)
            throw new InvalidOperationException("The specified bullet is not part of this scene.");

        _bullets.Remove(bullet);
        bullet.Parent = null;
    }


    // Implementation of IReadOnlyCollection<Bullet>.
    IEnumerator IEnumerable.GetEnumerator() => _bullets.GetEnumerator();
    public IEnumerator<Bullet> GetEnumerator() => _bullets.GetEnumerator();
}
