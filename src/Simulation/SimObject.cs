using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Scene2D;

namespace Garvetix.Simulation;

/// <summary>
/// Represents a <see cref="SimNode"/> that carries a unique ID within its simulation.
/// </summary>
class SimObject : SimNode
{
    public interface ISimRootMembers
    {
        void OnSimObjectAdded(SimObject obj);
        void OnSimObjectRemoved(SimObject obj);
    }


    /// <summary>
    /// Gets the unique ID of this <see cref="SimObject"/>.
    /// </summary>
    public ObjectID UniqueID { get; private set; }


    /// <summary>
    /// Initializes a new instance of the <see cref="SimObject"/> class.
    /// </summary>
    public SimObject(ObjectID uniqueID = default, string name = "unnamed node")
        : base(name)
    {
        // A default ID is allowed here; a real ID is assigned once the object is rooted in a
        // simulation.
        this.UniqueID = uniqueID;
        this.Rooted += this.OnRooted;
        this.Unrooting += this.OnUnrooting;
    }

    public virtual void GetIntegrityHash(IntegrityHash iHash)
    {
        UniqueID.GetIntegrityHash(iHash);
    }


    private void OnRooted(object sender, RootEventArgs e)
    {
        if (Sim is not SimRoot sim)
            return;

        // A default or taken ID is replaced with random IDs from the simulation's generator until
        // a free one is found, so a loaded ID is kept unless it collides.
        while (UniqueID == default || sim.IsObjectIDAvailable(UniqueID) == false)
            UniqueID = ObjectID.NewRandom(sim.Rand);

        ((ISimRootMembers)sim).OnSimObjectAdded(this);
    }


    /// <summary>
    /// The simulation is told about the removal before unrooting, while Sim can still be reached.
    /// </summary>
    private void OnUnrooting(object sender, RootEventArgs e)
    {
        ((ISimRootMembers)Sim)?.OnSimObjectRemoved(this);
    }
}
