/*
 * Defines the abstract base for an order given to one ship, tying it to that ship, a unique ID and
 * a serialized form read and written through the "Ship" path plus reflective members. Public draw,
 * input and update entry points forward to protected Impl hooks that subclasses override, routing
 * drawing through AdjustmentCommand when one is set and giving attached widgets first claim on
 * input. The command manager flips the confirmed and displayed flags and signals queue and effect
 * lifecycle through explicit interface members. Shared steering helpers estimate rotational
 * acceleration toward a heading, gather and merge obstacles to avoid, and slow a ship so its
 * arrival matches other ships, using a rolling average of forward thrust ratios that Update
 * refreshes each tick.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Garvetix.Ships.Commands
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true, TypeFieldName = "Type", ValueFieldName = "")]
	internal abstract partial class Command : CommandManager.ICommandMembers, IGenericSerializable
	{
		/// <summary>
		/// Running sum of the values in _forwardThrustRatios, adjusted on every enqueue and dequeue
		/// so Update can average without re-summing the queue.
		/// </summary>
		private float _totalForwardThrustRatio;

		private readonly Ship p_ship;
		public Ship Ship
		{
			// Throws instead of returning null, so callers that may lack a ship must test HasShip
			// first.
			get => p_ship ?? throw new InvalidOperationException("This command does not have a ship.");
			private init => p_ship = value;
		}
		[MemberNotNullWhen(true, nameof(p_ship))]
		public bool HasShip => p_ship != null;

		public GameRoot? Game => p_ship?.Game;
		public SimRoot? Sim => p_ship?.Sim;

		[Serialize]
		public CommandID UniqueID
		{
			get;
			private set;
		}
		public abstract Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin);
		public Time PlayerTimeGiven
		{
			get;
			set;
		}
		public Command? AdjustmentCommand
		{
			get;
			set;
		}
		/// <summary>
		/// Calls GetCommandRules on every access rather than caching the result.
		/// </summary>
		public BaseCommandRules Rules => GetCommandRules();
		protected abstract BaseCommandRules GetCommandRules();

		public virtual bool MustBeOnlyCommand => false;

		[Serialize(Optional = true, OverrideSerializer = typeof(NullableCommandBinarySerializer), OverrideDeserializer = typeof(NullableCommandBinarySerializer))]
		public Command? RevertToCommand
		{
			get;
			set;
		}

		[Serialize(Optional = true)]
		public bool MatchArrivalTimesOfFormationFollowers
		{
			get;
			set;
		}

		private readonly List<CommandWidget> _widgets = new List<CommandWidget>();

		/// <summary>
		/// Maps a ship ID to the command ID on that ship whose arrival this command paces itself
		/// against, as read by GetArrivalTimeMatches. The property has no setter, so reading fills
		/// the existing dictionary.
		/// </summary>
		[Serialize(Optional = true, ReadContentOnly = true)]
		public Dictionary<ObjectID, CommandID> MatchArrivalTimesOf
		{
			get;
		} = new Dictionary<ObjectID, CommandID>();
		/// <summary>
		/// Starts at 1 and is recomputed by Update; it becomes NaN when the thrust history is
		/// empty, which GetArrivalTimeMatchFactor treats as no data.
		/// </summary>
		private float _avgForwardThrustRatio = 1.0f;
		/// <summary>
		/// Rolling window of recent clamped thrust ratios, capped at
		/// Ship.Rules.ForwardThrustRatioHistoryCount entries.
		/// </summary>
		private readonly Queue<float> _forwardThrustRatios = new Queue<float>();

		public bool IsConfirmed
		{
			get;
			private set;
		}
		/// <summary>
		/// Explicit interface members give the command manager write access while the public
		/// setters stay private.
		/// </summary>
		bool CommandManager.ICommandMembers.IsConfirmed
		{
			get => IsConfirmed;
			set => IsConfirmed = value;
		}

		public bool IsDisplayed
		{
			get;
			private set;
		}
		bool CommandManager.ICommandMembers.IsDisplayed
		{
			get => IsDisplayed;
			set => IsDisplayed = value;
		}

		public Time? AdjustingSince
		{
			get;
			set;
		}

		/// <summary>
		/// A tentative command gets PlayerTimeGiven = Time.MaxValue and any other gets
		/// Time.MinValue.
		/// </summary>
		protected Command(Ship ship, CommandID id, bool isTentative)
		{
			this.Ship = ship ?? throw new ArgumentNullException(nameof(ship));

			UniqueID = id;
			PlayerTimeGiven = (isTentative ? Time.MaxValue : Time.MinValue);
		}

		/// <summary>
		/// Ship is read from the "Ship" path before the reflective read, matching the layout
		/// WriteTo produces. PlayerTimeGiven is not a serialized member, so it is reset to
		/// Time.MinValue.
		/// </summary>
		protected Command(GenericSerialReader reader)
		{
			if (reader == null) throw new ArgumentNullException(nameof(reader));

			Ship = reader.ReadFromPath<Ship>("Ship");
			PlayerTimeGiven = Time.MinValue;

			reader.ReflectiveRead(this);
		}

		/// <summary>
		/// The dictionary's enumeration order is not guaranteed, so its entries are copied, sorted
		/// by key and then by value, and hashed in that order. Two commands with equal contents
		/// then produce the same hash whatever order the entries were added in. The count is hashed
		/// first.
		/// </summary>
		public virtual void GetIntegrityHash(IntegrityHash iHash)
		{
			UniqueID.GetIntegrityHash(iHash);
			RevertToCommand?.GetIntegrityHash(iHash);
			_avgForwardThrustRatio.GetIntegrityHash(iHash);
			MatchArrivalTimesOfFormationFollowers.GetIntegrityHash(iHash);
			MatchArrivalTimesOf.Count.GetIntegrityHash(iHash);
			if (MatchArrivalTimesOf.Count > 0)
			{
				using (TempList<KeyValuePair<ObjectID, CommandID>> matchArrivalTimesOf = TempList<KeyValuePair<ObjectID, CommandID>>.Alloc(MatchArrivalTimesOf))
				{
					matchArrivalTimesOf.Sort((kvp1, kvp2) =>
					{
						int result = kvp1.Key.CompareTo(kvp2.Key);
						if (result == 0)
							return kvp1.Value.CompareTo(kvp2.Value);
						else
							return result;
					});
					for (int i = 0; i < matchArrivalTimesOf.Count; i++)
					{
						matchArrivalTimesOf[i].Key.GetIntegrityHash(iHash);
						matchArrivalTimesOf[i].Value.GetIntegrityHash(iHash);
					}
				}
			}
		}
		/// <summary>
		/// Forwards to the virtual WriteTo and ignores the progress tracker and member arguments.
		/// </summary>
		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
		{
			WriteTo(writer);
		}

		/// <summary>
		/// The base copies only PlayerTimeGiven and the arrival-matching settings onto the subclass
		/// clone, so every other state must be copied by CloneSubclass.
		/// </summary>
		public Command Clone(CommandID newID)
		{
			Command clone = CloneSubclass(newID);
			clone.PlayerTimeGiven = PlayerTimeGiven;
			clone.MatchArrivalTimesOf.AddRange(MatchArrivalTimesOf);
			clone.MatchArrivalTimesOfFormationFollowers = MatchArrivalTimesOfFormationFollowers;
			return clone;
		}
		protected abstract Command CloneSubclass(CommandID newID);

		public virtual bool IsValid()
		{
			return HasShip;
		}

		public virtual bool IsSatisfied()
		{
			return false;
		}

		public virtual void OnShipPartsChanged(Vector2 centerAdjust)
		{

		}

		public virtual bool AlreadySatisfiesContext(CommandContext context)
		{
			return false;
		}

		public virtual Direction? GetCurrentIntendedRotation()
		{
			return GetDestination().rot;
		}

		public abstract void GetWorldDestinations(List<(Vector2 loc, Direction rot, Time arrivalTime, Color color)> dests, Vector2 origin);

		public virtual bool TryGetIconInfo([MaybeNullWhen(false)] out ISprite icon, out float value, out IconValueMode mode)
		{
			icon = null;
			value = 0f;
			mode = IconValueMode.None;
			return false;
		}

		/// <summary>
		/// While an adjustment is in progress, the adjustment command is drawn as pending in place
		/// of this one. widgetMode is not used here.
		/// </summary>
		public void DrawUnderlay(Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool widgetMode, bool isPending)
		{
			if (AdjustmentCommand != null)
			{
				AdjustmentCommand.DrawUnderlayImpl(origin, worldMouseLoc, cameraScale, pixelToWorldScale, isPending: true);
				return;
			}

			DrawUnderlayImpl(origin, worldMouseLoc, cameraScale, pixelToWorldScale, isPending);
		}
		/// <summary>
		/// Widgets are drawn after the overlay whether or not an adjustment command is drawn in its
		/// place.
		/// </summary>
		public void DrawOverlay(Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool widgetMode, bool isPending)
		{
			if (AdjustmentCommand != null)
			{
				AdjustmentCommand.DrawOverlayImpl(origin, worldMouseLoc, cameraScale, pixelToWorldScale, isPending: true);
			}
			else
			{
				DrawOverlayImpl(origin, worldMouseLoc, cameraScale, pixelToWorldScale, isPending);
			}

			for (int i = 0; i < _widgets.Count; ++i)
			{
				CommandWidget widget = _widgets[i];
				if (widget.ShouldShowWidget(widgetMode))
				{
					widget.Draw(pixelToWorldScale, origin);
				}
			}
		}
		/// <summary>
		/// Widgets are tried in the order they were added. Once one reacts, or if reacted was
		/// already true, every later widget is Reset instead of receiving input, and so is any
		/// widget hidden in the current mode. InputImpl runs only if nothing reacted. Example:
		/// widgets A and B where A returns true, so B is reset, InputImpl is skipped and true is
		/// returned.
		/// </summary>
		public bool Input(Vector2 origin, Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2? originScreenMouseLoc, float cameraScale, float pixelToWorldScale, bool widgetMode, bool appendMode, ref Command? replacementCommand, bool reacted)
		{
			for (int i = 0; i < _widgets.Count; ++i)
			{
				CommandWidget widget = _widgets[i];
				if (reacted == false && widget.ShouldShowWidget(widgetMode))
				{
					reacted |= widget.Input(pixelToWorldScale, origin, worldMouseLoc, ref replacementCommand, reacted);
				}
				else
					widget.Reset();
			}
			if (reacted == false)
				InputImpl(origin, worldMouseLoc, screenMouseLoc, originScreenMouseLoc, cameraScale, pixelToWorldScale, appendMode, ref replacementCommand);
			return reacted;
		}

		/// <summary>
		/// The average is refreshed before UpdateImpl so subclasses see the current value. Example:
		/// a queue of 0.5 and 1.0 with a total of 1.5 gives 0.75, and an empty queue gives NaN.
		/// </summary>
		public void Update(ref Command? replacementCommand)
		{
			_avgForwardThrustRatio = (_forwardThrustRatios.Count > 0 ? _totalForwardThrustRatio / _forwardThrustRatios.Count : float.NaN);
			UpdateImpl(ref replacementCommand);
		}

		protected virtual void Enqueued()
		{

		}
		protected virtual void Dequeued()
		{

		}

		protected virtual void EffectsActivated()
		{

		}
		protected virtual void EffectsDeactivated()
		{

		}
		/// <summary>
		/// Each explicit member forwards to the matching protected virtual hook.
		/// </summary>
		void CommandManager.ICommandMembers.Enqueued() => Enqueued();



		void CommandManager.ICommandMembers.Dequeued() => Dequeued();



		void CommandManager.ICommandMembers.EffectsActivated() => EffectsActivated();



		void CommandManager.ICommandMembers.EffectsDeactivated() => EffectsDeactivated();

		/// <summary>
		/// Writes Ship under the "Ship" path and then the reflective members, which is the layout
		/// the reader constructor expects.
		/// </summary>
		protected virtual void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null) throw new ArgumentNullException(nameof(writer));
			
			writer.WriteToPath("Ship", Ship);
			
			writer.ReflectiveWrite(this);
		}
		protected virtual void DrawUnderlayImpl(Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool isPending)
		{

		}
		protected virtual void DrawOverlayImpl(Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool isPending)
		{

		}
		protected virtual void InputImpl(Vector2 origin, Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2? originScreenMouseLoc, float cameraScale, float pixelToWorldScale, bool appendMode, ref Command? replacementCommand)
		{

		}
		protected virtual void UpdateImpl(ref Command? replacementCommand)
		{

		}
		public abstract (Vector2 loc, Direction? rot) GetDestination();
		protected abstract float GetPredictedArrivalTime(Command whoIsAsking);

		public virtual void HoldClickAdjust(Vector2 worldMouseLoc, Vector2 screenMouseLoc, Vector2 originScreenMouseLoc)
		{

		}
		public virtual void SetThrusterActivations()
		{

		}

		/// <summary>
		/// Only MoveCommand instances are passed on, and commands of any other type are left
		/// untouched.
		/// </summary>
		public static void SeparateCommands(IEnumerable<Command> commands, Vector2 center)
		{
			if (commands == null) throw new ArgumentNullException(nameof(commands));
			
			MoveCommand.SeparateMoveCommands(commands.OfType<MoveCommand>(), center);
		}

		/// <summary>
		/// Returns a requested change in angular velocity, clamped to the ship's maximum angular
		/// acceleration in each direction, and outputs the offset it steered by. With no desired
		/// rotation it only works to cancel the current spin.
		/// </summary>
		protected float GetDesiredRotationalSRA(Direction? desiredRot, out Angle smartRotOffset)
		{
			float curAngVel = Ship.Physics.Body.AngularVelocity;
			float desiredAngVel;
			if (desiredRot != null)
			{
				Direction actualDesiredRot = desiredRot.Value;

				// Figure out the shortest way to get to destRot
				Angle fwdRotOffset = Ship.DetRotation.PositiveAngleTo(actualDesiredRot);
				Angle backRotOffset = fwdRotOffset - Angle.ThreeSixty;

				// Now account for deceleration time
				float decel;
				float rampTime;
				// Thruster deceleration is queried only while spinning, in the direction opposite
				// the spin.
				if (curAngVel.Equals(0) == false)
				{
					(decel, rampTime) = Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(0, 0, -Mathx.Sign(curAngVel));
				}
				else
				{
					decel = 0;
					rampTime = 0;
				}
				// Deceleration is signed against the spin. Damping terms add to it only for an
				// offset lying in the direction of motion, because ApproximateDampingDeceleration
				// returns zero otherwise.
				decel *= -Mathx.Sign(curAngVel);
				decel -= ApproximateDampingDeceleration(fwdRotOffset, curAngVel, Ship.Rules.MinAngularDamping);
				decel -= ApproximateDampingDeceleration(backRotOffset, curAngVel, Ship.Rules.MinAngularDamping);
				float decelTime = CalculateDecelerationTime(curAngVel, decel, rampTime);
				// Angle covered while slowing linearly from curAngVel to zero over decelTime.
				float decelDist = decelTime * curAngVel / 2f;
				Angle fwdRotOffsetAdj = fwdRotOffset - decelDist;
				Angle backRotOffsetAdj = backRotOffset - decelDist;

				smartRotOffset = (Mathx.Abs(fwdRotOffsetAdj) <= Mathx.Abs(backRotOffsetAdj) ? fwdRotOffsetAdj : backRotOffsetAdj);

				desiredAngVel = (float)smartRotOffset * Ship.Rules.AngularVelocityCalculateFactor;
			}
			else
			{
				desiredAngVel = 0;
				smartRotOffset = Angle.Zero;
			}
			// RetroAngularVelocityCalculateFactor scales how much of the current spin the result
			// works to cancel.
			float angVelDiff = desiredAngVel - (curAngVel * Ship.Rules.RetroAngularVelocityCalculateFactor);

			angVelDiff = Mathx.Clamp(angVelDiff, -Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(0, 0, -1).MaxAcceleration, Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(0, 0, 1).MaxAcceleration);
			return angVelDiff;
		}

		/// <summary>
		/// The deceleration is signed opposite the velocity, so -v/a is positive, and half the ramp
		/// time is added for thrusters spinning up. Example: v=2, a=-4, ramp 0.5 gives
		/// 0.5+0.25=0.75. A zero deceleration returns 0 instead of dividing by zero.
		/// </summary>
		private static float CalculateDecelerationTime(float curVelocity, float maxDeceleration, float rampTime)
		{
			if (maxDeceleration.Equals(0))
				return 0;

			return -curVelocity / maxDeceleration + rampTime / 2f;
		}

		/// <summary>
		/// Appends to found without clearing it. The ship search radius is capped at the radar
		/// radius, while doodads are matched by tag against the full searchCircle.
		/// </summary>
		private void GetAvoidanceObjects(List<(Circle circle, Ship? ship, float mass, Vector2 velocity, bool isDoodad)> found, Circle searchCircle, bool alwaysDoMassCheck, Ship? ignoreShip)
		{
			using (TempList<Ship> tempShips = TempList<Ship>.Alloc())
			{
				Circle realSearchCircle = new Circle(searchCircle.Center, Mathx.Min(searchCircle.Radius, Ship.Sensors.RadarRadius));
				Sim.Ships.DetFindIntersectingWith(realSearchCircle, tempShips);
				foreach (Ship theirShip in tempShips)
				{
					if (ShouldIgnoreInAvoidanceCalculations(theirShip, ignoreShip, alwaysDoMassCheck))
						continue;

					found.Add((theirShip.DetWorldBoundingCircle, theirShip, theirShip.Physics.Body.Mass, theirShip.Physics.Body.LinearVelocity, false));
				}
				foreach (var doodad in Sim.Doodads.AvoidableDoodads)
				{
					if (doodad.MatchesTags(Rules.AvoidableDoodadTags))
					{
						Circle doodadCircle = doodad.WorldCircle;
						if (searchCircle.IntersectsWith(doodadCircle))
						{
							found.Add((doodadCircle, null, doodad.Mass, doodad.LinearVelocity, true));
						}
					}
				}
			}
		}

		/// <summary>
		/// A missing radius counts as infinity, so two nulls give +Infinity.
		/// </summary>
		private float GetMaxAvoidAngle(ref (float? avoidArcNearObjRadius, float? avoidArcFarObjRadius) state)
		{
			return Mathx.Min(state.avoidArcNearObjRadius ?? float.PositiveInfinity, state.avoidArcFarObjRadius ?? float.PositiveInfinity);
		}

		private float GetAvoidModeMaxVelocity()
		{
			return Ship.Physics.Body.LinearVelocity.Length() * Rules.AvoidModeVelocityFactorThreshold;
		}

		/// <summary>
		/// Skips this ship and ignoreShip. A ship lighter than the mass fraction is skipped only
		/// when the mass check is forced or the ship is junk, an enemy or not significant. Ships
		/// whose confirmed follow command is following this ship are also skipped.
		/// </summary>
		private bool ShouldIgnoreInAvoidanceCalculations(Ship theirShip, Ship? ignoreShip, bool alwaysDoMassCheck)
		{
			if (theirShip == Ship || theirShip == ignoreShip)
				return true;

			float insignificantMassThreshold = Ship.Physics.Body.Mass * Rules.AvoidInsignificantMassFactor;
			if ((alwaysDoMassCheck || theirShip.IsJunk || theirShip.IsEnemiesWith(Ship) || theirShip.IsSignificant == false) && theirShip.Physics.Body.Mass < insignificantMassThreshold)
			{
				return true;
			}

			if (theirShip.Commands.CurConfirmedCommand is FollowCommand followCmd && followCmd.IsFollowingConfirmed(Ship))
				return true;

			return false;
		}

		/// <summary>
		/// Merges two arcs into one that covers both, carrying over the points and radii belonging
		/// to whichever source edge became each new edge. Containment is measured positively from a
		/// near edge. Example: arc1 spans 0° to 30° and arc2 spans 20° to 50°. arc2's near edge
		/// lies inside arc1 but its far edge does not, so the result runs from 0° to 50°. When
		/// neither near edge lies inside the other arc, the narrower of the two spanning arcs is
		/// chosen.
		/// </summary>
		private static void BoundArcsWithPoints(in Arc arc1, in Arc arc2, out Arc newArc, in Vector2 arc1NearPoint, in Vector2 arc1FarPoint, in Vector2 arc2NearPoint, in Vector2 arc2FarPoint, out Vector2 newNearPoint, out Vector2 newFarPoint, float? arc1NearRadius, float? arc1FarRadius, float? arc2NearRadius, float? arc2FarRadius, out float? newNearRadius, out float? newFarRadius)
		{
			if ((float)arc1.NearEdge.PositiveAngleTo(arc2.NearEdge) <= (float)arc1.Width)
			{
				if ((float)arc1.NearEdge.PositiveAngleTo(arc2.FarEdge) <= (float)arc1.Width)
				{
					newArc = arc1;
					newNearPoint = arc1NearPoint;
					newFarPoint = arc1FarPoint;
					newNearRadius = arc1NearRadius;
					newFarRadius = arc1FarRadius;
					return;
				}
				else
				{
					newArc = Arc.FromEdges(arc1.NearEdge, arc2.FarEdge);
					newNearPoint = arc1NearPoint;
					newFarPoint = arc2FarPoint;
					newNearRadius = arc1NearRadius;
					newFarRadius = arc2FarRadius;
					return;
				}
			}
			else if ((float)arc2.NearEdge.PositiveAngleTo(arc1.NearEdge) <= (float)arc2.Width)
			{
				if ((float)arc2.NearEdge.PositiveAngleTo(arc1.FarEdge) <= (float)arc2.Width)
				{
					newArc = arc2;
					newNearPoint = arc2NearPoint;
					newFarPoint = arc2FarPoint;
					newNearRadius = arc2NearRadius;
					newFarRadius = arc2FarRadius;
					return;
				}
				newArc = Arc.FromEdges(arc2.NearEdge, arc1.FarEdge);
				newNearPoint = arc2NearPoint;
				newFarPoint = arc1FarPoint;
				newNearRadius = arc2NearRadius;
				newFarRadius = arc1FarRadius;
				return;
			}
			Arc selection1 = Arc.FromEdges(arc1.NearEdge, arc2.FarEdge);
			Arc selection2 = Arc.FromEdges(arc2.NearEdge, arc1.FarEdge);
			if ((float)selection1.Width <= (float)selection2.Width)
			{
				newArc = selection1;
				newNearPoint = arc1NearPoint;
				newFarPoint = arc2FarPoint;
				newNearRadius = arc1NearRadius;
				newFarRadius = arc2FarRadius;
				return;
			}
			else
			{
				newArc = selection2;
				newNearPoint = arc2NearPoint;
				newFarPoint = arc1FarPoint;
				newNearRadius = arc2NearRadius;
				newFarRadius = arc1FarRadius;
				return;
			}
		}

		/// <summary>
		/// Projects the obstacle onto the axis, using the convex hull for a ship and center ±
		/// radius otherwise. Example: a center of (3,4), an axis of (1,0) and a radius of 2 give
		/// [1,5].
		/// </summary>
		internal static Range<float> GetHullExtents(Vector2 axisNrml, Circle theirCircle, Ship? theirShip)
		{
			if (theirShip != null)
			{
				return theirShip.Parts.GetDetWorldConvexHullExtents(axisNrml);
			}
			float center = theirCircle.Center.ScalarProjectOnto(axisNrml);
			return new Range<float>(center - theirCircle.Radius, center + theirCircle.Radius);
		}

		/// <summary>
		/// Returns zero unless the velocity points toward dist. Two passes first estimate the
		/// travel time at the current speed, then recompute it with the speed reduced by the first
		/// deceleration estimate. If the reduced speed reaches zero the time is infinite and the
		/// earlier estimate is kept. Example: dist 10, vel 5 and damping 0.1 give 0.1 on the first
		/// pass and about 0.102 on the second.
		/// </summary>
		private static float ApproximateDampingDeceleration(float dist, float vel, float damping)
		{
			if (dist.Equals(0) || vel.Equals(0) || Mathx.Sign(dist) != Mathx.Sign(vel))
				return 0;

			float decel = 0;
			float dampingSqrd = damping.Squared();
			for (int attempt = 0; attempt < 2; ++attempt)
			{
				float time = dist * Mathx.Sign(vel) / Mathx.Max(Mathx.Sign(vel) * (vel - decel), 0);
				if (float.IsInfinity(time))
					break;

				decel = vel * dampingSqrd * time;
			}

			return decel;
		}

		/// <summary>
		/// A near-zero max thrust clears the history, so the next Update sets the average to NaN.
		/// Ratios are clamped to [0.05, 1], and once the window is full the oldest ratio is
		/// dequeued and subtracted.
		/// </summary>
		private void RecordForwardThrustRatio(float thrust, float maxThrust)
		{
			if (maxThrust <= 0.01f)
			{
				_forwardThrustRatios.Clear();
				_totalForwardThrustRatio = 0f;
			}
			else
			{
				float ratio = Mathx.Clamp(thrust / maxThrust, 0.05f, 1f);
				if (_forwardThrustRatios.Count >= Ship.Rules.ForwardThrustRatioHistoryCount)
				{
					_totalForwardThrustRatio -= _forwardThrustRatios.Dequeue();
				}
				_forwardThrustRatios.Enqueue(ratio);
				_totalForwardThrustRatio += ratio;
			}
		}

		/// <summary>
		/// Returns a factor from 0 to 1, where 1 means no slowing. Example: our time is 10×0.8=8
		/// and theirs is 20×1 minus a buffer of 4, giving 16, so the factor is 0.5. A null marker
		/// or a partner with infinite predicted time yields 0, and partners with no thrust history
		/// are skipped.
		/// </summary>
		private float GetArrivalTimeMatchFactor()
		{
			if (float.IsNaN(_avgForwardThrustRatio))
				return 1f;

			float ourPredArrivalTime = GetPredictedArrivalTime(this);
			if (float.IsPositiveInfinity(ourPredArrivalTime))
				return 1f;

			ourPredArrivalTime *= _avgForwardThrustRatio;

			using (TempList<Command> matches = TempList<Command>.Alloc())
			{
				GetArrivalTimeMatches(matches);
				if (matches.Count == 0)
					return 1f;

				float maxPredArrivalTime = 0f;
				foreach (var match in matches)
				{
					if (match is null)
						return 0f;

					float theirAvgThrustFact = match._avgForwardThrustRatio;
					if (float.IsNaN(theirAvgThrustFact))
						continue;

					float theirPredArrivalTime = match.GetPredictedArrivalTime(this);
					if (float.IsPositiveInfinity(theirPredArrivalTime))
						return 0f;

					theirPredArrivalTime *= theirAvgThrustFact;

					maxPredArrivalTime = Mathx.Max(maxPredArrivalTime, theirPredArrivalTime - Ship.Rules.ArrivalTimeOptimisticBuffer);
				}

				return Mathx.Clamp01(ourPredArrivalTime / maxPredArrivalTime);
			}
		}

		/// <summary>
		/// A same-team ship is matched only when its current confirmed command carries the recorded
		/// ID. If that command is confirmed but not yet current, the list is replaced by a single
		/// null, which GetArrivalTimeMatchFactor turns into 0. When
		/// MatchArrivalTimesOfFormationFollowers is set, formation follows of this ship that are
		/// current for their own ship are also added.
		/// </summary>
		private void GetArrivalTimeMatches(List<Command> matches)
		{
			foreach (var (shipID, cmdID) in MatchArrivalTimesOf)
			{
				Ship? ship = Sim.Ships[shipID];
				if (ship != null && ship.Metadata.Team == Ship.Metadata.Team && Ship.Commands.CanExecuteCommands)
				{
					Command? cmd = ship.Commands.CurConfirmedCommand;
					if (cmd != null)
					{
						if (cmd.UniqueID == cmdID)
						{
							matches.Add(cmd);
						}
						else if (ship.Commands.GetConfirmedCommand(cmdID) != null)
						{
							matches.Clear();
							matches.Add(null);
							return;
						}
					}
				}
			}
			if (MatchArrivalTimesOfFormationFollowers)
			{
				using (TempList<FollowCommand> followingFollows = TempList<FollowCommand>.Alloc())
				{
					FollowCommand.GetFollowsForShip(Ship, followingFollows);
					foreach (var follow in followingFollows)
					{
						if (follow.Ship.Metadata.Team == Ship.Metadata.Team && follow.IsFormation && Ship.Commands.CanExecuteCommands && follow.Ship.Commands.CurConfirmedCommand == follow)
						{
							matches.Add(follow);
						}
					}
				}
			}
		}

		/// <summary>
		/// Widgets are drawn and given input in the order they were added, and duplicates are not
		/// checked.
		/// </summary>
		protected void AddWidget(CommandWidget widget)
		{
			if (widget == null) throw new ArgumentNullException(nameof(widget));
			
			_widgets.Add(widget);
		}
	}
}
