using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;

namespace Garvetix.Ships.AI
{
    /// <summary>
    /// Used by AI Ships to tell themselves where to fly, based on a few AIParameters.
    /// For example, patrolling around WorldOrigin+PatrolRadius, or going home to their friendly Station.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    internal abstract class AIStrategyModule : IDisposable
    {
        /// <returns>False means we skip updating all other AI modules when false</returns>
        public abstract bool Update(Ship ship, ShipAI ai);

        #region Clone

        /// <summary>
        /// Makes a copy of this module that works with the given parameters.
        /// </summary>
        public abstract AIStrategyModule Clone(AIParameters parameters);

        #endregion

        #region Events

        /// <summary>
        /// Lifecycle hooks for the ship this module is attached to; they do nothing unless
        /// overridden.
        /// </summary>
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
    /// Rules read from data that create a strategy module. The concrete type is chosen by the
    /// "Type" field.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    [SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")]
    internal abstract class AIStrategyModuleRules
    {
        public abstract AIStrategyModule CreateModule(AIParameters parameters);
    }
}
