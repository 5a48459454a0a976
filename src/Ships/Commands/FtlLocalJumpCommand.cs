/*
 * Moves the ship by a local FTL jump to a destination that is either a ship or a stasis spawner in
 * the same simulation. While the command runs, UpdateImpl waits until the drives report ready, the
 * command is valid and, if asked, all off-ship crew are back, then starts the async DoJump
 * sequence. DoJump pays the fuel, plays the jump-out animation, removes the ship from the sim and
 * lists it as jumping, waits out the transit, places it near the destination and adds it back. For
 * human player ships, stasis content near the destination is preloaded while the command is active
 * and forced to spawn during transit.
 */
using Garvetix.Game;
using Garvetix.Generators.Simulation;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Commands
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "FtlLocalJump")]
    class FtlLocalJumpCommand : Command, ICrewWaitableCommand
    {
        /// <summary>
        /// Ships removed from each sim while in transit, keyed weakly on the SimRoot so a list
        /// lives no longer than its sim; DoJump adds and removes entries, and GetJumpingShips
        /// exposes them read-only.
        /// </summary>
        private static readonly ConditionalWeakTable<SimRoot, List<Ship>> s_jumpingShips
            = new ConditionalWeakTable<SimRoot, List<Ship>>();

        /// <summary>
        /// Preload handle for the destination area, set on activation or lazily in UpdateImpl, and
        /// disposed and cleared on deactivation.
        /// </summary>
        private IDisposable _preloadDisposer;

        public FtlLocalJumpCommandRules Rules
        {
            get { return GameApp.Rules.Commands.FtlLocalJump; }
        }

        [Serialize]
        public ObjectID DestinationID { get; private init; }
        [Serialize(Optional = true)]
        public bool WaitForCrew { get; set; }

        public override bool MustBeOnlyCommand
        {
            get { return true; }
        }
        /// <summary>
        /// While true, IsValid skips the fuel check and UpdateImpl does not start another jump;
        /// DoJump clears it briefly after the pre-jump delay so its validity re-check includes
        /// fuel.
        /// </summary>
        public bool IsDoingJump { get; private set; } = false;
        public float DistToDest
        {
            get
            {
                // Only ship destinations are found through this lookup, so a stasis spawner or a
                // missing destination yields 0.
                if (MetaShip.GetInSim(Sim, DestinationID) is MetaShip dest)
                {
                    return dest.DetWorldCenter.DistanceTo(Ship.DetWorldCenter);
                }
                return 0;
            }
        }

        public FtlLocalJumpCommand(Ship ship, CommandID id, ObjectID destinationID, bool waitForCrew = false)
            : base(ship, id, false)
        {
            this.DestinationID = destinationID;
            this.WaitForCrew = waitForCrew;
        }

        [GenericConstructor]
        public FtlLocalJumpCommand(GenericSerialReader reader) : base(reader) { }

        /// <summary>
        /// Valid when a destination resolves, the ship has FTL drives, the destination lies at
        /// least LocalJumpMinDistance outside the ship's bounding circle, and fuel covers the cost;
        /// before confirmation the destination must also be a usable FTL point for the ship's
        /// player.
        /// </summary>
        public override bool IsValid()
        {
            if (!base.IsValid()) { return false; }
            if (GetJumpDestination(!IsConfirmed) is Vector2 dest)
            {
                if (Ship.Ftl.HasFtlDrives)
                {
                    if (Ship.DetWorldBoundingCircle.DistanceTo(dest) >= Ship.Rules.LocalJumpMinDistance)
                    {
                        // During a jump the fuel has already been subtracted, so comparing the
                        // cost again could fail a jump that is under way.
                        return IsDoingJump || Ship.Ftl.GetFtlLocalJumpFuelCost(dest, out _) <= Ship.Ftl.GetTotalFuel();
                    }
                }
            }
            return false;
        }

        public override Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin)
        {
            return Ship.DetWorldCenter;
        }

        public override (Vector2 loc, Direction? rot) GetDestination()
        {
            Vector2 loc = Ship.DetWorldCenter;
            Direction rot;
            if (GetJumpDestination() is Vector2 dest)
            {
                // The hull rotation that makes the flight direction point at the target; the
                // location stays at the ship's center because the ship does not fly there.
                rot = loc.DirectionTo(dest) - Ship.FlightDirection;
            }
            else
            {
                rot = Ship.DetRotation;
            }
            return (loc, rot);
        }

        public override void GetWorldDestinations(List<(Vector2 loc, Direction rot, Time arrivalTime, Color color)> dests, Vector2 origin)
        {
            Vector2 loc = Ship.WorldCenter;
            Direction rot;
            if (GetJumpDestination() is Vector2 dest)
            {
                rot = loc.DirectionTo(dest) - Ship.FlightDirection;
            }
            else
            {
                rot = Ship.WorldRotation;
            }
            // One entry at the ship's current world position, with the time the command was given
            // as arrival time.
            dests.Add((loc, rot, this.PlayerTimeGiven, this.Rules.CommandColor));
        }

        public override bool TryGetIconInfo(out ISprite icon, out float value, out IconValueMode mode)
        {
            icon = this.Rules.FtlReadinessIcon;
            // Shows full readiness once the jump has begun, since drive readiness no longer
            // matters then.
            value = this.IsDoingJump ? 1 : this.Ship.Ftl.FtlReadinessProgress;
            mode = IconValueMode.Percentage;
            return true;
        }

        public override void SetThrusterActivations()
        {
            // With no resolvable destination the thrusters are left untouched.
            if (this.GetJumpDestination() == null) return;
            var rotActivation = this.GetDesiredRotationalSRA(null, out var rotationForAngle);
            var linear = this.GetDesiredLinearSRA(Vector2.Zero, Angle.Zero, false, out _, default, 0, default, false);
            // Linear and rotational activations are packed into one vector before being committed
            // to the thrusters together.
            var totalSRA = new Vector3(linear, rotActivation);

            this.Ship.Thrusters.CalculateDesiredSRA(totalSRA, false);
            this.Ship.Thrusters.CommitActivationLevels();
        }

        public Vector2? GetJumpDestination(bool checkIsUsable = false)
        {
            // A jump destination may be objects of two types. Check both.
            if (Sim is SimRoot sim)
            {
                // First check ships
                if (sim[DestinationID] is Ship destShip)
                {
                    // Ships are checked before stasis spawners, so an ID matching both resolves to
                    // the ship.
                    if (!checkIsUsable || destShip.IsUsableFtlPointFor(Ship.Metadata.PlayerIndex))
                    {
                        return destShip.DetWorldCenter;
                    }
                }

                // Next check stasis landmarks
                if (sim.Stasis[DestinationID] is StasisSpawner spawner)
                {
                    // A spawner with no landmark counts as unusable when usability is checked.
                    if (!checkIsUsable || (StasisLandmark.GetLandmark(spawner)?.IsUsableFtlPointFor(Ship.Metadata.PlayerIndex) ?? false))
                    {
                        return spawner.Location;
                    }
                }
            }
            // Also reached when Sim is not a SimRoot.
            return null;
        }

        public static IReadOnlyList<Ship> GetJumpingShips(SimRoot sim)
        {
            if (sim is null) throw new ArgumentNullException(nameof(sim));

            // Returns the live list, created empty the first time a sim is asked about.
            return s_jumpingShips.GetOrCreateValue(sim);
        }
        
        protected override void EffectsActivated()
        {
            if (this.Ship.IsHumanPlayerShip)
            {
                if (GetJumpDestination() is Vector2 loc)
                {
                    _preloadDisposer = this.Sim.Stasis.StartPreloadingNear(loc);
                }
            }
        }

        protected override void EffectsDeactivated()
        {
            _preloadDisposer?.Dispose();
            _preloadDisposer = null;
        }

        protected override void UpdateImpl(ref Command replacementCommand)
        {
            if (this.Ship.IsHumanPlayerShip)
            {
                if (GetJumpDestination() is Vector2 loc)
                {
                    // Starts preloading only if none is held, covering a destination that did not
                    // resolve at activation.
                    _preloadDisposer ??= this.Sim.Stasis.StartPreloadingNear(loc);
                }
            }

            if (this.IsDoingJump == false && this.Ship.Ftl.IsReadyToJump && this.IsValid())
            {
                if (WaitForCrew)
                {
                    // Returns with the flag still set, so the check repeats each update until no
                    // crew are assigned off ship; clearing it afterwards stops later updates from
                    // waiting again.
                    if (this.Ship.Crew.OffShipAssigned.Count > 0)
                    {
                        return;
                    }

                    WaitForCrew = false;
                }

                this.DoJump();
            }
        }

        /// <summary>
        /// Started from UpdateImpl without being awaited, so it runs across several updates on sim
        /// time.
        /// </summary>
        async void DoJump()
        {
            this.IsDoingJump = true;

            var sim = this.Sim;

            Direction dir;
            bool cameraFocus;
            // Game saving stays blocked until the ship is back in the sim or the sequence exits
            // early; the finally releases it.
            GameRoot.GameSavingUnblocker? blocker = this.Game?.BlockGameSaving();
            try
            {
                await sim.UntilLogicalTimeElapsed(this.Rules.PreJumpDelay);

                this.IsDoingJump = false;

                // If the ship left the sim or the command became invalid, the jump is abandoned
                // with IsDoingJump false, so UpdateImpl may try again.
                if (!Ship.ExistsInSim(sim, true, false) || !this.IsValid()) { return; }
                if (GetJumpDestination() is not Vector2 destLoc) { return; }

                this.IsDoingJump = true;

                Ship.OnBeforeFtlJump();

                int fuelCost = Ship.Ftl.GetFtlLocalJumpFuelCost(destLoc, out _);
                Ship.Ftl.SubtractFuel(fuelCost);

                // Position and rotation are captured before removal; the rotation is restored on
                // arrival and the position sets which side of the destination the ship jumps in
                // on.
                var jumpOutLoc = Ship.DetWorldCenter;
                var rotation = Ship.DetRotation;

                dir = jumpOutLoc.DirectionTo(destLoc);

                // If we're selected, the camera will be going with us.
                cameraFocus = this.Ship.IsSelected;

                Ship.Renderer.AnimateFtlJumpOut(dir, null);
                await sim.UntilLogicalTimeElapsed(this.Rules.ShipRemoveDelay);

                if (!this.Ship.ExistsInSim(sim, true, false)) { return; }

                // A null disposable is allowed in using; for human ships the forced spawns end
                // only after the ship has been placed.
                IDisposable? dis = Ship.IsHumanPlayerShip ? sim.Stasis.ForceSpawnsNear(destLoc) : null;
                using (dis)
                {
                    sim.Ships.Remove(Ship, false, false, true);
                    var jumpingShips = s_jumpingShips.GetOrCreateValue(sim);
                    jumpingShips.Add(Ship);

                    var dest = sim.Ships[DestinationID];
                    // A destination ship still in the sim supplies its bounding circle; otherwise
                    // a zero-radius circle at the destination point is used, as for a stasis
                    // spawner.
                    var destCircle = dest?.DetWorldBoundingCircle ?? new Halfling.Geometry.Circle(destLoc, 0);

                    if (cameraFocus)
                    {
                        // The focus point uses App.Rand while the actual arrival uses sim.Rand, so
                        // the camera aims near, not necessarily exactly at, the arrival point.
                        Vector2 focusLoc = GetJumpInLoc(destCircle, jumpOutLoc, sim, App.Rand);
                        sim.Camera.ViewController.FocusOn(new FixedPointFocusTarget(focusLoc), false);
                        // Where it is closer, the view zooms out to show the jump from where it leaves, with the
                        // FTL buffer around it.
                        if (Settings.ZoomOutOnFtl)
                            sim.Camera.ViewController.ZoomOutToFit(new Vector2(focusLoc.DistanceTo(jumpOutLoc) * 2 * sim.Camera.ViewController.Rules.FTLZoomOutBufferMult));
                    }

                    await sim.UntilLogicalTimeElapsed(this.Rules.ShipTransitDelay);

                    Ship.WorldRotation = rotation;
                    // Placed before leaving the jumping list and before being added back to the
                    // sim.
                    Ship.WorldCenter = GetJumpInLoc(destCircle, jumpOutLoc, sim, sim.Rand);

                    jumpingShips.Remove(Ship);
                }
                sim.Ships.Add(Ship, true, false, true);
            }
            finally
            {
                blocker?.Dispose();
            }

            // Runs after saving is unblocked; a ship that was selected when it jumped is
            // reselected once the jump-in animation ends.
            await Ship.Renderer.AnimateFtlJumpIn(dir, null);

            if (!Ship.ExistsInSim(sim, true, false)) { return; }
            if (cameraFocus)
            {
                sim.PlayerInput.SelectShip(Ship, false);
            }
        }

        private Vector2 GetJumpInLoc(Halfling.Geometry.Circle destCircle, Vector2 jumpFrom, SimRoot sim, Rand rand)
        {
            // Stay a set distance outside the destination, on the side we're jumping from.
            destCircle.Radius += this.Rules.DestinationDistance;
            // Example: a destination circle of radius 50 at the origin with DestinationDistance
            // 100 becomes radius 150, and jumping from (1000, 0) clamps to (150, 0).
            Vector2 point = destCircle.ClampPoint(jumpFrom);

            // Find a place to spawn near that point. (It could be within another ship.)
            return ShipSpawner.GetSpawnLocation(sim, point, Ship.WorldBoundingRadius, rand);
        }

        protected override void DrawUnderlayImpl(Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool isPending)
        {
            base.DrawUnderlayImpl(origin, worldMouseLoc, cameraScale, pixelToWorldScale, isPending);
            if (GetJumpDestination() is Vector2 destLoc)
            {
                // Pulses between white and the rule color at the pulse interval, while the UV
                // offset scrolls with clock time scaled by camera scale.
                var colorFactor = Color.Lerp(Color.White, Rules.CourseLinePulseColorFactor, Mathx.Wave((float)App.Clock.Time, this.Rules.CourseLinePulseInterval));
                Rules.CourseLine.Draw(Ship.WorldCenter, destLoc, colorFactor, 0, Sim.Camera.UniformScale, -(float)App.Clock.Time * Rules.CourseLineUOffsetSpeed * cameraScale);
            }
        }

        protected override Command CloneSubclass(CommandID newID)
        {
            // Copies the destination and crew-wait flag only, so the clone starts with no jump in
            // progress.
            return new FtlLocalJumpCommand(this.Ship, newID, this.DestinationID, this.WaitForCrew);
        }

        protected override float GetPredictedArrivalTime(Command whoIsAsking)
        {
            return 0;
        }

        protected override BaseCommandRules GetCommandRules()
        {
            return Rules;
        }
    }
}
