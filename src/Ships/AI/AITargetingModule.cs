/*
 * Defines the base for an AI module that aims a ship's weapons, given the ship, its ShipAI and the
 * list of weapons to target, plus a rules type that creates the module from AIParameters.
 * Lifecycle hooks and the integrity hash default to no-ops. WriteTo and ReadFrom persist the
 * instance by reflection, throwing ArgumentNullException on a null writer or reader.
 */
using Garvetix.Ships.Parts.Weapons;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.AI
{
    /// <summary>
    /// Picks a targetpoint on a Weapon
    /// Based on AIParameters. Example: "I want to kill big ships near my fleet boss"
    /// </summary>
    internal abstract class AITargetingModule : IDisposable
    {
        #region Update

        public abstract void TargetWeapons(Ship ship, ShipAI ai, List<Weapon> weapons);

        #endregion

        #region Clone

        public abstract AITargetingModule Clone(AIParameters parameters);

        #endregion

        #region IntegrityHash

        public virtual void GetIntegrityHash(Game.Multiplayer.IntegrityHash iHash)
        {
        }

        #endregion

        #region Events

        public virtual void OnAttached(Ship ship) { }
        public virtual void OnDetaching(Ship ship) { }
        public virtual void OnEnteringStasis(Ship ship) { }
        public virtual void Dispose() { }

        #endregion

        #region Serialization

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
    /// Serialized polymorphically: the Type field names the derived rules class, whose CreateModule
    /// returns a targeting module for the parameters.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    [SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")]
    internal abstract class AITargetingModuleRules
    {
        public abstract AITargetingModule CreateModule(AIParameters parameters);
    }
}
