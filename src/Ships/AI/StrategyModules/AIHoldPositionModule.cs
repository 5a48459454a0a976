/*
 * Keeps a ship at the spot it occupied on its first Update, and optionally at its facing. Location
 * and rotation are captured lazily and serialized. Each Update either redirects the current
 * confirmed MoveCommand to them or enqueues a new MoveCommand.
 */
using Garvetix.Game.Multiplayer;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Ships.Commands;
using System;


namespace Garvetix.Ships.AI.StrategyModules {
	[ReflectiveSerialization(Explicit = true)]
	class AIHoldPositionModule : AIStrategyModule {
		[Serialize(Alias = "Location", Optional = true)]
		protected Vector2? _location;
		[Serialize(Alias = "Rotation", Optional = true)]
		protected Direction? _rotation;

		public new AIHoldPositionModuleRules Rules { get; }

		public AIHoldPositionModule(AIHoldPositionModuleRules rules) {
			if (rules == null) throw new ArgumentNullException("rules");
			this.Rules = rules;
		}

		public override void GetIntegrityHash(IntegrityHash iHash) {
			base.GetIntegrityHash(iHash);
			// A null location hashes as the default vector. Rotation is hashed only when
			// HoldRotation is set.
			_location.GetValueOrDefault().GetIntegrityHash(iHash);
			if (Rules.HoldRotation) _rotation.GetValueOrDefault().GetIntegrityHash(iHash);
		}

		public override bool Update(Ship ship, ShipAI ai) {
			_location ??= ship.DetWorldCenter;
			if (Rules.HoldRotation) {
				_rotation ??= ship.DetRotation;
			}
			else {
				// Clearing the rotation lets the move command leave the ship's facing free.
				_rotation = null;
			}

			// Any current confirmed move is retargeted in place rather than queued behind. This
			// stops other moves from pulling the ship away.
			if (ship.Commands.CurConfirmedCommand is MoveCommand moveCommand) {
				moveCommand.Location = _location;
				moveCommand.Rotation = _rotation;
			}
			else {
				ship.Commands.EnqueueCommand(new MoveCommand(
					ship, ship.Commands.AllocGlobalCommandID(),
					_location, _rotation,
					false, false, false, false));
			}
			return true;
		}

		/// <summary>
		/// The clone copies the captured values, so it holds the same spot.
		/// </summary>
		public override AIStrategyModule Clone(AIParameters parameters) {
			return new AIHoldPositionModule(Rules) {
				_location = _location,
				_rotation = _rotation,
			};
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "HoldPosition")]
	[ReflectivePortableHashing(Explicit = true)]
	class AIHoldPositionModuleRules : AIStrategyModuleRules {
		[Serialize(Optional = true)]
		[PortableHash]
		public bool HoldRotation;

		public override AIStrategyModule CreateModule(AIParameters parameters) {
			return new AIHoldPositionModule(this);
		}
	}
}
