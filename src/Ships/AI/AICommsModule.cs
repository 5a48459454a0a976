/*
 * Defines the base for a ship AI module that decides how a ship responds to calls, plus a rules
 * type that creates such a module from AIParameters. WillAnswerCall combines the offering queries
 * in sequence. The lifecycle hooks and Update are empty, so derived modules override only what
 * they need. State is saved and restored by reflective serialization of the instance.
 */
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.Missions;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;

namespace Garvetix.Ships.AI
{
    [ReflectiveSerialization(Explicit = true)]
    internal abstract class AICommsModule : IDisposable
    {
        #region Events

        public virtual void OnAttached(Ship ship) { }
        public virtual void OnDetaching(Ship ship) { }
        public virtual void OnEnteringStasis(Ship ship) { }
        public virtual void Dispose() { }

        #endregion

        #region Cloning

        public abstract AICommsModule Clone(AIParameters parameters);

        #endregion

        #region IntegrityHash

        public virtual void GetIntegrityHash(IntegrityHash iHash)
        {
        }

        #endregion

        #region Communication

        /// <summary>
        /// Returns true as soon as any offering query returns exactly true; a false from a query is
        /// treated like null and the next query is tried. Null means no answer, which is also the
        /// result when every query keeps its default.
        /// </summary>
        public virtual bool? WillAnswerCall(Ship caller, Ship callee)
        {
            // Checked before the enemy test and the offerings, so a callee preparing to jump never
            // answers even if it would trade.
            if (callee.Ftl.IsPreparingToJump)
                return null; // Cannot answer

            if (caller.IsEnemiesWith(callee))
                return null;

            if (WillTrade(caller, callee) == true)
                return true;

            if (WillProvideCrew(caller, callee) == true)
                return true;

            if (WillProvideMissions(caller, callee) == true)
                return true;

            if (WillProvideTechs(caller, callee) == true)
                return true;

            return null;
        }

        public virtual bool? WillTrade(Ship caller, Ship callee) => null;
        public virtual bool? WillHelpWithConstruction(Ship caller, Ship callee) => null;
        public virtual bool? WillAllowO2Refill(Ship ship, CrewSoul crew) => null;
        public virtual bool? WillProvideCrew(Ship caller, Ship callee) => null;
        public virtual bool? WillProvideMissions(Ship caller, Ship callee) => null;
        public virtual bool? WillProvideTechs(Ship caller, Ship callee) => null;
        /// <summary>
        /// Throws unless overridden, so mission lists come only from a derived module that supports
        /// them.
        /// </summary>
        public virtual MissionList GetProvidedMissions(Ship caller, Ship callee)
            => throw new NotSupportedException();
        public virtual MissionList GetPendingMissionRewards(Ship caller, Ship callee)
            => throw new NotSupportedException();
        
        #endregion

        public virtual void Update(Ship ship, ShipAI ai)
        {
        }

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
    /// Polymorphic rules entry: the serialized Type field selects the derived rules class, whose
    /// CreateModule builds a comms module for the given parameters.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    [SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")]
    internal abstract class AICommsModuleRules
    {
        public abstract AICommsModule CreateModule(AIParameters parameters);
    }
}
