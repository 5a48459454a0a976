/*
 * Gathers Ship behaviour for spreading random damage over parts, timed invulnerability that
 * follows split-off pieces, allegiance colour and camera focus, string labels, the interface
 * members used for targeting, camera framing, selection and editor moves, three ways to clone a
 * ship, and loading saved ship data. Damage works in rounds: parts are drawn at random without
 * repeats, and the round's picks are damaged before the candidate list is refilled.
 * Invulnerability hooks each ship's split event, so pieces that break off during the wait are
 * covered and later reset too. Loading wraps texture data in a stream, checks a header to pick the
 * binary or text format, gunzips it, and upgrades the resulting node.
 */
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.IO;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts.Thrusters;
using Garvetix.Ships.Parts.Weapons;
using static Garvetix.Settings;

namespace Garvetix.Ships
{
    internal partial class Ship
    {
        /// <summary>
        /// The expected number of hits is damageChancePerPart times the number of parts that pass
        /// the filter. Example: 10 parts at 0.25 gives 2.5 chances, so two certain picks and a
        /// third with probability 0.5. A chance above 1 runs more rounds than there are parts. With
        /// 4 parts at 1.5 there are 6 picks, so every part is hit once and two parts are hit again.
        /// </summary>
        public void ApplyContinuousDamage(float damageChancePerPart, float damageFractionPerPart, MultiMediaEffectRules mediaEffects = null, Predicate<Part> partFilter = null)
        {
            using var partsToDamage = TempList<Part>.Alloc();
            using (var candidates = TempList<Part>.Alloc())
            {
                var count = partFilter != null ? Parts.Count(p => partFilter(p)) : Parts.Count;
                for (float chancesLeft = damageChancePerPart * count; chancesLeft > 0; chancesLeft--)
                {
                    // An empty candidate list means either the first pass or a finished round.
                    // Pending picks are damaged before the refill, so a part can be chosen again
                    // only in a later round. If no part passes the filter, the method returns; the
                    // pending list is already flushed, so no picks are lost.
                    if (candidates.Count == 0)
                    {
                        DamageSelectedParts();
                        // fill temp list with all parts
                        FillWithParts(candidates);
                        if (candidates.Count == 0)
                            return;
                    }
                    // Every whole chance always picks. The fractional remainder picks only if a
                    // random draw falls below it.
                    if (chancesLeft > 1 || Sim.Rand.Single() < chancesLeft)
                    {
                        var i = Sim.Rand.Int32(0, candidates.Count - 1);
                        var part = candidates[i];
                        // Removing the pick keeps it from being drawn twice in the same round.
                        candidates.RemoveAt(i);
                        partsToDamage.Add(part);
                    }
                }
                // Applies the damage for the last, possibly partial, round.
                DamageSelectedParts();
                return;
            }

            // Clears the list after damaging, so this can be called once per round without hitting
            // a part twice.
            void DamageSelectedParts()
            {
                foreach (var part in partsToDamage)
                    Parts.DamagePartByFractionOfMaxHealth(part, damageFractionPerPart, null, mediaEffects);
                partsToDamage.Clear();
            }

            void FillWithParts(TempList<Part> list)
            {
                foreach (var part in Parts)
                {
                    if (partFilter == null || partFilter(part))
                        list.Add(part);
                }
            }
        }
        /// <summary>
        /// Makes the ship, and every piece that splits off it meanwhile, invulnerable for a logical
        /// duration; a zero or negative duration does nothing.
        /// </summary>
        public async void SetTemporaryInvulnerability(Time duration)
        {
            if (duration <= Time.Zero)
                return;
            // Saving stays blocked until the whole wait ends. With no Game the using holds null
            // and nothing is blocked.
            using var savingBlocker = Game?.BlockGameSaving();
            // Holds every ship made invulnerable, including pieces split off later, so all of them
            // are reset and unsubscribed.
            using var ships = TempList<Ship>.Alloc();
            MakeInvulnerable(this);
            await Sim.UntilLogicalTimeElapsed(duration);
            foreach (var ship in ships)
            {
                ship.SelfInvulnerable = false;
                ship.StructureContiguity.ShipSplit -= OnShipSplit;
            }

            // Subscribing each new piece to its own split event lets pieces that split again be
            // covered as well.
            void MakeInvulnerable(Ship ship)
            {
                ship.SelfInvulnerable = true;
                ships.Add(ship);
                ship.StructureContiguity.ShipSplit += OnShipSplit;
            }

            void OnShipSplit(Ship oldShip, Ship newShip) => MakeInvulnerable(newShip);
        }

        public override string ToString()
        {
            // Doubled braces are literal, so this gives text like {Ship: Name #42}.
            return $"{{Ship: {Name} #{UniqueID}}}";
        }

        public Circle GetWorldBoundingCircle(float extend = 2f)
            => Parts.GetWorldBoundingCircle(extend);

        public float GetWorldBoundingRadius(float extend)
            => Parts.GetWorldBoundingRadius(extend);

        /// <summary>
        /// Checked in order: local player, then enemy, then ally, then neutral. brightenNeutral
        /// only affects the neutral case.
        /// </summary>
        public Color GetAllegianceColor(bool brightenNeutral = false)
        {
            if (IsLocalPlayerShip)
                return GetCurrentPlayerColor();
            if (IsEnemiesWithLocalPlayer)
                return GetCurrentEnemyColor();
            if (IsAlliesWithLocalPlayer)
                return GetCurrentAllyColor();
            if (!brightenNeutral)
                return GetCurrentNeutralColor();
            return GetCurrentNeutralColor().Brighten();
        }

        public async void FocusCamera()
        {
            // If the map is open, the view first jumps to the current node and then waits until
            // the map display factor falls to zero. Focusing is skipped entirely while a node jump
            // is already running.
            if (Game?.ShowMap == true)
            {
                if (Game.IsDoingNodeJump)
                    return;

                Game.JumpToNode(Game.CurrentMapNode, false, null);

                while (Game.MapDisplayFactor > 0)
                    await Game.UntilInput(1);
            }

            Sim.Camera.ViewController.FocusOn(this, false, true, false, false, false, false, true, true);
        }

        public Modes.Career.Missions.MissionAssociation GetMissionAssociation(out Modes.Career.Missions.Mission mission)
        {
            // Only career mode has missions; in other modes the result is None and mission is
            // null.
            if (Game?.Mode is Modes.Career.CareerGameModeManager career)
                return career.Missions.GetMissionAssociation(this, out mission);

            mission = null;
            return Modes.Career.Missions.MissionAssociation.None;
        }

        public void AddLabel(string label)
        {
            // Labels live in the static s_labels table keyed by ship. Adding an existing label
            // leaves the set unchanged.
            var labels = s_labels.GetOrCreateValue(this);
            _ = labels.Add(label);
        }
        public bool RemoveLabel(string label)
        {
            // Returns false both when the ship has no label set and when the label is absent.
            return s_labels.TryGetValue(this, out var labels)
                && labels.Remove(label);
        }
        public bool HasLabel(string label)
        {
            return s_labels.TryGetValue(this, out var labels)
                && labels.Contains(label);
        }
        /// <summary>
        /// Because of the Conditional attribute, calls to this are removed from builds without
        /// DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public void AssertOnShipThread()
        {
        }

        #region ITarget
        Direction ITarget.DetWorldRotation => DetRotation;
        Vector2 ITarget.WorldVelocity => new Vector2(Physics.Body.LinearVelocity);
        Angle ITarget.AngularVelocity => (Angle)Physics.Body.AngularVelocity;
        Vector2 ITarget.WorldAcceleration => Thrusters.WorldLinearAcceleration;
        Angle ITarget.AngularAcceleration => Thrusters.AngularAcceleration;
        Vector2 ITarget.WorldCenterOfMass => new Vector2(Physics.Body.WorldCenter);
        /// <summary>
        /// Damping is reported only while the ship has zero thrust; otherwise drag counts as 0.
        /// </summary>
        float ITarget.LinearDrag => Thrusters.HasZeroThrust ? Physics.Body.LinearDamping : 0;
        float ITarget.AngularDrag => Thrusters.HasZeroThrust ? Physics.Body.AngularDamping : 0;
        Ship ITarget.Ship => this;
        bool ITarget.ExistsInSim(SimRoot sim, bool allowNullSim) => ExistsInSim(sim, true, allowNullSim);
        #endregion

        #region IFocusTarget
        /// <summary>
        /// While the build toolbox is editing blueprints, focus centres on the blueprint parts
        /// instead of the physical ship.
        /// </summary>
        Vector2 IFocusTarget.WorldCenter
            => Game?.Gui.ShipGui.BuildToolbox.SelfActive == true
            && Game.Gui.ShipGui.BuildToolbox.IsEditingBlueprints
            ? BlueprintParts.WorldCenter
            : WorldCenter;
        /// <summary>
        /// A ship with no physics body reports zero velocity.
        /// </summary>
        Vector2 IFocusTarget.WorldVelocity => new Vector2(Physics.Body?.LinearVelocity ?? Vector2.Zero);
        /// <summary>
        /// Counts as present if it is in the sim or selected, and also shown on the minimap or
        /// within the local player's sight.
        /// </summary>
        bool IFocusTarget.ExistsInScene(SceneRoot scene)
            => (ExistsInSim((SimRoot)scene, true) || IsSelected)
            && (ShowOnMinimap || IsWithinSightOfLocalPlayer);
        #endregion

        #region IFrameOfReference
        bool IFrameOfReference.AllowZoomAtCursor => false;
        IFrameOfReference IFrameOfReference.SelectionRectFrameOfReference => this;
        bool IFrameOfReference.ExistsInScene(SceneRoot scene) => ((IFocusTarget)this).ExistsInScene(scene);
        bool IFrameOfReference.ShouldCancel(BaseViewController viewController)
        {
            // Focus on this ship or its parts always keeps the frame.
            if (viewController.IsFocusedOnShipOrParts(this, true))
                return false;
            // Without sticky focus (Camera tab) the game's view leaves the ship as soon as it no longer
            // focuses on it, as when the view is moved; with it, the view rides the ship while over it.
            if (!StickyFocus && viewController is ViewController && viewController.FrameOfReference == this)
                return true;

            // Otherwise the frame lasts while the view stays inside the parts' bounding circle.
            // Out of sight, the radius shrinks to 0.1, so the frame holds only right at the
            // centre.
            var rect = new Circle(Parts.WorldCenter, IsWithinSightOfLocalPlayer ? Parts.WorldBoundingRadius : 0.1f);
            return !rect.Contains(viewController.Node.WorldLocation);
        }
        Vector2 IFrameOfReference.GetVelocityAtWorldPoint(Vector2 point) =>
            new(Physics.Body.GetLinearVelocityFromWorldPoint(point));
        #endregion

        #region IFrameOfRotation
        event EventHandler<EventArgs> IFrameOfRotation.WorldRotationChanged
        {
            add => WorldTransformChanged += value;
            remove => WorldTransformChanged -= value;
        }
        /// <summary>
        /// Rotation zero for the camera is the flight direction turned ninety degrees.
        /// </summary>
        Direction IFrameOfRotation.FRZeroRotation => FlightDirection + (float)Angle.Ninety;
        bool IFrameOfRotation.ExistsInScene(SceneRoot scene) => ((IFocusTarget)this).ExistsInScene(scene);
        bool IFrameOfRotation.ShouldCancel(BaseViewController viewController) => ((IFrameOfReference)this).ShouldCancel(viewController);
        #endregion

        #region ISelectableSimObject
        /// <summary>
        /// A missing bounding rect falls back to the default rect before being moved to world space
        /// and inflated by 1 on each axis.
        /// </summary>
        RotRect ISelectableSimObject.SelectionRect => TransformShapeToWorld<RotRect>(Parts.BoundingRect ?? default).Inflate(1, 1);
        bool ISelectableSimObject.IntersectsWith(RotRect rr) => Parts.IntersectsWithWorldShape(rr);
        #endregion

        #region IDeletableSimObject
        void IDeletableSimObject.DeleteSelf() => Sim.Ships.Remove(this);
        #endregion

        #region ITransformableSimObject
        float ITransformableSimObject.WorldScale => WorldUniformScale;
        bool ITransformableSimObject.CanScale => false;
        /// <summary>
        /// Refuses the move, changing nothing, when any other ship overlaps a circle of this ship's
        /// bounding radius at the target centre. On success, the transform and physics body are
        /// set, all velocities are zeroed, and the ship's position is refreshed in Sim.Ships. A
        /// move command to the new pose, without collision avoidance, is then queued.
        /// </summary>
        bool ITransformableSimObject.SetLocalTransform(Vector2 localCenter, Direction localRot, float localScale)
        {
            var r = new Circle(localCenter, WorldBoundingRadius);
            using (var roiShips = TempList<Ship>.Alloc())
            {
                Sim.Ships.DetFindIntersectingWith(r, roiShips, false, null, s => s != this);
                if (roiShips.Count > 0)
                    return false;

                Rotation = localRot;
                WorldCenter = localCenter;
                Physics.Body.Position = WorldLocation;
                Physics.Body.Rotation = (float)localRot;
                Physics.Body.AngularVelocity = 0f;
                Physics.Body.LinearVelocity = Vector2.Zero;
                Physics.Body.AngularVelocity = 0f;
                Sim.Ships.RefreshShipPosition(this);
                var command = new MoveCommand(this, Commands.AllocGlobalCommandID(), DetWorldCenter, DetRotation, collisionAvoidance: false, isTentative: false);
                Commands.EnqueueCommand(command);

                // In the case that this ship is the focus of the camera,
                // update the camera controls. This leaves the focus of the camera the same.
                if (Sim.Camera.ViewController.FrameOfReference is AutoTrackingFrameOfReference autoTracking)
                    autoTracking.OnShipTeleported(this);

                return true;
            }
        }
        /// <summary>
        /// Scale is ignored, matching CanScale being false.
        /// </summary>
        void ITransformableSimObject.DrawGhost(Vector2 worldCenter, Direction worldRot, float worldScale, Color color) =>
            Renderer.DrawShipGhost(worldCenter, worldRot, color);
        #endregion

        #region Cloning
        /// <summary>
        /// Clone parts and crew, randomize ID's
        /// </summary>
        public static Ship CloneFromBlueprints(Ship prototype, int playerIndex = 0, bool cloneAesthetics = true, bool blueprintsOnly = false, bool spawnCrew = true, bool initializeToMax = false, bool builtByPlayer = false, ulong? randSeed = null)
        {
            if (prototype is null)
                throw new ArgumentNullException(nameof(prototype));

            // Builds a fresh ship from the prototype's rules and plain name, using the given
            // player index and seed.
            var ship = new Ship(prototype.Rules, prototype.Metadata.PlainShipName, playerIndex, randSeed);

            ship.Roles.CopyRolesFrom(prototype.Roles);
            ship.Metadata.Author = prototype.Metadata.Author;
            ship.Metadata.Description = prototype.Metadata.Description;
            ship.Metadata.CopyPartMetadataFrom(prototype.Metadata);

            if (cloneAesthetics)
            {
                // Decal layers are copied by index, so the prototype must have at least as many
                // layers as the new ship.
                for (int i = 0; i < ship.DecalLayers.Length; i++)
                    ship.DecalLayers[i].CopyDecalsFrom(prototype.DecalLayers[i]);
                ship.Metadata.CopyAestheticsFrom(prototype.Metadata);
            }

            foreach (var blueprint in prototype.BlueprintParts)
                _ = ship.BlueprintParts.CreateBlueprintPart(blueprint.Rules, blueprint.Location, blueprint.Rotation, blueprint.FlipX);

            foreach (var blueprint in prototype.BlueprintDoors)
                _ = ship.BlueprintDoors.CreateBlueprintDoor(blueprint.Rules, blueprint.Location, false);

            // Culling runs only after all blueprint parts and doors have been created.
            ship.Metadata.CullPartMetadata();

            // Physical parts, and crew if spawnCrew is set, come from the blueprints unless
            // blueprintsOnly is set.
            if (!blueprintsOnly)
                ship.MatchPhysicalToBlueprints(spawnCrew, builtByPlayer);

            if (initializeToMax)
                ship.InitializeToMax(true, true);

            // Weapons snap to their targets at once instead of turning from their default aim.
            ship.Weapons.InstantAimAtTargets();

            return ship;
        }
        /// <summary>
        /// Copies only name, rules, player index, pose and self-destruct state; no parts or
        /// blueprints are copied.
        /// </summary>
        public static Ship CloneEmptyFrom(Ship cloneFrom, ulong? randSeed = null)
        {
            var ship = new Ship(cloneFrom.Rules, cloneFrom.Metadata.PlainShipName, cloneFrom.Metadata.PlayerIndex, randSeed);
            ship.Location = cloneFrom.DetLocation;
            ship.Rotation = cloneFrom.DetRotation;
            ship.IsSelfDestructing = cloneFrom.IsSelfDestructing;
            return ship;
        }
        public static Ship CloneExactFrom(Ship existing, int? playerIndex = null, ulong? randSeed = null)
        {
            if (existing is null)
                throw new ArgumentNullException(nameof(existing));
            // A full serializer round trip through an OBNode gives an independent copy. Player
            // index and seed are changed only afterwards, if given.
            var node = new OBNode();
            App.ObjectBitsSerializer.Write(node, existing);
            var ship = App.ObjectBitsSerializer.Read<Ship>(node);
            if (playerIndex is int idx)
                ship.Metadata.PlayerIndex = idx;
            if (randSeed is ulong seed)
                ship.Rand.Reseed(seed);
            return ship;
        }
        #endregion

        #region IO
        public static Stream LoadStream(TextureData data)
        {
            if (data is null)
                throw new ArgumentNullException(nameof(data));

            // A ship file stored as texture data is read through a stream over that data.
            return new TextureDataStream(data);
        }
        public static Stream LoadStream(string filepath)
        {
            var data = TextureData.LoadFrom(filepath);
            return LoadStream(data);
        }
        public static byte[] LoadBytes(string filepath)
        {

            using var stream = LoadStream(filepath);
            // Capacity comes from the stream length cast to int.
            using var ms = new MemoryStream((int)stream.Length);
            stream.CopyTo(ms);
            return ms.ToArray();
        }
        public static OBNode LoadOBNode(TextureData data)
        {
            if (data is null)
                throw new ArgumentNullException(nameof(data));
            using var stream = LoadStream(data);
            return LoadOBNode(stream);
        }
        public static OBNode LoadOBNode(Stream stream)
        {
            OBNode node;

            // A matching header marks gzipped ObjectBits data. Anything else is read as gzipped
            // ObjectText and converted to a node.
            if (Extensions.CheckHeader(stream, SAVE_FILE_HEADER))
            {
                using var ms = stream.DecompressGzip();
                node = new OBNode(ms);
            }
            else
            {
                using var ms = stream.DecompressGzip();
                var ot = new OTFile(ms);
                node = SavedShipUpgrader.ConvertFromObjectText(ot);
            }

            // Both formats pass through the upgrader, so callers always get the current node
            // layout.
            SavedShipUpgrader.Upgrade(node);
            return node;
        }
        #endregion
    }
}
