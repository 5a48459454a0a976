using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;

namespace Garvetix.Ships.AI
{
    /// <summary>
    /// Used for Ships to tell themselves what to do while in stasis.
    /// Mostly just various methods of pathfinding, or waiting.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    internal abstract class AIStasisModule
    {
        /// <returns>If true, we want to be flung out of stasis</returns>
        public abstract bool Update(SimRoot sim, StasisSpawner spawner, AIParameters parameters);

        #region Events

        /// <returns>True, if the module did something and wants to wait for something to happen in a later frame randomly. If true, Controller will stop ticking this ship in stasis until a random amount of milliseconds later.</returns>
        public virtual bool OnEnteringStasis(Ship ship, StasisSpawner spawner, bool alreadyActioned) { return false; }
        /// <returns>True, if the module did something and wants to wait for something to happen in a later frame randomly. If true, Controller will stop ticking this ship in stasis until a random amount of milliseconds later.</returns>
        public virtual bool OnLeavingStasis(Ship ship, StasisSpawner spawner, bool alreadyActioned) { return false; }

        #endregion

        #region IntegrityHash

        /// <summary>
        /// Adds nothing to the hash unless a subclass overrides this.
        /// </summary>
        public virtual void GetIntegrityHash(Game.Multiplayer.IntegrityHash iHash)
        {
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Writes the fields marked for reflective serialization; a null writer throws.
        /// </summary>
        public virtual void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.ReflectiveWrite(this);
        }
        public virtual void ReadFrom(GenericSerialReader reader)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            reader.ReflectiveRead(this);
        }

        #endregion
    }

    /// <summary>
    /// Rules read from data that create a stasis module. The concrete type is chosen by the "Type"
    /// field.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    [SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")]
    internal abstract class AIStasisModuleRules
    {
        public abstract AIStasisModule CreateModule(AIParameters parameters);
    }
}
