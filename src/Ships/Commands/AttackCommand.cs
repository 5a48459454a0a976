using Halfling;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Geometry;
using Halfling.Timing;
using Halfling.Pooling;
using Halfling.Performance;
using System.Runtime.CompilerServices;
using Halfling.Input;
using Halfling.Collections;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Input;
using Garvetix.Simulation.Cameras;

namespace Garvetix.Ships.Commands
{
	/// <summary>
	/// Ship command to attack target.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Attack")]
	internal class AttackCommand : BaseFollowCommand, IAttackCommand
	{
		private const float DEFAULT_ATTACK_RADIUS = 100.0f;
		private const float RADII_CHECK_INCREMENT = 10.0f;

		/// <summary>
		/// Cached collection of last enqueued attack commands by ship.
		/// 
		/// Keys: Ships that queue ship commands.
		/// Values: Enqueued command information of attacks.
		/// </summary>
		private static readonly ConditionalWeakTable<Ship, AttackCommandDefaultInfo>
			s_lastAttackCommands =
				new ConditionalWeakTable<Ship, AttackCommandDefaultInfo>();

		/// <summary>
		/// Gets attack command rules for current ship command.
		/// </summary>
		public AttackCommandRules Rules => GameApp.Rules.Commands.Attack;
				
		/// <summary>
		/// Gets or sets logical value if friendly ships are allowed as attack targets?
		/// </summary>
		[Serialize(Optional = true)]
		public bool AllowFriendlyTargets { get; set; }

		/// <summary>
		/// Initialize new instance of <see cref="AttackCommand"/> class.
		/// </summary>
		/// <param name="ship">Ship that the command applied to.</param>
		/// <param name="target">Target ship to attack.</param>
		public AttackCommand(
			Ship ship, CommandID id, Ship target,
            bool collisionAvoidance,
            bool isTentative,
            bool isConfirmed,
            bool rotationOnly = false,
            bool waitForCrew = false) :
			base(ship, id, target, collisionAvoidance, isTentative, waitForCrew)
		{
			if (rotationOnly)
			{
				SetBestAttackRotation(useIdealRange: true, onlyWithResources: false);
			}
            else
			{
				SetBestAttackRadiusAndRotation(useIdealRange: true, onlyWithResources: false);
			}

			// Stored defaults from ship metadata override the computed radius, rotation and angle;
			// confirmed values are used once the command is confirmed, displayed values while it
			// is only previewed.
			var defaultFollowRadius = isConfirmed ?
				ship.Metadata.DefaultAttackRadius.Confirmed :
				ship.Metadata.DefaultAttackRadius.Displayed;

			if (defaultFollowRadius != null)
            {
				EdgeToEdgeFollowRadius = defaultFollowRadius.Value;
            }

			var defaultRotation = isConfirmed ?
				ship.Metadata.DefaultAttackRotation.Confirmed :
				ship.Metadata.DefaultAttackRotation.Displayed;

			if (defaultRotation != null)
            {
				Rotation = defaultRotation.Value;
            }

			var defaultFollowAngle = isConfirmed ?
				ship.Metadata.DefaultAttackFollowAngle.Confirmed :
				ship.Metadata.DefaultAttackFollowAngle.Displayed;

			if (defaultFollowAngle != null)
            {
				FollowAngle = defaultFollowAngle.Value;
				// A stored follow angle is relative to the target, so world-relative following is
				// turned off.
				UseWorldRelativeFollowAngle = false;
            }

			// Attacking a non-enemy was asked for explicitly here, so friendly targets stay
			// allowed for the life of the command.
			AllowFriendlyTargets = !ship.IsEnemiesWith(target);
		}

		/// <summary>
		/// Initialize new instance of <see cref="AttackCommand"/> class.
		/// </summary>
		/// <param name="reader">Generic reader.</param>
		[GenericConstructor]
		protected AttackCommand(GenericSerialReader reader) : base(reader) { }

		/// <summary>
		/// Handles when ships queues ship command.
		/// </summary>
		protected override void Enqueued()
		{
			// Cache attack command information by this command's ship.
			s_lastAttackCommands.AddOrUpdate(
				key: Ship,
				value: new AttackCommandDefaultInfo(
					EdgeToEdgeFollowRadius,
					Rotation,

					UseWorldRelativeFollowAngle ?
					null : FollowAngle));
		}

		/// <summary>
		/// Gets last attack command for provided ship.
		/// </summary>
		/// <param name="ship">Ship.</param>
		/// <returns>Attack command information if any, otherwise nothing.</returns>
		public static AttackCommandDefaultInfo? GetLastAttackCommand(Ship ship)
		{
			if (s_lastAttackCommands.TryGetValue(ship, out var value))
			{
				return value;
			}
			return null;
		}

		/// <summary>
		/// Obtains command integrity references hash for multiplayer games.
		/// </summary>
		/// <param name="iHash">Command integrity hash set.</param>
		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			// AllowFriendlyTargets changes IsValid, so it is included in the hash so that
			// multiplayer peers can detect a mismatch in it.
			AllowFriendlyTargets.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Gets logical value if this ship command is valid to execute?
		/// </summary>
		/// <returns><c>true</c> if can execute, otherwise <c>false</c>.</returns>
		public override bool IsValid()
		{
			return 
				base.IsValid() &&
				Target.CanBeAttackedBy(Ship) &&
				(AllowFriendlyTargets || Ship.IsEnemiesWith(Target));
		}

		/// <summary>
		/// Gets ship command destinations collection.
		/// </summary>
		/// <param name="dests">
		/// Ship command destinations collection to update.
		/// 
		/// Values:
		/// (Position, ship rotation angle, player give time, debug color).
		/// </param>
		/// <param name="origin">Origin ship position.</param>
		public override void GetWorldDestinations(List<(Vector2 loc, Direction rot, Time arrivalTime, Color color)> dests, Vector2 origin)
		{
			// While an adjustment is in progress its destinations are shown instead of this
			// command's.
			if (AdjustmentCommand is not null)
			{
				((AttackCommand)AdjustmentCommand).GetWorldDestinations(dests, origin);
				return;
			}

			GetVisualDestination(Ship.WorldCenter, out var destination, out var rot);
			dests.Add((destination, rot, PlayerTimeGiven, GetCommandColor()));
		}

		/// <summary>
		/// Sets best attack rotation for current ship command.
		/// </summary>
		/// <param name="useIdealRange">
		/// When true uses weapon ideal ranges; otherwise weapon standard coverage.
		/// </param>
		/// <param name="onlyWithResources">
		/// When true only weapons that have resources are counted.
		/// </param>
		/// <param name="anglesToCheck">
		/// Number of evenly spaced rotations to check.
		/// </param>
		/// <param name="firepowerThresholdFactor">
		/// Factor applied to the firepower of the current rotation, if any.
		/// </param>
		/// <returns>Best firepower found.</returns>
		public float SetBestAttackRotation(bool useIdealRange, bool onlyWithResources, int anglesToCheck = 4, float? firepowerThresholdFactor = null)
		{
			using (TempReversibleDictionary<Weapon, Part> map = TempReversibleDictionary<Weapon, Part>.Alloc())
			using (TempDictionary<Weapon, float> cache = TempDictionary<Weapon, float>.Alloc())
			{ 
				return SetBestAttackRotation(
					useIdealRange,
					onlyWithResources,
					map, cache,
					anglesToCheck, firepowerThresholdFactor);
			}
		}

		/// <summary>
		/// Sets best attack rotation for current ship command.
		/// </summary>
		/// <param name="useIdealRange">
		/// When true uses weapon ideal ranges; otherwise weapon standard coverage.
		/// </param>
		/// <param name="onlyWithResources">
		/// When true only weapons that have resources are counted.
		/// </param>
		/// <param name="selfTargetMap">Self target map of weapons and ship parts.</param>
		/// <param name="aiFirepowerRatingCache">AI Firepower rating cache to use local for.</param>
		/// <param name="anglesToCheck">
		/// Number of evenly spaced rotations to check.
		/// </param>
		/// <param name="firepowerThresholdFactor">
		/// Factor applied to the firepower of the current rotation, if any.
		/// </param>
		/// <returns>Best firepower found.</returns>
		public float SetBestAttackRotation(
			bool useIdealRange,
			bool onlyWithResources,
			ReversibleDictionary<Weapon, Part> selfTargetMap,
			Dictionary<Weapon, float> aiFirepowerRatingCache,
			int anglesToCheck = 4, float? firepowerThresholdFactor = null)
		{
			Direction? bestRot = null;
			var isStarted = false;
			// FastParallel may already be running when this is called from
			// SetBestAttackRadiusAndRotation; only the caller that started it stops it.
			if (!FastParallel.IsRunning)
			{
				FastParallel.Start();
				isStarted = true;
			}

			// Starting at zero means a candidate must score above zero, after the turning penalty,
			// to be chosen; otherwise the flight direction is used.
			var bestFirepower = 0.0f;
			// Starts above every index so the first candidate with positive score always wins a
			// tie check.
			var bestIndex = int.MaxValue;
			var c = Ship.FlightDirection;
			FastParallel.For(0, anglesToCheck, (from, to, _) =>
			{
				for (var i = from; i < to; i++)
				{
					// Candidate i is offset from the current rotation (or flight direction) by
					// i/anglesToCheck of a full turn; with the default of 4 the candidates are 0,
					// 90, 180 and 270 degrees from it.
					var d = (Rotation ?? Ship.FlightDirection) + (6.2831855f * i) / anglesToCheck;
					var firepower = EstimateFirepowerInDirection(d, useIdealRange, onlyWithResources, selfTargetMap, aiFirepowerRatingCache);
					// Only candidate 0, the current rotation, is scaled, so a factor above 1 makes
					// the ship keep its present facing unless another rotation beats it by that
					// margin.
					if (i == 0 && firepowerThresholdFactor != null)
					{
						firepower *= firepowerThresholdFactor.Value;
					}

					// Favor directions we don't have to turn for
					firepower -= d.AngularDistanceTo(c);

					// Workers run in parallel, so the best-so-far triple is read and written under
					// a lock; the index tie-break keeps the result independent of which worker
					// finishes first.
					lock (this)
					{
						// Equal scores go to the lowest index, so candidate 0 (the current
						// rotation) wins ties and results stay deterministic across machines.
						if (firepower > bestFirepower || (firepower.Equals(bestFirepower) && i < bestIndex))
						{
							bestRot = d;
							bestFirepower = firepower;
							bestIndex = i;
						}
					}
				}
			}, null, false, "SetBestAttackRotation");

			if (bestRot is not null)
			{
				Rotation = bestRot;
			}
			else
			{
				Rotation = Ship.FlightDirection;
			}

			if (isStarted)
			{
				FastParallel.Stop();
			}
			return bestFirepower;
		}

		/// <summary>
		/// Sets best attack radius and rotation for current ship command.
		/// </summary>
		/// <param name="useIdealRange">
		/// When true uses weapon ideal ranges; otherwise weapon standard coverage.
		/// </param>
		/// <param name="onlyWithResources">
		/// When true only weapons that have resources are counted.
		/// </param>
		/// <param name="anglesToCheck">
		/// Number of evenly spaced rotations to check.
		/// </param>
		/// <param name="firepowerThresholdFactor">
		/// Factor applied to the firepower of the current rotation, if any.
		/// </param>
		/// <param name="checkRandomRadius">Check the current radius and one random (simulation synced) radius instead of the whole range?</param>
		/// <returns>Best firepower found.</returns>
		public float SetBestAttackRadiusAndRotation(bool useIdealRange, bool onlyWithResources, int anglesToCheck = 4, float? firepowerThresholdFactor = null, bool checkRandomRadius = false)
		{
			var isStarted = false;
			if (!FastParallel.IsRunning)
			{
				FastParallel.Start();
				isStarted = true;
			}

			// The lower bound is where the ships' hulls touch: centre distance minus the convex
			// hull separation (the gap) of the two ships.
			var minRadius = (Ship.DetWorldCenter.DistanceTo(Target.DetWorldCenter) - Ship.Parts.GetDetWorldConvexHullSeparation(Target.Parts));
			// The upper bound is the farthest weapon reach from the ship's edge, capped by sensor
			// sight so the ship never holds beyond what it can see.
			var maxRadius = Mathx.Min(Ship.Parts.BoundingRadius + GetMaxWeaponRange(useIdealRange), Ship.Sensors.SightRadius);
			// Keeps the range non-empty when the ships' hulls touch farther apart than the weapons
			// reach, so the loop still tests at least one radius.
			maxRadius = Mathx.Max(minRadius, maxRadius);
			var originalRot = Rotation;
			Direction? bestAttackRot = null;
			// If no radius scores above zero, the follow radius falls back to this default.
			var bestAttackRadius = DEFAULT_ATTACK_RADIUS;
			var bestFirepower = 0.0f;
			using (TempReversibleDictionary<Weapon, Part> selfTargetMap = TempReversibleDictionary<Weapon, Part>.Alloc())
			using (TempDictionary<Weapon, float> aiFirepowerRatingCache = TempDictionary<Weapon, float>.Alloc())
			{
				Ship.Weapons.GetSelfTargetMap(selfTargetMap, confirmed: true);

				// In this mode the current radius (clamped into range) is scored first, then the
				// loop below tests one random radius drawn from the ship's synced random source,
				// so every simulation picks the same value.
				if (checkRandomRadius)
				{
					bestAttackRadius = Mathx.Clamp(FollowRadius ?? Ship.DetWorldCenter.DistanceTo(Target.DetWorldCenter), minRadius, maxRadius);
					bestFirepower = SetBestAttackRotation(
						useIdealRange,
						onlyWithResources,
						selfTargetMap, aiFirepowerRatingCache,
						anglesToCheck, firepowerThresholdFactor);
					bestAttackRot = Rotation;
					var testRadius = Ship.Rand.Single(minRadius, maxRadius);
					minRadius = testRadius;
					maxRadius = testRadius;
				}

				// Radii are stepped by RADII_CHECK_INCREMENT; for example a range of 40 to 75
				// tests 40, 50, 60 and 70, and the upper bound itself is only tested when it falls
				// on a step.
				for (var testRadius = minRadius; testRadius <= maxRadius; testRadius += RADII_CHECK_INCREMENT)
				{
					FollowRadius = testRadius;
					// Each radius starts its rotation search from the same original rotation, so
					// the result does not depend on the previous radius tested.
					Rotation = originalRot;
					var firepower = SetBestAttackRotation(
						!testRadius.Equals(minRadius) && useIdealRange,
						onlyWithResources,
						selfTargetMap, aiFirepowerRatingCache,
						anglesToCheck, firepowerThresholdFactor);
					// Among equal positive scores the larger radius wins; a zero score never
					// replaces the default radius.
					if (firepower > bestFirepower || (firepower > 0.0f && firepower.Equals(bestFirepower) && testRadius > bestAttackRadius))
					{
						bestAttackRot = Rotation.GetValueOrDefault();
						bestAttackRadius = testRadius;
						bestFirepower = firepower;
					}
				}
				FollowRadius = bestAttackRadius;

				if (bestAttackRot is not null)
				{
					Rotation = bestAttackRot;
				}
				else
				{
					Rotation = Ship.FlightDirection;
				}

				if (isStarted)
				{
					FastParallel.Stop();
				}
			}
			return bestFirepower;
		}

		/// <summary>
		/// Clones existing deferred ship command.
		/// </summary>
		/// <returns>Cloned command.</returns>
		protected override Command CloneSubclass(CommandID newID)
		{
			// The clone is created as neither tentative nor confirmed, and its constructor
			// recomputes defaults; the initializer then overwrites them with this command's
			// values.
			return new AttackCommand(Ship, newID, Target, CollisionAvoidance, false, false)
			{
				FollowRadius = FollowRadius,
				FollowAngle = FollowAngle,
				UseWorldRelativeFollowAngle = UseWorldRelativeFollowAngle,

				Rotation = Rotation,
				RotationMode = RotationMode,
				RotationTarget = RotationTarget,

				CollisionAvoidance = CollisionAvoidance,
				WaitForCrew = WaitForCrew,
			};
		}

		/// <summary>
		/// Estimates the total weapon firepower on the target if it lay in the given direction in
		/// the ship's frame (which is what Rotation holds in the follow-angle mode), at the follow
		/// radius (without one, at the present distance between the ships' centers).
		/// </summary>
		private float EstimateFirepowerInDirection(Direction direction, bool useIdealRange, bool onlyWithResources, ReversibleDictionary<Weapon, Part> selfTargetMap, Dictionary<Weapon, float> aiFirepowerRatingCache)
		{
			var distance = FollowRadius ?? Ship.DetWorldCenter.DistanceTo(Target.DetWorldCenter);
			var testPoint = Ship.LocalCenter + Vector2.FromAngle(direction, distance);
			return EstimateFirepowerTowards(testPoint, useIdealRange, onlyWithResources, selfTargetMap, aiFirepowerRatingCache);
		}

		/// <summary>
		/// Estimates the total weapon firepower towards a point.
		/// </summary>
		/// <param name="testPoint">Target destination to focus.</param>
		/// <param name="useIdealRange">When true uses weapon ideal ranges for the target's bounding radius.</param>
		/// <param name="onlyWithResources">
		/// When true only weapons that have resources are counted.
		/// </param>
		/// <param name="selfTargetMap">Self target map of weapons and ship parts.</param>
		/// <param name="aiFirepowerRatingCache">AI Firepower rating cache to use local for.</param>
		/// <returns>Sum of weapon firepower values computed by parameters.</returns>
		private float EstimateFirepowerTowards(Vector2 testPoint, bool useIdealRange, bool onlyWithResources, ReversibleDictionary<Weapon, Part> selfTargetMap, Dictionary<Weapon, float> aiFirepowerRatingCache)
		{
			// The buffer may be longer than the weapon count, but slots not written by the loop
			// stay zero, so they add nothing to the sum; each worker writes only its own indices,
			// so the loop needs no lock.
			TempArray<float> temp = TempArray<float>.AllocMin(
				Ship.Weapons.OperationalWeapons.Count,
				out var firepowers);

			var radiusForIdealRange = useIdealRange ? (float?)Target.WorldBoundingRadius : null;
			try
			{
				FastParallel.For(0, Ship.Weapons.OperationalWeapons.Count, (from, to, _) =>
				{
					for (var i = from; i < to; i++)
					{
						var weapon = Ship.Weapons.OperationalWeapons[i];
						if (!weapon.ShouldEstimateFirepower)
						{
							continue;
						}

						if (onlyWithResources && !weapon.HasResources(true))
						{
							continue;
						}

						if (!weapon.IsInCoverage(testPoint, true, radiusForIdealRange))
						{
							continue;
						}

						firepowers[i] = weapon.GetAIFirepowerRating(selfTargetMap, aiFirepowerRatingCache);
					}
				}, null, false, "EstimateFirepowerTowards");

				var totalFirepower = 0.0f;
				foreach (var firepower in firepowers)
				{
					totalFirepower += firepower;
				}

				return totalFirepower;
			}
			finally
			{
				temp.Dispose();
			}
		}

		/// <summary>
		/// Gets max ship range per weapon configurations (Fully deployed ships).
		/// </summary>
		/// <param name="useIdealRange">Get distance in ideal combat zones? otherwise maximum coverage (static) distance.</param>
		/// <returns>Max weapon ship range if any, otherwise <see cref="DEFAULT_ATTACK_RADIUS"/>.</returns>
		private float GetMaxWeaponRange(bool useIdealRange)
		{
			var radius = Target.WorldBoundingRadius; 
			// Stays at MinValue when no weapon counts, which the negative check below turns into
			// the default radius.
			var maxRange = float.MinValue;
			foreach (var weapon in Ship.Weapons)
			{
				if (!weapon.ShouldEstimateFirepower)
				{
					continue;
				}
				var rangeValue = useIdealRange
					? weapon.GetStandardIdealRange(radius)
					: weapon.GetStandardRange();
				maxRange = Mathx.Max(maxRange, rangeValue);
			}
			if (maxRange < 0.0f)
			{
				return DEFAULT_ATTACK_RADIUS;
			}
			return maxRange;
		}

		/// <summary>
		/// Handles requesting rotation for move command processing by target.
		/// </summary>
		protected override Direction GetTargetIntendedRotation()
		{
			return Target.DetRotation;
		}

		/// <summary>
		/// Handles requesting for rotation move visual for move command. 
		/// </summary>
		protected override Direction GetTargetIntendedVisualRotation()
		{
			return Target.Rotation;
		}

		/// <summary>
		/// Gets follow command rules for attack command (Visual on encirclement).
		/// </summary>
		/// <returns>Base follow command rules.</returns>
		protected override BaseFollowCommandRules GetBaseFollowCommandRules()
		{
			return Rules;
		}

		/// <summary>
		/// Handle processing for hold click attack command.
		/// </summary>
		/// <param name="isTentative">Logical value if ship command is tentative?</param>
		protected override void OnHoldClickAdjusting(bool isTentative)
		{
			// Automatic rotation is only applied to a tentative command with no rotation target
			// and no stored default rotation, so the player's explicit choices are kept.
			if (isTentative && RotationTarget is null && Ship.Metadata.DefaultAttackRotation.Displayed is null)
			{
				using (TempReversibleDictionary<Weapon, Part> map = TempReversibleDictionary<Weapon, Part>.Alloc())
				using (TempDictionary<Weapon, float> cache = TempDictionary<Weapon, float>.Alloc())
				{ 
					Ship.Weapons.GetSelfTargetMap(map, confirmed: false);
					SetBestAttackRotation(useIdealRange: false, onlyWithResources: false, map, cache);
				}
			}
		}

		/// <summary>
		/// Gets display debug color for ship.
		/// </summary>
		/// <returns>Display debug color for ship</returns>
		protected override Color GetCommandColor()
		{
			return Settings.GetCurrentEnemyColor();
		}

		/// <summary>
		/// Gets logical value if preferring to render in world relative attack follow angle?
		/// </summary>
		/// <returns><c>true</c> if preferring to render in world relative attack angle; otherwise <c>false</c>.</returns>
		protected override bool PreferWorldRelativeFollowAngle()
		{
			// The input toggle flips the user setting; without a target world-relative is always
			// used.
			return
				Inputs.Game.WorldRelativeFollowAngle !=
					Garvetix.Settings.PreferWorldRelativeAttackAngle ||
				!HasTarget;
		}

		/// <summary>
		/// Adds command widgets to manage current ship command.
		/// </summary>
		protected override void AddWidgets()
		{
			base.AddWidgets();
			AddWidget(new FocusWidget(Rules.FocusWidget, this));
		}

		/// <summary>
		/// Gets logical value if allow to process radius changes based on strafes?
		/// </summary>
		/// <returns><c>true</c> if allowed logical radius, otherwise <c>false</c>.</returns>
		protected override bool ShouldUseRadiusStrafeMode()
		{
			return true;
		}

		/// <summary>
		/// Gets logical value if use target follow rotate movement logic for attacks?
		/// </summary>
		/// <returns><c>true</c> if allowing orbital shifts, otherwise <c>false</c>.</returns>
		protected override bool ShouldUseOrbitMode()
		{
			return true;
		}

		/// <summary>
		/// Attack command target focus widget.
		/// </summary>
		private class FocusWidget : ClickableCommandWidget
		{
			/// <summary>
			/// Ship attack command.
			/// </summary>
			private readonly AttackCommand _command;

			/// <summary>
			/// Initialize new instance of <see cref="FocusWidget"/> class.
			/// </summary>
			/// <param name="rules">Ship command widget rules.</param>
			/// <param name="command">Ship command.</param>
			public FocusWidget(CommandWidgetRules rules, AttackCommand command) : base(rules, command)
			{
				if (command == null)
				{
					throw new ArgumentNullException(nameof(command));
				}

				_command = command;
			}

			/// <summary>
			/// Gets logical value if widget can be shown?
			/// </summary>
			/// <param name="widgetMode">Render attack ship command widget mode?</param>
			/// <returns><code>true</code> if widget is visible; otherwise <code>false</code>.</returns>
			public override bool ShouldShowWidget(bool widgetMode)
			{
				if (!Settings.ShowMidpointFocusWidget ||
					_command.Ship.Commands.CurDisplayedCommand != _command ||
					!_command.Ship.IsSelected)
				{
					return false;
				}
				using (TempList<IFocusTarget> targets = TempList<IFocusTarget>.Alloc())
				{
					targets.Add(_command.Ship);
					targets.Add(_command.Target);

					return
						!_command.Sim.Camera.ViewController.IsFocusedOn(targets, only: true) &&
						(Settings.AlwaysShowCommandWidgets || !widgetMode);
				}
			}

			/// <summary>
			/// Gets widget color multiplier factor.
			/// </summary>
			protected override Color GetColorFactor()
			{
				return _command.GetCommandColor();
			}

			/// <summary>
			/// Handles when widget has changed ship world origin (Rotation point) for ship command.
			/// </summary>
			protected override Direction GetWorldRotation(Vector2 origin)
			{
				return _command.Sim.Camera.WorldRotation;
			}

			protected override void OnClicked(ref Command replacementCommand)
			{
				using (TempList<IFocusTarget> targets = TempList<IFocusTarget>.Alloc())
				{
					targets.Add(_command.Ship);
					targets.Add(_command.Target);
					_command.Sim.Camera.ViewController.FocusOn(targets, false, true, true, true);
				}
			}
		}
	}
}
