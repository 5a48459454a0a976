/*
 * Defines the base for an AI module that adjusts an AttackCommand's attack angle and its radius
 * and rotation, together with a rules type that creates the module from AIParameters. Lifecycle
 * hooks and the integrity hash are empty defaults. WriteTo and ReadFrom persist the instance by
 * reflection after rejecting a null writer or reader.
 */
using Garvetix.Ships.Commands;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;

namespace Garvetix.Ships.AI
{
    /// <summary>
    /// Tells AI how to fight against targets.
    /// What angle to pursue from.
    /// How far back from the target to be.
    /// Where to aim the weapons.
    /// Etc.
    /// </summary>
    internal abstract class AITacticsModule : IDisposable
    {
        /// <summary>
        /// Both update methods are abstract, so every concrete tactics module must supply each one.
        /// </summary>
        public abstract bool UpdateAttackAngle(AttackCommand ac, ShipAI ai);
        public abstract bool UpdateAttackRadiusAndRotation(AttackCommand ac, ShipAI ai);

        #region Clone

        public abstract AITacticsModule Clone(AIParameters parameters);

        #endregion

        #region Events

        public virtual void OnAttached(Ship ship) { }
        public virtual void OnDetaching(Ship ship) { }
        public virtual void OnEnteringStasis(Ship ship) { }
        public virtual void Dispose() { }

        #endregion

        #region IntegrityHash

        public virtual void GetIntegrityHash(Game.Multiplayer.IntegrityHash iHash)
        {
        }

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
    /// The serialized Type field picks the derived rules class; CreateModule then yields a tactics
    /// module for the given parameters.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    [SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")]
    internal abstract class AITacticsModuleRules
    {
        public abstract AITacticsModule CreateModule(AIParameters parameters);
    }
}
