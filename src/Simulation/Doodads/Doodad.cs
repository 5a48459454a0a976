/*
 * Base class for simulation objects placed from a DoodadRules entry, which it keeps as Rules. It
 * writes itself as its object ID, the ID of its rules, then its reflectively serialized members.
 * Reading follows the same path, resolving the rules by ID from the game's loaded rules. As a
 * focus target it reports its world location and a zero velocity. It can bring the camera to
 * itself, first leaving the map view if that is showing.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Doodads {

    [ReflectiveSerialization (Explicit = true)]
    [SerialBaseType (Explicit = true)]
    class Doodad : SimObject, IGenericSerializable, IFocusTarget
    {
        public DoodadRules Rules { get; protected set; }

        /// <summary>
        /// Doodads count as stationary for camera tracking.
        /// </summary>
        Vector2 IFocusTarget.WorldCenter => WorldLocation;
        Vector2 IFocusTarget.WorldVelocity => Vector2.Zero;

        bool IFocusTarget.IsSignificant => true;

        public Doodad (DoodadRules rules, ObjectID id = default (ObjectID)) : base (id)
        {
            if (rules == null) throw new ArgumentNullException ("rules");
            Rules = rules;
        }

        [GenericConstructor]
        public Doodad (GenericSerialReader reader) : base (reader.ReadFromPath<ObjectID> ("ID", ReadFlags.Default, null, (MemberInfo) null))
        {
            if (reader == null) throw new ArgumentNullException ("reader");
            var doodadRulesID = reader.ReadFromPath<Garvetix.Data.ID<DoodadRules>> ("RulesID", ReadFlags.Default, null, (MemberInfo) null);
            DoodadRules rules;
            // An ID that no longer resolves among the loaded rules makes deserialization yield
            // null for this object, rather than a doodad without rules.
            if (!GameApp.Rules.TryGetDoodadRules (doodadRulesID, out rules)) throw new DeserializeAsNullException ();
            Rules = rules;
            reader.ReflectiveRead (this);
        }

        void IGenericSerializable.WriteTo (GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
        {
            WriteTo (writer);
        }

        /// <summary>
        /// ID and RulesID are written first under fixed paths so the generic constructor can read
        /// them before the reflective read of the other members.
        /// </summary>
        public virtual void WriteTo (GenericSerialWriter writer)
        {
            writer.WriteToPath ("ID", UniqueID, WriteFlags.Default);
            writer.WriteToPath ("RulesID", Rules.ID, WriteFlags.Default);
            writer.ReflectiveWrite (this);
        }

        /// <summary>
        /// As async void, callers cannot await this or see its exceptions. With the map showing, it
        /// jumps to the current map node and awaits Game.UntilInput(1) until MapDisplayFactor
        /// reaches zero, then focuses. It returns without focusing if a node jump is already under
        /// way. Without the map it focuses at once.
        /// </summary>
        public async void FocusCamera()
        {
            GameRoot game = Game;
            if (game != null && game.ShowMap)
            {
                if (Game.IsDoingNodeJump) return;
                Game.JumpToNode (Game.CurrentMapNode, false, null);
                while (Game.MapDisplayFactor > 0.0f)
                {
                    Task delayTask = Game.UntilInput (1);
                    await delayTask;
                }
            }
            Sim.Camera.ViewController.FocusOn (this, false, true, false, false, false, false, true, true);
        }

        /// <summary>
        /// Focusable only within the scene this doodad is currently attached to.
        /// </summary>
        bool IFocusTarget.ExistsInScene (SceneRoot scene)
        {
            return Root == scene;
        }
    }
}
