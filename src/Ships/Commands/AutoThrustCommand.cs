using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Thrusters;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Graphics;

namespace Garvetix.Ships.Commands
{
	/// <summary>
	/// Ship command to execute automated thrust throttle progress.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "AutoThrust")]
	internal class AutoThrustCommand : Command
	{
		/// <summary>
		/// Ship thruster parts to execute auto thrust.
		/// </summary>
		private readonly HashSet<Part> _thrusters;

		/// <summary>
		/// Gets ship thruster parts collection.
		/// </summary>
		public IReadOnlyCollection<Part> Thrusters => _thrusters;

		/// <summary>
		/// Gets logical value if command is must be applied to ship in this command being the only maneuver command (Executed alone).
		/// </summary>
		public override bool MustBeOnlyCommand => true;

		/// <summary>
		/// Initialize new instance of <see cref="AutoThrustCommand"/> class.
		/// </summary>
		/// <param name="ship">Ship the command is apply to.</param>
		/// <param name="id">Command identifier to relate ship command with.</param>
		/// <param name="thrusters">Map of ship thruster parts to execute ship command for.</param>
		/// <param name="isTentative">Logical value if ship command is tentative?</param>
		public AutoThrustCommand(Ship ship, CommandID id, IEnumerable<Part> thrusters, bool isTentative) : base(ship, id, isTentative)
		{
			// Copied into a set, so duplicate parts collapse and later changes to the caller's
			// collection have no effect.
			_thrusters = new HashSet<Part>(thrusters);
		}

		/// <summary>
		/// Initialize new instance of <see cref="AutoThrustCommand"/> class.
		/// </summary>
		/// <param name="reader">Generic serial reader to initialize instance from.</param>
		[GenericConstructor]
		protected AutoThrustCommand(GenericSerialReader reader) : base(reader)
		{
			_thrusters = new HashSet<Part>();
			var thrusters = reader.ReadFromPath<List<Part>>(nameof(Thrusters));
			foreach (var thruster in thrusters)
			{
				// Thrusters that were lost or now belong to another ship after loading are
				// dropped.
				if (thruster != null && thruster.Ship == Ship)
				{
					_thrusters.Add(thruster);
				}
			}
		}

		/// <summary>
		/// Gets command world origin to compute next command position from <paramref name="prevCommandOrigin"/>.
		/// </summary>
		/// <param name="prevCommandOrigin">Previous command destination position.</param>
		/// <returns>Command origin world space position.</returns>
		public override Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin)
		{
			return Ship.WorldCenter;
		}

		/// <summary>
		/// Gets destination for ship command.
		/// </summary>
		/// <returns>Tuple of position relative to ship (First) and relative rotation (Second).</returns>
		public override (Vector2 loc, Direction? rot) GetDestination()
		{
			return (Ship.DetWorldCenter, null);
		}

		/// <summary>
		/// Gets ship command rotation direction.
		/// </summary>
		public override Direction? GetCurrentIntendedRotation()
		{
			return Ship.DetRotation;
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
		/// <param name="origin">Ship command origin world position.</param>
		public override void GetWorldDestinations(List<(Vector2 loc, Direction rot, Time arrivalTime, Color color)> dests, Vector2 origin)
		{
			dests.Add((Ship.WorldCenter, Ship.Rotation, PlayerTimeGiven, Settings.GetCurrentPlayerColor()));
		}

		/// <summary>
		/// Sets ship command effects thruster placements per logical rules and parameters.
		/// </summary>
		public override void SetThrusterActivations()
		{
			// Removes thrusters that left the ship (for example after a split) before activations
			// are set.
			CullInvalidThrusters();

			foreach (var thruster in Ship.Thrusters)
			{
				// Every thruster not listed, or not allowing auto fire, is set to zero, so this
				// command fully owns thrust output.
				if (thruster.Rules.AllowAutoFire && _thrusters.Contains(thruster.Part))
				{
					thruster.UncomittedActivationLevel = thruster.MaxActivation;
				}
				else
				{
					thruster.UncomittedActivationLevel = 0.0f;
				}

			}
			// Levels are staged as uncommitted and applied together in one commit.
			Ship.Thrusters.CommitActivationLevels();
		}

		/// <summary>
		/// Serializes instance of command.
		/// </summary>
		/// <param name="writer">Payload data writer to transfer data from instance fields to cache.</param>
		protected override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);
			// Culled before writing so that only parts still on this ship are saved.
			CullInvalidThrusters();
			writer.WriteToPath(nameof(Thrusters), _thrusters);
		}

		/// <summary>
		/// Handles when effects are activated.
		/// </summary>
		protected override void EffectsActivated()
		{
			// When the ship splits, reapply auto thrust to the new ship
			Ship.StructureContiguity.ShipSplit += OnShipSplit;
		}

		/// <summary>
		/// Handles when effects are deactivated.
		/// </summary>
		protected override void EffectsDeactivated()
		{
			Ship.StructureContiguity.ShipSplit -= OnShipSplit;
		}

		/// <summary>
		/// Removes thrusters that are no longer on this ship from command collection.
		/// </summary>
		private void CullInvalidThrusters()
		{
			_thrusters.RemoveWhere(t => t.Ship != Ship);
		}

		/// <summary>
		/// Gets estimated target destination arrival time for ship command.
		/// </summary>
		protected override float GetPredictedArrivalTime(Command whoIsAsking)
		{
			return 0.0f;
		}

		/// <summary>
		/// Clones existing deferred ship command.
		/// </summary>
		/// <returns>Cloned command.</returns>
		protected override Command CloneSubclass(CommandID newID)
		{
			return new AutoThrustCommand(Ship, newID, _thrusters, false);
		}

		/// <summary>
		/// Gets command rules for auto throttle ship commands.
		/// </summary>
		/// <returns>Ship command rules for auto throttle ship commands.</returns>
		protected override BaseCommandRules GetCommandRules()
		{
			return GameApp.Rules.Commands.Move;
		}

		/// <summary>
		/// Handles ships split event.
		/// </summary>
		/// <param name="oldShip">Previous ship.</param>
		/// <param name="newShip">New ship split apart.</param>
		private void OnShipSplit(Ship oldShip, Ship newShip)
		{
			// Passes the whole set; thrusters left on the old ship are removed by culling in the
			// new command.
			var command = new AutoThrustCommand(newShip, newShip.Commands.AllocGlobalCommandID(), Thrusters, false);
			newShip.Commands.EnqueueCommand(command);
		}
	}
}
